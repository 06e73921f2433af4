using Microsoft.Win32;

namespace ELLEDEX.Monitor.Types.Automation
{
    // The arguments of each command, read from the request's JSON text.

    public class DeleteFileParameters
    {
        public string FilePath { get; set; }
    }

    /// <summary>
    /// RegistryPath names a value (HKLM\Software\X\Name), or a whole key when it ends with \.
    /// </summary>
    public class DeleteRegistryParameters
    {
        public string RegistryPath { get; set; }
        public bool Is32Bit { get; set; }
    }

    /// <summary>
    /// RegistryPath names the value (HKLM\Software\X\Name); Value is its text: a number for DWord
    /// and QWord, Base64 for Binary, lines for MultiString.
    /// </summary>
    public class SetRegistryParameters
    {
        public string RegistryPath { get; set; }
        public string Value { get; set; }
        public RegistryValueKind ValueKind { get; set; } = RegistryValueKind.String;
        public bool Is32Bit { get; set; }
    }

    public abstract class ExecuteProcessParameters : IExecuteAsUserEnabledCommandParameters
    {
        public string WorkingDirectory { get; set; }
        public bool? ExecuteAsSystem { get; set; }
        public bool CaptureOutput { get; set; }
    }

    public class ExecuteFileParameters : ExecuteProcessParameters
    {
        public string FilePath { get; set; }
        public string Arguments { get; set; }
    }

    public class ExecuteShellParameters : ExecuteProcessParameters
    {
        public string CommandLine { get; set; }
    }

    public class ExecutePowershellParameters : ExecuteProcessParameters
    {
        public string Script { get; set; }
    }

    /// <summary>
    /// FilePath is where the download goes; without one a temporary file is made.
    /// </summary>
    public class GetUrlParameters
    {
        public string Url { get; set; }
        public string FilePath { get; set; }
    }

    public class UnzipFileParameters
    {
        public string ZipFilePath { get; set; }
        public string DestinationFolder { get; set; }
    }
}
