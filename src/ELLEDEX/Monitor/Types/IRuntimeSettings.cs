namespace ELLEDEX.Monitor.Types
{
    public interface IRuntimeSettings
    {
        /// <summary>
        /// True in the agent service, which may hand commands to the logged-on user's agent.
        /// </summary>
        bool IsAgentApp { get; }
    }
}
