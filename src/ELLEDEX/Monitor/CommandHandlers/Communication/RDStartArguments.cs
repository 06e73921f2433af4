/*
 * Bundles the settings for starting an RD session into one object of public fields: connection and
 * session settings, client version and feature data, authentication information, and flags for
 * prompts, notifications, recording, clipboard and mouse behaviour. Nothing here checks or links
 * the fields.
 */
using ELLEDEX.Monitor.Types;

namespace ELLEDEX.Monitor.CommandHandlers.Communication
{
    public class RDStartArguments
    {
        public int ClientAppVersion;
        public RDConnectionSettings RdConnectionSettings;
        public RDAgentSessionSettingsV2 Settings;
        public bool EnableLogging;
        public bool AskUserPermission;
        public bool AllowOnTimeout;
        public string ClientRequestIdentity;
        public int ClientLibV2Version;
        public bool SupportsUnexpected;
        public ulong ClientLibV2Features;
        public bool StatsEnabled;
        public string ClientInformation;
        public ELLEDEX.Monitor.Types.RD.Interop.V2.AuthenticationInformation AuthenticationInformation;
        public bool ShowBanner;
        public bool DisableDisconnnectButton;
        public bool HideRemoteSessions;
        public bool ShowStartNotification;
        public bool ShowEndNotification;
        public bool Reconnect;
        public bool SessionRecordingEnabled;
        public bool SessionRecordingEnforced;
        public bool SecureClipboardEnforced;
        public bool ViewRemoteMouseEnabled;
        public bool IsFipsCompliantEnabled;
        /// <summary>
        /// The empty constructor leaves every field at its default: zero, false or null.
        /// </summary>
        public RDStartArguments()
        {
        }
    }
}
