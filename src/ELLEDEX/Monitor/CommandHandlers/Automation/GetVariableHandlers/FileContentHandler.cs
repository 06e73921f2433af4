/*
 * Returns the start of a text file as a string workflow variable: the path from the deserialized
 * parameters is resolved through the working-directory helper, the file is opened as text, and one
 * read of up to 2048 characters fills a buffer whose filled part becomes the value.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ELLEDEX.Monitor.CommandHandlers.Utils;
using ELLEDEX.Monitor.Types.Automation;
using ELLEDEX.Monitor.Types.Automation.GetVariableParameters;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.GetVariableHandlers
{
    /// <inheritdoc />
    public class FileContentHandler : GetVariableHandlerBase<FilePathParameter>
    {
        private readonly IWorkingDir myWorkingDir;
        /// <summary>
        /// Initializes a new instance of the <see cref="FileContentHandler"/> class.
        /// </summary>
        public FileContentHandler(IWorkingDir workingDir)
        {
            myWorkingDir = workingDir;
        }

        /// <inheritdoc />
        protected override Task<WorkflowVariable> HandleAsync(FilePathParameter parameters,
            CancellationToken cancellationToken)
        {
            // Caps the value's length, so a 5000-character file yields only its first 2048
            // characters.
            const int FileReadBuffer = 2048;

            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            string filePath = myWorkingDir.GetAbsoluteOrWorkingAgentPath(parameters.FilePath);

            char[] buffer = new char[FileReadBuffer];
            int charsRead;
            using (StreamReader reader = File.OpenText(filePath))
            {
                charsRead = reader.Read(buffer, 0, FileReadBuffer);
            }

            // Only the charsRead characters are copied, so an empty file gives an empty string
            // rather than 2048 null characters.
            return Task.FromResult(
                new WorkflowVariable
                {
                    Value = new string(buffer, 0, charsRead),
                    Type = WorkflowVariableType.String
                });
        }
    }
}
