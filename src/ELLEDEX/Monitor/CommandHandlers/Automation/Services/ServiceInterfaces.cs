using System.IO;
using Microsoft.Win32;
using SystemInterface.Diagnostics;
using SystemInterface.IO;
using SystemInterface.Microsoft.Win32;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.Services
{
    public interface IProcessService
    {
        IProcess[] GetProcessesByName(string processName);

        IProcess CreateProcess();

        StreamReader GetStandardOutput(IProcess process);
    }

    public interface IFileService
    {
        void Delete(string path);
    }

    public interface IRegistryService
    {
        /// <summary>
        /// Sets the value that registryPath names, making its key when it is missing.
        /// </summary>
        void SetValue(string registryPath, object value, RegistryValueKind valueKind, bool is32Bit);

        /// <summary>
        /// Deletes the value that registryPath names, or the whole key when the path ends with \.
        /// </summary>
        void Delete(string registryPath, bool is32Bit);
    }

    public interface IRegistryReader
    {
        void SplitRegistryPathToKeyAndValue(string registryPath, out string key, out string valueName);

        /// <summary>
        /// Null when the key is missing.
        /// </summary>
        IRegistryKey GetKey(string key, bool is32Bit);
    }

    public interface ICpuArchitectureProvider
    {
        string GetArchString();
    }

    public interface IFileInfoHelper
    {
        IFileInfo GetFileInfoForPath(string filePath);
    }

    public interface IUserSessionsAccessor
    {
        bool IsUserLoggedIn();

        bool IsUserActive();
    }
}
