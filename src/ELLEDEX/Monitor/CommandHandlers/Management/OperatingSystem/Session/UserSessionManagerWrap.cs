using ELLEDEX.Monitor.Types.SystemFields;

namespace ELLEDEX.Monitor.CommandHandlers.Management.OperatingSystem.Session
{
    public interface IUserSessionManager
    {
        LoggedUserDetails GetLoggedOnUserSessionDetails();
    }

    public class UserSessionManagerWrap : IUserSessionManager
    {
        /// <summary>
        /// The instance form of the static lookup, supplied through IUserSessionManager.
        /// </summary>
        public LoggedUserDetails GetLoggedOnUserSessionDetails()
        {
            return UserSessionManager.GetLoggedOnUserSessionDetails();
        }
    }
}
