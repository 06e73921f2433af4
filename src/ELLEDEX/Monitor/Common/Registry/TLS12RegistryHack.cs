/*
 * Sets, tests and removes one integer value under a single local-machine registry key through the
 * WithKey helper. Apply writes 1 only when NeedsToBeApplied finds the value missing, unparsable or
 * different from 1, and Revert deletes it.
 */
using Microsoft.Win32;

namespace ELLEDEX.Monitor.Common.Registry
{
    public class TLS12RegistryHack : BaseRegistryFix
    {
        /// <summary>
        /// Always false on pre-Vista systems. An exception while reading yields false, and a null
        /// result from WithKey also counts as not needed.
        /// </summary>
        public bool NeedsToBeApplied =>
            !WinUtils.IsPreVistaOS() && (WithKey<bool>(ResourceStringDecoder.GetString(-735866905),
                s =>
                {
                    try
                    {
                        // ReSharper disable once MagicNumber
                        return !int.TryParse(s.GetValue(ResourceStringDecoder.GetString(-735866978))?.ToString(), out int value) || value != 1;
                    }
                    catch
                    {
                        return false;
                    }
                },
                RegistryHive.LocalMachine) ?? false);

        public void Apply()
        {
            if (!NeedsToBeApplied)
                return;

            WithKey(ResourceStringDecoder.GetString(-735866905), s => s.SetValue(ResourceStringDecoder.GetString(-735866978), 1), RegistryHive.LocalMachine);
        }

        /// <summary>
        /// Passing false to DeleteValue means an already absent value does not throw.
        /// </summary>
        public void Revert() =>
            WithKey(ResourceStringDecoder.GetString(-735866905), s => s.DeleteValue(ResourceStringDecoder.GetString(-735866978), false),
                RegistryHive.LocalMachine);
    }
}
