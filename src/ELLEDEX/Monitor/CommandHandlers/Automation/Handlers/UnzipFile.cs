using System;
using System.IO.Compression;
using ELLEDEX.Monitor.CommandHandlers.Utils;
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.Types.Automation;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.Handlers
{
    /// <summary>
    /// Extracts a zip file into a folder; the folder's path is the output.
    /// </summary>
    [CommandHandler(Command.UnzipFile)]
    public class UnzipFile : TrackableCommandHandlerBase<UnzipFileParameters>
    {
        private readonly IWorkingDir _workingDir;

        public UnzipFile(Request request, Guid id, IWorkingDir workingDir) : base(request, id)
        {
            _workingDir = workingDir;
        }

        protected override bool? Handle(UnzipFileParameters parameters, out string output)
        {
            var zipFilePath = _workingDir.GetAbsoluteOrWorkingAgentPath(parameters.ZipFilePath.ExpandEnvironmentVariables());
            var destinationFolder = _workingDir.GetAbsoluteOrWorkingAgentPath(parameters.DestinationFolder.ExpandEnvironmentVariables());

            // The destination folder is created if it is missing. An entry whose file already
            // exists throws IOException, so extracting twice into one folder fails.
            ZipFile.ExtractToDirectory(zipFilePath, destinationFolder);

            output = destinationFolder;
            return true;
        }
    }
}
