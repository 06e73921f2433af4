/*
 * Carries one agent's name, callback channel, session id and last-reply time; LocalUserServer keys
 * agents by Name.
 */
using System;
using ELLEDEX.Monitor.CommandHandlers.Communication;

namespace ELLEDEX.Monitor.CommandHandlers.Communication
{
    public class LocalUserAgent
    {
        private DateTime m_lastReplyDateTime;

        public string Name;
        public ILocalUserServerCallback Callback;
        public int SessionId;

        /// <summary>
        /// Set in UTC at registration; lookups unregister the agent once 15 seconds have passed.
        /// </summary>
        public DateTime LastReplyDateTime
        {
            get
            {
                return m_lastReplyDateTime;
            }
            set
            {
                m_lastReplyDateTime = value;
            }
        }

    }
}
