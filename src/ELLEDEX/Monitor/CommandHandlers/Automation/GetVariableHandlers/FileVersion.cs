/*
 * Returns a file's version as a dotted string workflow variable. The path has environment
 * variables expanded and is resolved through the working-directory helper, then its version
 * resource is read with FileVersionInfo and the four numeric file-version parts are joined.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ELLEDEX.Monitor.CommandHandlers.Utils;
using ELLEDEX.Monitor.Types.Automation;
using ELLEDEX.Monitor.Types.Automation.GetVariableParameters;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.GetVariableHandlers
{
    /// <inheritdoc />
    public class FileVersion : GetVariableHandlerBase<FilePathParameter>
    {
        private readonly IWorkingDir myWorkingDir;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileVersion"/> class.
        /// </summary>
        public FileVersion(IWorkingDir workingDir)
        {
            myWorkingDir = workingDir;
        }

        /// <inheritdoc />
        protected override Task<WorkflowVariable> HandleAsync(FilePathParameter parameters,
            CancellationToken cancellationToken)
        {
            if (parameters != null)
            {
                parameters.FilePath = parameters.FilePath.ExpandEnvironmentVariables();
            }

            string filePath = myWorkingDir.GetAbsoluteOrWorkingAgentPath(parameters?.FilePath);
            // FileVersionInfo.GetVersionInfo throws FileNotFoundException when the file does not
            // exist, and that exception propagates out of the handler.
            FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(filePath);
            string versionString = ConvertFileVersionInfoToVersionString(fileInfo);

            return Task.FromResult(
                new WorkflowVariable
                {
                    Value = versionString,
                    Type = WorkflowVariableType.String
                });
        }

        /// <summary>
        /// The string is built from the numeric parts rather than the FileVersion text, so the
        /// result is always four numbers; for example, parts 10, 0, 19041 and 1 give
        /// "10.0.19041.1".
        /// </summary>
        private string ConvertFileVersionInfoToVersionString(FileVersionInfo v) =>
            $"{v.FileMajorPart}.{v.FileMinorPart}.{v.FileBuildPart}.{v.FilePrivatePart}";
    }
}
