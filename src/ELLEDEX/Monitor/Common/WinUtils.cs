using System;

namespace ELLEDEX.Monitor.Common
{
    public static class WinUtils
    {
        /// <summary>
        /// True on Windows before Vista (NT 6.0); false on every other system.
        /// </summary>
        public static bool IsPreVistaOS()
        {
            var os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version.Major < 6;
        }
    }
}
