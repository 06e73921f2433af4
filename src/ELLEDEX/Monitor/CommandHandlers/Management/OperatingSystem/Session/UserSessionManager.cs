/*
 * Lists the interactive user sessions on the local machine by enumerating Terminal Services
 * sessions and lazily yielding one LoggedUserDetails per session that reports a user name. Before
 * Vista only name, domain and session id are filled. On later systems the WTSINFO structure also
 * supplies the session name and the logon and last-input times. Nothing runs until the caller
 * starts enumerating.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using ELLEDEX.Monitor.Common;
using ELLEDEX.Monitor.Types.SystemFields;

namespace ELLEDEX.Monitor.CommandHandlers.Management.OperatingSystem.Session
{
    public static partial class UserSessionManager
    {
        private static IEnumerable<LoggedUserDetails> EnumerateUserSessions()
        {
            IntPtr sessionInfoPtr;
            // IntPtr.Zero selects the local server, 0 is the reserved argument and 1 the required
            // version. If the call fails, the sequence is empty and no error is raised.
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out sessionInfoPtr, out var count)) yield break;
            try
            {
                var ptr = sessionInfoPtr;
                // Entries lie back to back in one native array, so entry i sits at sessionInfoPtr
                // plus i times size. For example, with a size of 12, the third entry starts at
                // offset 24.
                var size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (var i = 0; i < count; i++)
                {
                    var si = (WTS_SESSION_INFO)Marshal.PtrToStructure(ptr, typeof(WTS_SESSION_INFO));
                    ptr = ptr + size;

                    // The WTSSessionInfo class is not available before Vista, so name and domain
                    // are queried separately as ANSI strings.
                    if (WinUtils.IsPreVistaOS())
                    {
                        string wtsUserName = null;
                        if (WTSQuerySessionInformation(IntPtr.Zero, si.sessionId, WTS_INFO_CLASS.WTSUserName, out var buffer, out var _))
                        {
                            wtsUserName = Marshal.PtrToStringAnsi(buffer);
                            // Each string is copied into managed memory before its native buffer
                            // is freed.
                            WTSFreeMemory(buffer);
                        }
                        string wtsDomain = null;
                        if (WTSQuerySessionInformation(IntPtr.Zero, si.sessionId, WTS_INFO_CLASS.WTSDomainName, out buffer, out var _))
                        {
                            wtsDomain = Marshal.PtrToStringAnsi(buffer);
                            WTSFreeMemory(buffer);
                        }
                        // Sessions with no user name are skipped, so a failed name query also
                        // drops the session.
                        if (!string.IsNullOrEmpty(wtsUserName))
                        {
                            yield return
                                new LoggedUserDetails
                                    {
                                        UserName = wtsUserName,
                                        Domain = wtsDomain,
                                        SessionId = si.sessionId
                                    };
                        }
                    }
                    else
                    {
                        // A nullable struct separates a failed query from a successful one.
                        WTSINFO? wtsInfo = null;
                        if (WTSQuerySessionInformation(IntPtr.Zero, si.sessionId, WTS_INFO_CLASS.WTSSessionInfo, out var buffer, out var _))
                        {
                            // The structure is copied out before the buffer is freed, so later
                            // reads don't touch released memory.
                            wtsInfo = (WTSINFO)Marshal.PtrToStructure(buffer, typeof(WTSINFO));
                            WTSFreeMemory(buffer);
                        }

                        if (wtsInfo == null)
                        {
                            continue;
                        }

                        var username = wtsInfo.Value.UserName;
                        if (string.IsNullOrEmpty(username)) continue;
                        yield return
                            new LoggedUserDetails
                                {
                                    SessionId = si.sessionId,
                                    UserName = wtsInfo.Value.UserName,
                                    Domain = wtsInfo.Value.Domain,
                                    DisplayName = null,
                                    SessionName = wtsInfo.Value.WinStationName,
                                    LogonTime = wtsInfo.Value.GetLogonTime(),
                                    LastInputTime = wtsInfo.Value.GetLastInputTime()
                                };
                    }
                }
            }
            finally
            {
                // The session array is released however the enumeration ends, also when a caller stops
                // early or disposes the enumerator.
                WTSFreeMemory(sessionInfoPtr);
            }
        }
    }
}
