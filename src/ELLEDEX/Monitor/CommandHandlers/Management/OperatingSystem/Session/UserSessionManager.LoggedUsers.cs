/*
 * Lists the users logged on to the local machine's terminal sessions by enumerating them through
 * the WTS API and yielding one LoggedUserDetails for each session that has a user name. Because
 * the property is an iterator, the native calls run only as the caller enumerates, and the native
 * session array stays allocated until the finally block frees it. When WinUtils.IsPreVistaOS
 * returns true, user and domain are queried separately; otherwise one WTSSessionInfo query
 * supplies the name, domain, station name and times.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ELLEDEX.Monitor.Common;
using ELLEDEX.Monitor.Types.SystemFields;

namespace ELLEDEX.Monitor.CommandHandlers.Management.OperatingSystem.Session
{
    public static partial class UserSessionManager
    {
        // loops thru user sessions
        public static IEnumerable<LoggedUserDetails> LoggedUsers
        {
            get
            {
                IntPtr wtsSessionInfoPtr = IntPtr.Zero;
                int totalSessionCount = 0;

                // A zero server handle selects the local server, with reserved 0 and version 1. On
                // failure the sequence ends empty instead of throwing, and because this happens
                // before the try block, no free is attempted on an unset pointer.
                bool enumerated = WTSEnumerateSessions(IntPtr.Zero, 0, 1, out wtsSessionInfoPtr, out totalSessionCount);
                if (!enumerated)
                {
                    yield break;
                }

                try
                {
                    IntPtr currentSessionPtr = wtsSessionInfoPtr;
                    Int32 sessionInfoSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));

                    bool isPreVistaOS = WinUtils.IsPreVistaOS();
                    int bytesReturned;

                    for (int forIdx = 0; forIdx < totalSessionCount; forIdx++)
                    {
                        var sessionInfo = (WTS_SESSION_INFO)Marshal.PtrToStructure(currentSessionPtr, typeof(WTS_SESSION_INFO));
                        // The pointer moves on right after each read and before any continue, so
                        // skipped sessions still advance to the next contiguous entry: entry 3 is
                        // read at the base plus 3 times sessionInfoSize.
                        currentSessionPtr = currentSessionPtr + sessionInfoSize;

                        if (isPreVistaOS)
                        {
                            string userName = null;
                            var dataPointer = IntPtr.Zero;

                            if (WTSQuerySessionInformation(IntPtr.Zero, sessionInfo.sessionId, WTS_INFO_CLASS.WTSUserName, out dataPointer, out bytesReturned))
                            {
                                // The text is copied into a managed string before WTSFreeMemory
                                // releases the buffer, so the domain query can safely reuse
                                // dataPointer.
                                userName = Marshal.PtrToStringAnsi(dataPointer);
                                WTSFreeMemory(dataPointer);
                            }

                            string domainName = null;
                            if (WTSQuerySessionInformation(IntPtr.Zero, sessionInfo.sessionId, WTS_INFO_CLASS.WTSDomainName, out dataPointer, out bytesReturned))
                            {
                                domainName = Marshal.PtrToStringAnsi(dataPointer);
                                WTSFreeMemory(dataPointer);
                            }

                            // This check comes after both queries so that each returned buffer is
                            // freed first.
                            if (string.IsNullOrEmpty(userName))
                            {
                                continue;
                            }

                            yield return new LoggedUserDetails()
                            {
                                UserName = userName,
                                Domain = domainName,
                                SessionId = sessionInfo.sessionId,                            
                            };

                            continue;
                        }


                        // Stays null if the query fails, which makes usrName null below and skips
                        // the session.
                        WTSINFO? wtsInfo = null;
                        var dataPtr = IntPtr.Zero;

                        if (WTSQuerySessionInformation(IntPtr.Zero, sessionInfo.sessionId, WTS_INFO_CLASS.WTSSessionInfo, out dataPtr, out bytesReturned))
                        {
                            // PtrToStructure copies the data into a managed value before
                            // WTSFreeMemory releases the buffer.
                            wtsInfo = (WTSINFO)Marshal.PtrToStructure(dataPtr, typeof(WTSINFO));
                            WTSFreeMemory(dataPtr);
                        }

                        string usrName = wtsInfo?.UserName;

                        if (string.IsNullOrEmpty(usrName))
                        {
                            continue;
                        }
                    
                        // DisplayName stays null on both paths, and the pre-Vista path also leaves
                        // SessionName, LogonTime and LastInputTime unset.
                        yield return new LoggedUserDetails()
                        {
                            SessionId = sessionInfo.sessionId,
                            UserName = wtsInfo.Value.UserName,
                            Domain = wtsInfo.Value.Domain,
                            DisplayName = null,
                            SessionName = wtsInfo.Value.WinStationName,
                            LogonTime = wtsInfo.Value.GetLogonTime(),
                            LastInputTime = wtsInfo.Value.GetLastInputTime()
                        };
                    }
                }
                finally
                {
                    // Frees the session list also when a caller stops early or disposes the enumerator.
                    WTSFreeMemory(wtsSessionInfoPtr);
                }
            }
        }
    }
}
