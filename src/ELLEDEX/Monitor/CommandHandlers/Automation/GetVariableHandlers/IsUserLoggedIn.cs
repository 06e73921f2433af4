using System.Threading;
using System.Threading.Tasks;
using ELLEDEX.Monitor.CommandHandlers.Automation.Services;
using ELLEDEX.Monitor.Types.Automation;
using AgentCommandParameters = ELLEDEX.Monitor.Types.Automation.AgentCommandParameters;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.GetVariableHandlers
{
    /// <inheritdoc />
    public class IsUserLoggedIn : GetVariableHandlerBase
    {
        private readonly IUserSessionsAccessor myUserSessionsAccessor;

        public IsUserLoggedIn(IUserSessionsAccessor userSessionsAccessor)
        {
            myUserSessionsAccessor = userSessionsAccessor;
        }

        /// <inheritdoc />
        public override Task<WorkflowVariable> HandleAsync(AgentCommandParameters.GetVariable mainParameters,
            CancellationToken cancellationToken)
        {
            // True for any session GetLoggedOnUserSessionDetails returns, whatever its connection
            // state. IsUserActive also requires that state to be Active.
            return Task.FromResult(
                new WorkflowVariable
                {
                    Value = myUserSessionsAccessor.IsUserLoggedIn(),
                    Type = WorkflowVariableType.Boolean
                });
        }
    }
}
