using System.Threading;
using System.Threading.Tasks;
using ELLEDEX.Monitor.Types;

namespace ELLEDEX.Monitor.CommandHandlers.Communication
{
    /// <summary>
    /// What the agent's own code asks of the user agents.
    /// </summary>
    public interface ILocalUserServerInternal : IUserServer
    {
        delegate void SetRunScriptResultEventDelegate(AutomationAdHocExecutionResult result);

        event SetRunScriptResultEventDelegate OnSetRunScriptResultEvent;

        void SendMessageToAllLoggedInUsers(string title, string message);

        bool RunScript(AutomationAdHocScriptData scriptData, AutomationExecuteAdHocScriptParameters parameters, out string userAgentIdentifier);

        void StopScript(string userAgentIdentifier, AutomationStopAdHocExecutionParameters parameters);

        /// <summary>
        /// The logged-on user's answer; cancelled when no agent answers within the dialog's timeout.
        /// </summary>
        Task<bool> UserConfirmAsync(UserConfirmDialogSettings dialogSettings, CancellationToken token);
    }
}
