/*
 * Drives TLS12RegistryHack through its whole cycle against the real local-machine hive: no key,
 * key without the value, applied, then reverted, checking NeedsToBeApplied at each step. The key
 * tree is deleted before and after, so the test starts from nothing and leaves nothing behind.
 * Writing there needs rights over the machine hive.
 */
using ELLEDEX.Monitor.Common.Registry;
using Microsoft.Win32;
using Xunit;

namespace ELLEDEX.Monitor.Tests
{
    public class RegistryFixTests
    {
        // The fix's key and value names are hidden ids; the registry here holds them as the ids' text.
        private static readonly string KeyPath = ResourceStringDecoder.GetString(-735866905);
        private static readonly string ValueName = ResourceStringDecoder.GetString(-735866978);

        [Fact]
        public void TLS12RegistryHack_AppliesAndRevertsTheValue()
        {
            var hack = new TLS12RegistryHack();
            Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
            try
            {
                // With no key at all there is nothing to apply the value to.
                Assert.False(hack.NeedsToBeApplied);

                Registry.LocalMachine.CreateSubKey(KeyPath).Dispose();
                Assert.True(hack.NeedsToBeApplied);

                // Apply writes the value as the integer 1, after which NeedsToBeApplied turns
                // false.
                hack.Apply();
                Assert.False(hack.NeedsToBeApplied);
                using (var key = Registry.LocalMachine.OpenSubKey(KeyPath))
                    Assert.Equal(1, key.GetValue(ValueName));

                // Revert removes the value rather than changing it and leaves the key in place, so
                // the hack is needed again.
                hack.Revert();
                Assert.True(hack.NeedsToBeApplied);
                using (var key = Registry.LocalMachine.OpenSubKey(KeyPath))
                    Assert.Null(key.GetValue(ValueName));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
            }
        }
    }
}
