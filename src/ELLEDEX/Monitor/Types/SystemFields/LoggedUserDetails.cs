using System;

namespace ELLEDEX.Monitor.Types.SystemFields
{
    /// <summary>
    /// One session with a user logged on, as the terminal services report it.
    /// </summary>
    public class LoggedUserDetails
    {
        public int SessionId { get; set; }
        public string UserName { get; set; }
        public string Domain { get; set; }
        public string DisplayName { get; set; }
        public string SessionName { get; set; }
        public DateTime? LogonTime { get; set; }
        public DateTime? LastInputTime { get; set; }
    }
}
