using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ELLEDEX.Monitor.Types.Automation;
using AgentCommandParameters = ELLEDEX.Monitor.Types.Automation.AgentCommandParameters;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.GetVariableHandlers
{
    /// <summary>
    /// Base class for GetVariable types derived from UnknownParameters, JSONStringAPIParameters, RegistryStudioHandlerParameters
    /// </summary>
    public abstract class GetVariableHandlerBase
    {
        /// <summary>
        /// Handlers that take no typed parameters derive from this class directly and ignore
        /// mainParameters.Parameters.
        /// </summary>
        public abstract Task<WorkflowVariable> HandleAsync(AgentCommandParameters.GetVariable mainParameters, CancellationToken cancellationToken);
    }

    /// <summary>
    /// A base class for typed parameter option GetVariable command.
    /// Override <see cref="HandleAsync(T, CancellationToken)"/> to get a typed parameters object.
    /// The properties of the supplied parameters object will have been
    /// deserialized from the command's "Parameters" text.
    /// </summary>
    /// <typeparam name="T">The parameters type.</typeparam>
    public abstract class GetVariableHandlerBase<T> : GetVariableHandlerBase
    {
        /// <summary>
        /// Each command handler will override this method to process the command functionality.
        /// </summary>
        /// <param name="parameters">All the parameters necessary in order to handle the command.</param>
        /// <param name="cancellationToken">A token used to notify the Agent that the command has been cancelled
        /// and any resources should be released.</param>
        /// <returns>Returns the command output value.</returns>
        protected abstract Task<WorkflowVariable> HandleAsync(T parameters, CancellationToken cancellationToken);

        /// <summary>
        /// Sealed so that every typed handler deserializes in the same way. A null or empty
        /// Parameters text gives a null object or an exception, which is why the handlers check for
        /// null.
        /// </summary>
        public sealed override Task<WorkflowVariable> HandleAsync(AgentCommandParameters.GetVariable mainParameters, CancellationToken cancellationToken)
        {
            // Any JSON property that is missing leaves the matching field at its default, so
            // FilePath, Substrings and similar fields can arrive as null.
            T parameters = JsonConvert.DeserializeObject<T>(mainParameters.Parameters);
            return HandleAsync(parameters, cancellationToken);
        }
    }
}
