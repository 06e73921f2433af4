using System;
using System.Text;
using ELLEDEX.Monitor.CommandHandlers.Automation.DataObjects;
using ELLEDEX.Monitor.CommandHandlers.Automation.Services;
using ELLEDEX.Monitor.CommandHandlers.Communication;
using ELLEDEX.Monitor.CommandHandlers.Utils;
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.Types.Automation;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.Handlers
{
    /// <summary>
    /// Runs a script through powershell.exe, handed over as an encoded command so that no quoting
    /// of the script is needed.
    /// </summary>
    [CommandHandler(Command.ExecutePowershell)]
    public class ExecutePowershell : ExecuteProcessCommandHandlerBase<ExecutePowershellParameters>
    {
        private readonly IWorkingDir _workingDir;

        public ExecutePowershell(Request request, Guid id, IUserServer userServer, IRuntimeSettings runtimeSettings, IProcessService processService, IWorkingDir workingDir)
            : base(request, id, userServer, runtimeSettings, processService)
        {
            _workingDir = workingDir;
        }

        protected override CreateProcessArguments GetCreateProcessArgumentsForExecuteAsUser(ExecutePowershellParameters parameters)
        {
            // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode gives:
            // "ls" becomes bytes 6C 00 73 00, then "bABzAA==". -NoProfile skips profile scripts,
            // and -NonInteractive makes a prompt fail rather than wait. A null Script throws.
            return new CreateProcessArguments
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(parameters.Script)),
                WorkingDirectory = _workingDir.GetAbsoluteOrWorkingAgentPath(parameters.WorkingDirectory.ExpandEnvironmentVariables())
            };
        }

        protected override void Log(string msg)
        {
            TraceLog.Trace(nameof(ExecutePowershell), msg);
        }
    }
}
