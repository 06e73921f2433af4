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
    /// <summary>
    /// Returns last write time stamp of a file in UTC and format "yyyy-MM-dd HH:mm:ss"
    /// </summary>
    public class FileTimeStamp : GetVariableHandlerBase<FilePathParameter>
    {
        private readonly IFileInfoHelper myFileInfoHelper;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileTimeStamp"/> class.
        /// </summary>
        public FileTimeStamp(IFileInfoHelper fileInfoHelper)
        {
            myFileInfoHelper = fileInfoHelper;
        }

        /// <inheritdoc />
        protected override Task<WorkflowVariable> HandleAsync(FilePathParameter parameters,
            CancellationToken cancellationToken)
        {
            // Expansion is written back onto the parameters object.
            if (parameters != null)
            {
                parameters.FilePath = parameters.FilePath.ExpandEnvironmentVariables();
            }

            SystemInterface.IO.IFileInfo fileInfo = myFileInfoHelper.GetFileInfoForPath(parameters?.FilePath);



            // Tracing happens before the throw below, so the path is still logged when the command
            // fails.
            if (fileInfo == null)
            {
                TraceLog.Trace(
                    "ELLEDEX.Monitor.CommandHandlers.Automation",
                    "FileInfo| Recieved fileInfo = null for " + parameters?.FilePath);
            }

            // Throwing an exception in this switch will cause the agent to return a failure response and this is by design
            // The exception must keep its meaningful message, it helps identifying the issues in workflows
            string timeStamp =
                (fileInfo?.LastWriteTimeUtc
                 ?? throw new Exception("File has been deleted or agent does not have permission to access the file")).ToString(
                     "yyyy-MM-dd HH:mm:ss");


            return Task.FromResult(
                new WorkflowVariable
                {
                    Value = timeStamp,
                    Type = WorkflowVariableType.Date
                });
        }
    }
}
