/*
 * Reports, as a boolean workflow variable, whether any of the listed file names exists inside one
 * directory. The directory is resolved through the working-directory helper before each name is
 * joined to it.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELLEDEX.Monitor.CommandHandlers.Utils;
using ELLEDEX.Monitor.Types.Automation;
using ELLEDEX.Monitor.Types.Automation.GetVariableParameters;
using SystemInterface.IO;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.GetVariableHandlers
{
    /// <inheritdoc />
    public class FileExists : GetVariableHandlerBase<FileNamesParameters>
    {
        /// <summary>
        /// File and path access go through these interfaces rather than the static System.IO
        /// classes.
        /// </summary>
        private readonly IFile myFile;
        private readonly IPath myPath;
        private readonly IWorkingDir myWorkingDir;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileExists"/> class.
        /// </summary>
        public FileExists(IFile file, IPath path, IWorkingDir workingDir)
        {
            myFile = file;
            myPath = path;
            myWorkingDir = workingDir;
        }

        /// <inheritdoc />
        protected override Task<WorkflowVariable> HandleAsync(FileNamesParameters parameters,
            CancellationToken cancellationToken)
        {
            string directoryName = myWorkingDir.GetAbsoluteOrWorkingAgentPath(parameters.DirectoryName);

            // Any stops at the first hit: for names a.log and b.log where only a.log exists, b.log
            // is never checked; an empty name list yields false.
            bool exists = parameters.FileNames.Select(s => myPath.Combine(directoryName, s)).Any(myFile.Exists);

            return Task.FromResult(
                new WorkflowVariable
                {
                    Value = exists,
                    Type = WorkflowVariableType.Boolean
                });
        }
    }
}
