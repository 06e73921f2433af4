/*
 * Returns the agent's working directory as a string workflow variable. It overrides the untyped
 * HandleAsync directly, so the command's parameter text is never deserialized.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ELLEDEX.Monitor.CommandHandlers.Utils;
using ELLEDEX.Monitor.Types.Automation;
using AgentCommandParameters = ELLEDEX.Monitor.Types.Automation.AgentCommandParameters;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.GetVariableHandlers
{
    /// <inheritdoc />
    public class GetAgentWorkingDirectory : GetVariableHandlerBase
    {
        /// <summary>
        /// Handle a get variable command to get the current working directory.
        /// </summary>
        public override Task<WorkflowVariable> HandleAsync(AgentCommandParameters.GetVariable mainParameters,
            CancellationToken cancellationToken)
        {
            // A directory separator is appended to FullPath, so on Windows a FullPath of C:\Agent
            // yields C:\Agent\.
            return Task.FromResult(
                new WorkflowVariable
                {
                    Value = WorkingDir.FullPath + Path.DirectorySeparatorChar,
                    Type = WorkflowVariableType.String
                });
        }
    }
}
