namespace ELLEDEX.Monitor.Types.Automation.AgentActionStatus
{
    public enum SetAgentActionStatusType
    {
        Get = 1
    }

    /// <summary>
    /// A workflow action's status for the server; Outcome and Result stay null while it runs.
    /// </summary>
    public class SetAgentActionStatusParameters
    {
        public SetAgentActionStatusType ActionType { get; set; }
        public string Identifier { get; set; }
        public bool? Outcome { get; set; }
        public string Result { get; set; }
    }

    public class SetAgentActionStatusResponse
    {
        public bool AllowContinue { get; set; }
    }
}
