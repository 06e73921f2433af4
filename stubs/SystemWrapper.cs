// Stand-in for the SystemWrapper package (not served by NuGet): the SystemInterface interfaces and
// SystemWrapper wraps that the agent calls, each handing on to System.IO, Microsoft.Win32 and
// System.Diagnostics. Only the members the agent uses are here.
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using SystemInterface.Diagnostics;
using SystemInterface.IO;
using SystemInterface.Microsoft.Win32;

namespace SystemInterface.IO
{
    public interface IFile
    {
        bool Exists(string path);
    }

    public interface IPath
    {
        string Combine(string path1, string path2);
    }

    public interface IFileInfo
    {
        long Length { get; }
        DateTime LastWriteTimeUtc { get; }
    }

    public interface IFileInfoFactory
    {
        IFileInfo Create(string fileName);
    }
}

namespace SystemInterface.Microsoft.Win32
{
    public interface IRegistry
    {
    }

    public interface IRegistryKey : IDisposable
    {
        IRegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view);
        IRegistryKey OpenSubKey(string name, bool writable);
        IRegistryKey CreateSubKey(string subkey);
        object GetValue(string name);
        void SetValue(string name, object value, RegistryValueKind valueKind);
        void DeleteValue(string name, bool throwOnMissingValue);
        void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey);
    }
}

namespace SystemInterface.Diagnostics
{
    public interface IProcess
    {
        Process ProcessInstance { get; }
        int ExitCode { get; }
        bool Start();
        void WaitForExit();
        bool WaitForExit(int milliseconds);
    }
}

namespace SystemWrapper.IO
{
    public class FileWrap : IFile
    {
        public bool Exists(string path) => File.Exists(path);
    }

    public class PathWrap : IPath
    {
        public string Combine(string path1, string path2) => Path.Combine(path1, path2);
    }

    public class FileInfoWrap : IFileInfo
    {
        private readonly FileInfo fileInfo;

        public FileInfoWrap(string fileName)
        {
            fileInfo = new FileInfo(fileName);
        }

        public long Length => fileInfo.Length;
        public DateTime LastWriteTimeUtc => fileInfo.LastWriteTimeUtc;
    }

    public class FileInfoFactory : IFileInfoFactory
    {
        public IFileInfo Create(string fileName) => new FileInfoWrap(fileName);
    }
}

namespace SystemWrapper.Microsoft.Win32
{
    public class RegistryWrap : IRegistry
    {
    }

    /// <summary>
    /// Wraps a key; made with no key it serves only to open base keys.
    /// </summary>
    public class RegistryKeyWrap : IRegistryKey
    {
        private readonly RegistryKey key;

        public RegistryKeyWrap()
        {
        }

        public RegistryKeyWrap(RegistryKey key)
        {
            this.key = key;
        }

        private static IRegistryKey Wrap(RegistryKey key) => key == null ? null : new RegistryKeyWrap(key);

        public IRegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view) => Wrap(RegistryKey.OpenBaseKey(hKey, view));
        public IRegistryKey OpenSubKey(string name, bool writable) => Wrap(key.OpenSubKey(name, writable));
        public IRegistryKey CreateSubKey(string subkey) => Wrap(key.CreateSubKey(subkey));
        public object GetValue(string name) => key.GetValue(name);
        public void SetValue(string name, object value, RegistryValueKind valueKind) => key.SetValue(name, value, valueKind);
        public void DeleteValue(string name, bool throwOnMissingValue) => key.DeleteValue(name, throwOnMissingValue);
        public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey) => key.DeleteSubKeyTree(subkey, throwOnMissingSubKey);
        public void Dispose() => key?.Dispose();
    }
}

namespace SystemWrapper.Diagnostics
{
    public class ProcessWrap : IProcess
    {
        public ProcessWrap(Process process)
        {
            ProcessInstance = process;
        }

        public Process ProcessInstance { get; }
        public int ExitCode => ProcessInstance.ExitCode;
        public bool Start() => ProcessInstance.Start();
        public void WaitForExit() => ProcessInstance.WaitForExit();
        public bool WaitForExit(int milliseconds) => ProcessInstance.WaitForExit(milliseconds);
    }
}
