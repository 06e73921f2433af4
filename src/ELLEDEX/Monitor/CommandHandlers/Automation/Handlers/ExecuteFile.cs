using System;
using ELLEDEX.Monitor.CommandHandlers.Automation.DataObjects;
using ELLEDEX.Monitor.CommandHandlers.Automation.Services;
using ELLEDEX.Monitor.CommandHandlers.Communication;
using ELLEDEX.Monitor.CommandHandlers.Utils;
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.Types.Automation;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.Handlers
{
    [CommandHandler(Command.ExecuteFile)]
    public class ExecuteFile : ExecuteProcessCommandHandlerBase<ExecuteFileParameters>
    {
        private readonly IWorkingDir _workingDir;

        public ExecuteFile(Request request, Guid id, IUserServer userServer, IRuntimeSettings runtimeSettings, IProcessService processService, IWorkingDir workingDir)
            : base(request, id, userServer, runtimeSettings, processService)
        {
            _workingDir = workingDir;
        }

        /// <summary>
        /// Environment variables are expanded in the file path and in the working folder, but not
        /// in Arguments, which reach the process exactly as given.
        /// </summary>
        protected override CreateProcessArguments GetCreateProcessArgumentsForExecuteAsUser(ExecuteFileParameters parameters)
        {
            return new CreateProcessArguments
            {
                FileName = parameters.FilePath.ExpandEnvironmentVariables(),
                Arguments = parameters.Arguments,
                WorkingDirectory = _workingDir.GetAbsoluteOrWorkingAgentPath(parameters.WorkingDirectory.ExpandEnvironmentVariables())
            };
        }

        /// <summary>
        /// Trace entries carry this class's name as their source.
        /// </summary>
        protected override void Log(string msg)
        {
            TraceLog.Trace(nameof(ExecuteFile), msg);
        }
    }
}
