using System.Configuration;
using ELLEDEX.Monitor.Types;

namespace ELLEDEX.Monitor
{
    /// <summary>
    /// The agent's settings, read from the program's config file.
    /// </summary>
    public class RuntimeSettings : IRuntimeSettings
    {
        public bool IsAgentApp => true;

        /// <summary>
        /// The local port the user agents connect to.
        /// </summary>
        public int LocalUserServerPort { get; set; } = int.Parse(ConfigurationManager.AppSettings["LocalUserServerPort"] ?? "8790");
    }
}
