/*
 * Returns a file's length in bytes as an integer workflow variable, after expanding environment
 * variables in the path and asking the file-info helper for the file. A null answer from the
 * helper is only traced, and the value falls back to 0.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ELLEDEX.Monitor.CommandHandlers.Automation.Services;
using ELLEDEX.Monitor.CommandHandlers.Utils;
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.Types.Automation;
using ELLEDEX.Monitor.Types.Automation.GetVariableParameters;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.GetVariableHandlers
{
    /// <inheritdoc />
    public class FileSize : GetVariableHandlerBase<FilePathParameter>
    {
        private readonly IFileInfoHelper myFileInfoHelper;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileSize"/> class.
        /// </summary>
        public FileSize(IFileInfoHelper fileInfoHelper)
        {
            myFileInfoHelper = fileInfoHelper;
        }

        /// <inheritdoc />
        protected override Task<WorkflowVariable> HandleAsync(FilePathParameter parameters,
            CancellationToken cancellationToken)
        {
            // Null parameters skip expansion, and the null-conditional below then hands a null
            // path to the helper.
            if (parameters != null)
            {
                // The expanded path is written back into the parameters, so the trace message
                // below shows the path that was actually looked up.
                parameters.FilePath = parameters.FilePath.ExpandEnvironmentVariables();
            }

            SystemInterface.IO.IFileInfo fileInfo = myFileInfoHelper.GetFileInfoForPath(parameters?.FilePath);



            if (fileInfo == null)
            {
                TraceLog.Trace(
                    "ELLEDEX.Monitor.CommandHandlers.Automation",
                    "FileInfo| Recieved fileInfo = null for " + parameters?.FilePath);
            }

            // Because of the ?? 0 fallback, a file the helper returns no info for and an empty
            // file both produce 0.
            long? fileSize = fileInfo?.Length;
            return Task.FromResult(
                new WorkflowVariable
                {
                    Value = fileSize ?? 0,
                    Type = WorkflowVariableType.Integer
                });
        }
    }
}
