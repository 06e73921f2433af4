/*
 * Holds three flags for the system tray menu. Each property reads or writes its own backing field
 * without checks, and all three start false. The flags are independent: setting one never changes
 * another.
 */
namespace ELLEDEX.Monitor.CommandHandlers.Communication
{
    public class SystemTrayMenuSettings
    {
        private bool remoteControlAllowDisable;
        private bool remoteControlDisabled;
        private bool userSupportRequestEnabled;

        public SystemTrayMenuSettings()
        {
        }

        public bool RemoteControlAllowDisable
        {
            get
            {
                return this.remoteControlAllowDisable;
            }
            set
            {
                this.remoteControlAllowDisable = value;
            }
        }

        /// <summary>
        /// RemoteControlAllowDisable does not constrain this value, so it can be true while that
        /// flag is false.
        /// </summary>
        public bool RemoteControlDisabled
        {
            get
            {
                return this.remoteControlDisabled;
            }
            set
            {
                this.remoteControlDisabled = value;
            }
        }

        public bool UserSupportRequestEnabled
        {
            get
            {
                return this.userSupportRequestEnabled;
            }
            set
            {
                this.userSupportRequestEnabled = value;
            }
        }
    }
}
