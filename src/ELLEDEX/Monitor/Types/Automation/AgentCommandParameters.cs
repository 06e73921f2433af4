using ELLEDEX.Monitor.Types.Automation.Enums;

namespace ELLEDEX.Monitor.Types.Automation.AgentCommandParameters
{
    /// <summary>
    /// One GetVariable action of a workflow; Parameters is the action's own JSON text.
    /// </summary>
    public class GetVariable
    {
        public GetVariableActionType ActionType { get; set; }
        public string Identifier { get; set; }
        public string Parameters { get; set; }
    }
}
