using System;
using Microsoft.Win32;

namespace ELLEDEX.Monitor.Common.Registry
{
    /// <summary>
    /// Opens a key under a hive, writable, for the length of one call.
    /// </summary>
    public abstract class BaseRegistryFix
    {
        /// <summary>
        /// Gives null when the key is missing.
        /// </summary>
        protected T? WithKey<T>(string keyPath, Func<RegistryKey, T> func, RegistryHive hive) where T : struct
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (var key = baseKey.OpenSubKey(keyPath, true))
                return key == null ? (T?)null : func(key);
        }

        protected void WithKey(string keyPath, Action<RegistryKey> action, RegistryHive hive)
        {
            WithKey(keyPath, s => { action(s); return true; }, hive);
        }
    }
}
