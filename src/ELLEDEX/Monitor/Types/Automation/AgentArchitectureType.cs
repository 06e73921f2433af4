namespace ELLEDEX.Monitor.Types.Automation
{
    public enum AgentArchitectureType
    {
        /// <summary>
        /// Unknown comes first, so a default value is Unknown.
        /// </summary>
        Unknown,
        Intel32,
        X64,
        Arm64
    }
}
