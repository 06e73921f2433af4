/*
 * Maps the architecture string from the CPU architecture provider onto an AgentArchitectureType
 * and returns that enum member's name as a string workflow variable.
 */
using System.Threading;
using System.Threading.Tasks;
using ELLEDEX.Monitor.CommandHandlers.Automation.Services;
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.Types.Automation;
using AgentCommandParameters = ELLEDEX.Monitor.Types.Automation.AgentCommandParameters;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.GetVariableHandlers
{
    /// <inheritdoc />
    public class GetCpuArchitecture : GetVariableHandlerBase
    {
        private readonly ICpuArchitectureProvider myCpuArchitectureProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="GetCpuArchitecture"/> class.
        /// </summary>
        public GetCpuArchitecture(ICpuArchitectureProvider cpuArchitectureProvider)
        {
            myCpuArchitectureProvider = cpuArchitectureProvider;
        }

        /// <inheritdoc />
        public override Task<WorkflowVariable> HandleAsync(AgentCommandParameters.GetVariable mainParameters,
            CancellationToken cancellationToken)
        {
            string architectureString = myCpuArchitectureProvider.GetArchString();
            // Upper-casing first makes the match case-insensitive, so "amd64" maps to X64. IA64 is
            // grouped with AMD64 under X64, and any unlisted string, including an empty one,
            // becomes Unknown.
            AgentArchitectureType architectureType = architectureString.ToUpper() switch
                 {
                     "I386" => AgentArchitectureType.Intel32,
                     "AMD64" or "IA64" => AgentArchitectureType.X64,
                     "ARM64" => AgentArchitectureType.Arm64,
                     _ => AgentArchitectureType.Unknown,
                 };

            // The enum name, not its number, is returned; for example, an I386 string gives
            // "Intel32".
            return Task.FromResult(
                new WorkflowVariable
                {
                    Value = architectureType.ToString(),
                    Type = WorkflowVariableType.String
                });
        }
    }
}
