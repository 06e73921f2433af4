using System;
using System.Threading;
using System.Threading.Tasks;
using ELLEDEX.Monitor.Types.Automation;
using AgentCommandParameters = ELLEDEX.Monitor.Types.Automation.AgentCommandParameters;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.GetVariableHandlers
{
    /// <inheritdoc />
    public class Is64BitOs : GetVariableHandlerBase
    {
        /// <inheritdoc />
        public override Task<WorkflowVariable> HandleAsync(AgentCommandParameters.GetVariable mainParameters,
            CancellationToken cancellationToken)
        {
            // Reports the operating system, not this process: a 32-bit agent on 64-bit Windows
            // still gives true. The request's parameters are not read.
            return Task.FromResult(
                new WorkflowVariable
                {
                    Value = Environment.Is64BitOperatingSystem,
                    Type = WorkflowVariableType.Boolean
                });
        }
    }
}
