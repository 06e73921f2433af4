using System;
using System.Linq;
using System.Runtime.InteropServices;
using ELLEDEX.Monitor.Types.SystemFields;

namespace ELLEDEX.Monitor.CommandHandlers.Management.OperatingSystem.Session
{
    public static partial class UserSessionManager
    {
        /// <summary>
        /// The first session with a user logged on, or null when there is none.
        /// </summary>
        public static LoggedUserDetails GetLoggedOnUserSessionDetails()
        {
            // Read to the end so that the native session list is freed.
            return EnumerateUserSessions().ToList().FirstOrDefault();
        }

        /// <summary>
        /// SetLastError keeps the Win32 error for Marshal.GetLastWin32Error after a false return.
        /// Buffers from both calls must be freed with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr ppSessionInfo, out int pCount);

        [DllImport("wtsapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Each value equals its member in the Windows WTS_INFO_CLASS enumeration.
        /// </summary>
        private enum WTS_INFO_CLASS
        {
            WTSUserName = 5,
            WTSDomainName = 7,
            WTSSessionInfo = 24
        }

        /// <summary>
        /// Ansi layout to match the ANSI entry points that CharSet.Ansi binds to.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct WTS_SESSION_INFO
        {
            public int sessionId;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pWinStationName;
            public int state;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct WTSINFO
        {
            public int State;
            public int SessionId;
            public int IncomingBytes;
            public int OutgoingBytes;
            public int IncomingFrames;
            public int OutgoingFrames;
            public int IncomingCompressedBytes;
            public int OutgoingCompressedBytes;
            /// <summary>
            /// Under CharSet.Ansi each character is one byte, so these lengths are byte sizes of
            /// the native arrays. Changing one shifts every later field.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string WinStationName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
            public string Domain;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
            public string UserName;
            /// <summary>
            /// Times are FILETIME values: 100-nanosecond ticks since 1601 UTC.
            /// </summary>
            public long ConnectTime;
            public long DisconnectTime;
            public long LastInputTime;
            public long LogonTime;
            public long CurrentTime;

            public DateTime? GetLogonTime() => FromFileTime(LogonTime);

            public DateTime? GetLastInputTime() => FromFileTime(LastInputTime);

            /// <summary>
            /// Zero means not set and gives null. 10,000,000 gives 1601-01-01 00:00:01 UTC.
            /// </summary>
            private static DateTime? FromFileTime(long fileTime) => fileTime == 0 ? (DateTime?)null : DateTime.FromFileTimeUtc(fileTime);
        }
    }
}
