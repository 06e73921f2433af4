using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELLEDEX.Monitor.CommandHandlers.Utils;
using ELLEDEX.Monitor.Types.Automation;
using ELLEDEX.Monitor.Types.Automation.GetVariableParameters;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.GetVariableHandlers
{
    /// <inheritdoc />
    public class FileContains : GetVariableHandlerBase<FileContainsParameters>
    {
        private readonly IWorkingDir myWorkingDir;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileContains"/> class.
        /// </summary>
        public FileContains(IWorkingDir workingDir)
        {
            myWorkingDir = workingDir;
        }

        /// <inheritdoc />
        protected override Task<WorkflowVariable> HandleAsync(
            FileContainsParameters parameters,
            CancellationToken cancellationToken)
        {
            // A null object fails here because the body dereferences parameters.Substrings and
            // parameters.FilePath.
            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            if (parameters.Substrings == null)
            {
                throw new ArgumentException("Parameter cannot be null", nameof(parameters));
            }

            // The expanded path is written back onto the parameters object, so the caller sees the
            // expanded value afterwards.
            parameters.FilePath = parameters.FilePath.ExpandEnvironmentVariables();

            string filePath = myWorkingDir.GetAbsoluteOrWorkingAgentPath(parameters.FilePath);

            // In order to search the file using a search string which contains new lines, something like
            // File.ReadAllText(filePath).Contains(searchString) should be used since it reads the whole file
            // and preserves any new lines.
            // When the output variables are extracted from the XML data the new lines might be lost.
            // Should reading each line lead to performance issue the above solution has to be considered.
            bool containsExpectedString = File.ReadLines(filePath).Any(
                s => parameters.Substrings.Any(s.Contains));

            return Task.FromResult(
                new WorkflowVariable
                {
                    Value = containsExpectedString,
                    Type = WorkflowVariableType.Boolean
                });
        }
    }
}
