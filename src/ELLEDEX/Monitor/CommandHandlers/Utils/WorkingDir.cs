using System;
using System.IO;

namespace ELLEDEX.Monitor.CommandHandlers.Utils
{
    public interface IWorkingDir
    {
        string GetAbsoluteOrWorkingAgentPath(string path);
    }

    /// <summary>
    /// The agent's folder; relative paths are taken from there.
    /// </summary>
    public class WorkingDir : IWorkingDir
    {
        public static string FullPath => AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        /// <summary>
        /// A rooted path stays as it is; an empty one is the agent's folder itself.
        /// </summary>
        public string GetAbsoluteOrWorkingAgentPath(string path)
        {
            return Path.Combine(FullPath, path ?? string.Empty);
        }
    }
}
