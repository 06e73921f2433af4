using System.Diagnostics;
using System.IO;
using System.Linq;
using SystemInterface.Diagnostics;
using SystemWrapper.Diagnostics;
using SystemWrapper.Microsoft.Win32;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.Services
{
    /// <summary>
    /// The one instance of each automation service, shared by every container.
    /// </summary>
    public static class AutomationServices
    {
        /// <summary>
        /// One object backs both RegistryService and RegistryReader. Its wrap has no key of its own
        /// and only opens base keys.
        /// </summary>
        private static readonly RegistryService Registry = new RegistryService(new RegistryKeyWrap());

        public static IFileService FileService { get; } = new FileService();
        public static IProcessService ProcessService { get; } = new ProcessService();
        public static IRegistryService RegistryService => Registry;
        public static IRegistryReader RegistryReader => Registry;
    }

    public class FileService : IFileService
    {
        public void Delete(string path)
        {
            // A missing file is not an error, but a missing folder throws
            // DirectoryNotFoundException.
            File.Delete(path);
        }
    }

    public class ProcessService : IProcessService
    {
        public IProcess[] GetProcessesByName(string processName)
        {
            return Process.GetProcessesByName(processName).Select(s => (IProcess)new ProcessWrap(s)).ToArray();
        }

        public IProcess CreateProcess()
        {
            // The process is not started here.
            return new ProcessWrap(new Process());
        }

        public StreamReader GetStandardOutput(IProcess process)
        {
            // Readable only after the process was started with standard output redirected.
            return process.ProcessInstance.StandardOutput;
        }
    }
}
