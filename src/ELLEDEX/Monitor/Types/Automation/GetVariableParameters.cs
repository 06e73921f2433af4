namespace ELLEDEX.Monitor.Types.Automation.GetVariableParameters
{
    /// <summary>
    /// Property names are the JSON keys of a request's Parameters (the tests send AppNames,
    /// FilePath and so on). Renaming one changes what is read.
    /// </summary>
    public class AppNamesParameter
    {
        public string[] AppNames { get; set; }
    }

    public class RegistryKeysParameters
    {
        public string[] RegistryKeys { get; set; }
        public bool Is32Bit { get; set; }
    }

    public class RegistryValueParameters
    {
        public string RegistryValue { get; set; }
        public bool Is32Bit { get; set; }
    }

    public class FilePathParameter
    {
        public string FilePath { get; set; }
    }

    public class FileNamesParameters
    {
        public string DirectoryName { get; set; }
        public string[] FileNames { get; set; }
    }

    public class FileContainsParameters
    {
        public string FilePath { get; set; }
        public string[] Substrings { get; set; }
    }
}
