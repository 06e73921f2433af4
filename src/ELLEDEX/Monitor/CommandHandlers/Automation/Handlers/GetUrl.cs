using System;
using System.IO;
using System.Net;
using ELLEDEX.Monitor.CommandHandlers.Utils;
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.Types.Automation;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.Handlers
{
    /// <summary>
    /// Downloads a URL to a file; the file's path is the output.
    /// </summary>
    [CommandHandler(Command.GetUrl)]
    public class GetUrl : TrackableCommandHandlerBase<GetUrlParameters>
    {
        private readonly IWorkingDir _workingDir;

        public GetUrl(Request request, Guid id, IWorkingDir workingDir) : base(request, id)
        {
            _workingDir = workingDir;
        }

        protected override bool? Handle(GetUrlParameters parameters, out string output)
        {
            // With no FilePath, GetTempFileName creates a new empty file and returns its path. The
            // download then overwrites that file.
            var filePath = string.IsNullOrEmpty(parameters.FilePath)
                ? Path.GetTempFileName()
                : _workingDir.GetAbsoluteOrWorkingAgentPath(parameters.FilePath.ExpandEnvironmentVariables());

            // A failed download throws out of Handle, so true is returned only once the file has
            // been written.
            using (var client = new WebClient())
                client.DownloadFile(parameters.Url, filePath);

            output = filePath;
            return true;
        }
    }
}
