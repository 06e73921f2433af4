using System;
using Microsoft.Win32;
using SystemInterface.Microsoft.Win32;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.Services
{
    /// <summary>
    /// Opens registry keys from textual paths such as HKLM\Software\Microsoft through an injected
    /// IRegistryKey, so views and hives are chosen from the string.
    /// </summary>
    public abstract class BaseRegistryService
    {
        private readonly IRegistryKey registryKey;

        protected BaseRegistryService(IRegistryKey registryKey)
        {
            this.registryKey = registryKey;
        }

        private IRegistryKey GetBaseKeyFactory()
        {
            return registryKey;
        }

        /// <summary>
        /// Converts a path in string format and returns its <see cref="IRegistryKey"/> for editting.
        /// </summary>
        /// <param name="key">key in for of HKLM\Software\Microsoft</param>
        /// <param name="is32Bit">Indicates whether the key is 32 bits</param>
        /// <returns><see cref="IRegistryKey"/></returns>
        protected IRegistryKey GetKeyForEdit(string key, bool is32Bit)
        {
            return GetKey(key, is32Bit, true);
        }

        /// <summary>
        /// Converts a path in string format and returns its <see cref="IRegistryKey"/> for viewing.
        /// </summary>
        /// <param name="key">key in for of HKLM\Software\Microsoft</param>
        /// <param name="is32Bit">Indicates whether the key is 32 bits</param>
        /// <returns><see cref="IRegistryKey"/></returns>
        protected IRegistryKey GetKeyForView(string key, bool is32Bit)
        {
            return GetKey(key, is32Bit, false);
        }

        private IRegistryKey GetKey(string path, bool is32Bit, bool editable)
        {
            string pathWithoutRegistryKey;

            // The base key is disposed once the subkey is opened; OpenSubKey returns null when the
            // subkey does not exist.
            using (var baseKey = GetBaseKeyFromKeyName(path, out pathWithoutRegistryKey, is32Bit))
                return baseKey.OpenSubKey(pathWithoutRegistryKey, editable);
        }

        /// <summary>
        /// Get Registry base key from name.
        /// </summary>
        /// <param name="keyName">Registry key name.</param>
        /// <param name="subKeyName">Registry sub key name.</param>
        /// <param name="is32Bit">Indicates whether the key is 32 bits</param>
        /// <returns>The base key matching the requested name.</returns>
        public IRegistryKey GetBaseKeyFromKeyName(string keyName, out string subKeyName, bool is32Bit)
        {
            // is32Bit chooses the 32- or 64-bit registry view, which decides where paths under
            // redirected keys such as Software resolve.
            var view = is32Bit ? RegistryView.Registry32 : RegistryView.Registry64;
            if (keyName == null)
                throw new ArgumentException("Registry key name cannot be null");
            var firstKeySeperatorIndex = keyName.IndexOf('\\');
            // "HKLM\" and "HKLM" both give an empty subkey name, so the hive itself is opened.
            subKeyName = firstKeySeperatorIndex != -1 && firstKeySeperatorIndex + 1 < keyName.Length
                ? keyName.Substring(firstKeySeperatorIndex + 1)
                : String.Empty;
            // The hive name is matched case-insensitively using invariant upper-casing, so "hklm"
            // works under any culture.
            var firstKey = firstKeySeperatorIndex == -1
                ? keyName.ToUpper(System.Globalization.CultureInfo.InvariantCulture)
                : keyName.Substring(0, firstKeySeperatorIndex).ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            switch (firstKey)
            {
                case "HKEY_CLASSES_ROOT":
                    return GetBaseKeyFactory().OpenBaseKey(RegistryHive.ClassesRoot, view);
                case "HKEY_CURRENT_USER":
                // The current user hive is rejected outright, including its short alias.
                case "HKCU":
                    throw new ArgumentException("HKEY_CURRENT_USER is not supported");
                case "HKEY_CURRENT_CONFIG":
                    return GetBaseKeyFactory().OpenBaseKey(RegistryHive.CurrentConfig, view);
                case "HKEY_LOCAL_MACHINE":
                case "HKLM":
                    return GetBaseKeyFactory().OpenBaseKey(RegistryHive.LocalMachine, view);
                case "HKEY_USERS":
                    return GetBaseKeyFactory().OpenBaseKey(RegistryHive.Users, view);
                case "HKEY_PERFORMANCE_DATA":
                    return GetBaseKeyFactory().OpenBaseKey(RegistryHive.PerformanceData, view);
            }
            throw new ArgumentException("Key name must start with one of these options: HKEY_CLASSES_ROOT, HKEY_CURRENT_CONFIG, HKEY_LOCAL_MACHINE, HKLM, HKEY_USERS, HKEY_PERFORMANCE_DATA", nameof(keyName));
        }

        /// <summary>
        /// Split registry path to key and value name.
        /// </summary>
        /// <param name="registryPath">Registry key path.</param>
        /// <param name="key">Registry key without value.</param>
        /// <param name="valueName">Value name in registry.</param>
        public void SplitRegistryPathToKeyAndValue(string registryPath, out string key, out string valueName)
        {
            // A trailing separator marks the whole path as a key with no value name; valueName
            // stays null in that case.
            var endWithSeperator = registryPath.EndsWith("\\");
            valueName = null;
            if (endWithSeperator)
            {
                key = registryPath.TrimEnd('\\');
                return;
            }
            int lastSeperator = registryPath.LastIndexOf("\\", StringComparison.Ordinal);
            // A path with no separator cannot be split into key and value; the message names
            // keyName, not registryPath.
            if (lastSeperator == -1)
                throw new ArgumentException("keyName Cannot be empty");
            key = registryPath.Substring(0, lastSeperator);
            // For "HKLM\Software\Foo\Bar" this gives key "HKLM\Software\Foo" and value name "Bar".
            valueName = registryPath.Substring(lastSeperator + 1);
        }
    }
}
