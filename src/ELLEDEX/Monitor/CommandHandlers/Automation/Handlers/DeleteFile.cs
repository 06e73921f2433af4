using ELLEDEX.Monitor.CommandHandlers.Automation.Services;
using ELLEDEX.Monitor.CommandHandlers.Utils;
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.Types.Automation;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.Handlers
{
    [CommandHandler(Command.DeleteFile)]
    public class DeleteFile : CommandHandlerBase<DeleteFileParameters>
    {
        private readonly IFileService _fileService;
        private readonly IWorkingDir _workingDir;

        public DeleteFile(IFileService fileService, IWorkingDir workingDir)
        {
            _fileService = fileService;
            _workingDir = workingDir;
        }

        protected override void Handle(DeleteFileParameters parameters, ICommandService commandService)
        {
            // Environment variables are expanded first, and a bare name is then taken against the
            // agent's working folder (see the DeleteFile test). With FileService, a missing file
            // is not an error.
            _fileService.Delete(_workingDir.GetAbsoluteOrWorkingAgentPath(parameters.FilePath.ExpandEnvironmentVariables()));
        }
    }
}
