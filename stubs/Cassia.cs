// Stand-in for the Cassia package (not served by NuGet): the terminal-services members the agent
// calls, read through the same wtsapi32 calls as the agent's own session code (on this machine,
// the wtsapi32 stand-in beside the program).
using System;
using System.Runtime.InteropServices;

namespace Cassia
{
    /// <summary>
    /// The connection states in the order wtsapi32 numbers them.
    /// </summary>
    public enum ConnectionState
    {
        Active,
        Connected,
        ConnectQuery,
        Shadowing,
        Disconnected,
        Idle,
        Listening,
        Reset,
        Down,
        Initializing
    }

    public interface ITerminalServicesManager
    {
        ITerminalServer GetLocalServer();
    }

    public interface ITerminalServer : IDisposable
    {
        void Open();
        ITerminalServicesSession GetSession(int sessionId);
    }

    public interface ITerminalServicesSession
    {
        ConnectionState ConnectionState { get; }
    }

    public class TerminalServicesManager : ITerminalServicesManager
    {
        public ITerminalServer GetLocalServer() => new LocalTerminalServer();
    }

    internal class LocalTerminalServer : ITerminalServer
    {
        public void Open()
        {
        }

        public ITerminalServicesSession GetSession(int sessionId) => new TerminalServicesSession(sessionId);

        public void Dispose()
        {
        }
    }

    internal class TerminalServicesSession : ITerminalServicesSession
    {
        private const int WTSConnectState = 8;
        private readonly int sessionId;

        public TerminalServicesSession(int sessionId)
        {
            this.sessionId = sessionId;
        }

        /// <summary>
        /// A session the server does not know is reported as down.
        /// </summary>
        public ConnectionState ConnectionState
        {
            get
            {
                if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTSConnectState, out IntPtr buffer, out int _))
                    return ConnectionState.Down;
                var state = (ConnectionState)Marshal.ReadInt32(buffer);
                WTSFreeMemory(buffer);
                return state;
            }
        }

        [DllImport("wtsapi32.dll", CharSet = CharSet.Ansi)]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);
    }
}
