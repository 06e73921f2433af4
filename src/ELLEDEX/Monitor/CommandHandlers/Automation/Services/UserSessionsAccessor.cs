using Cassia;
using ELLEDEX.Monitor.CommandHandlers.Management.OperatingSystem.Session;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.Services
{
    /// <summary>
    /// Answers for the logged-on user's session.
    /// </summary>
    public class UserSessionsAccessor : IUserSessionsAccessor
    {
        private readonly ITerminalServicesManager _terminalServicesManager;
        private readonly IUserSessionManager _userSessionManager;

        public UserSessionsAccessor(ITerminalServicesManager terminalServicesManager, IUserSessionManager userSessionManager)
        {
            _terminalServicesManager = terminalServicesManager;
            _userSessionManager = userSessionManager;
        }

        public bool IsUserLoggedIn()
        {
            return _userSessionManager.GetLoggedOnUserSessionDetails() != null;
        }

        public bool IsUserActive()
        {
            // Looked up again here rather than shared with IsUserLoggedIn.
            var details = _userSessionManager.GetLoggedOnUserSessionDetails();
            if (details == null)
                return false;

            // Any state other than Active, such as Disconnected or Idle, gives false. The server
            // handle is released on dispose.
            using (var server = _terminalServicesManager.GetLocalServer())
            {
                server.Open();
                return server.GetSession(details.SessionId).ConnectionState == ConnectionState.Active;
            }
        }
    }
}
