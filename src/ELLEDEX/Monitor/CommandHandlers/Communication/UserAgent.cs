/*
 * Describes one connected user agent as a plain record of public fields. The constructor stamps
 * StartDateTime with local time, and a new agent starts active with a placeholder description.
 */
using System;
using ELLEDEX.Monitor.Types;

namespace ELLEDEX.Monitor.CommandHandlers.Communication
{
    public class UserAgent
    {
        public string Identifier;
        public string Name;
        public bool IsLocked;
        public DateTime StartDateTime;
        public DateTime LastReplyDateTime;

        public ILocalServerCallback Callback;

        public int Width;
        public int Height;
        public bool IsConsoleSession;
        public int SessionId;

        public UserAgentStatus Status;

        public bool IsActive = true;
        public string Description = "<empty>";

        /// <summary>
        /// This is a shared constant; nothing in this class assigns it to Name.
        /// </summary>
        public const string LoggedOutAgentName = "Login";
        
        public UserAgent()
        {
            this.StartDateTime = DateTime.Now;
        }
    }
}
