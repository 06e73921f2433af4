using System;
using ELLEDEX.Monitor.CommandHandlers.Automation.DataObjects;
using ELLEDEX.Monitor.CommandHandlers.Automation.Services;
using ELLEDEX.Monitor.CommandHandlers.Communication;
using ELLEDEX.Monitor.CommandHandlers.Utils;
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.Types.Automation;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.Handlers
{
    /// <summary>
    /// Runs a command line through cmd.exe /c.
    /// </summary>
    [CommandHandler(Command.ExecuteShell)]
    public class ExecuteShell : ExecuteProcessCommandHandlerBase<ExecuteShellParameters>
    {
        private readonly IWorkingDir _workingDir;

        public ExecuteShell(Request request, Guid id, IUserServer userServer, IRuntimeSettings runtimeSettings, IProcessService processService, IWorkingDir workingDir)
            : base(request, id, userServer, runtimeSettings, processService)
        {
            _workingDir = workingDir;
        }

        protected override CreateProcessArguments GetCreateProcessArgumentsForExecuteAsUser(ExecuteShellParameters parameters)
        {
            // /c makes cmd run the line and then exit. The line is appended unquoted, so cmd
            // itself handles operators such as && (see the ExecuteShell test) and expands any
            // %VAR% in it.
            return new CreateProcessArguments
            {
                FileName = "cmd.exe",
                Arguments = "/c " + parameters.CommandLine,
                WorkingDirectory = _workingDir.GetAbsoluteOrWorkingAgentPath(parameters.WorkingDirectory.ExpandEnvironmentVariables())
            };
        }

        protected override void Log(string msg)
        {
            TraceLog.Trace(nameof(ExecuteShell), msg);
        }
    }
}
