using Microsoft.Win32;
using SystemInterface.Microsoft.Win32;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.Services
{
    public class RegistryService : BaseRegistryService, IRegistryService, IRegistryReader
    {
        public RegistryService(IRegistryKey registryKey) : base(registryKey)
        {
        }

        public IRegistryKey GetKey(string key, bool is32Bit)
        {
            return GetKeyForView(key, is32Bit);
        }

        public void SetValue(string registryPath, object value, RegistryValueKind valueKind, bool is32Bit)
        {
            // CreateSubKey opens the key or creates it, along with any missing parents, so setting
            // a value never needs the key to exist first.
            SplitRegistryPathToKeyAndValue(registryPath, out string key, out string valueName);
            using (var baseKey = GetBaseKeyFromKeyName(key, out string subKeyName, is32Bit))
            using (var regKey = baseKey.CreateSubKey(subKeyName))
                regKey.SetValue(valueName, value, valueKind);
        }

        public void Delete(string registryPath, bool is32Bit)
        {
            SplitRegistryPathToKeyAndValue(registryPath, out string key, out string valueName);
            // With no value name, the key goes with all its subkeys. false means an absent key is
            // not an error.
            if (valueName == null)
            {
                using (var baseKey = GetBaseKeyFromKeyName(key, out string subKeyName, is32Bit))
                    baseKey.DeleteSubKeyTree(subKeyName, false);
                return;
            }

            // A key that cannot be opened is skipped, and an absent value is ignored.
            using (var regKey = GetKeyForEdit(key, is32Bit))
                regKey?.DeleteValue(valueName, false);
        }
    }
}
