namespace ELLEDEX.Monitor.Types.Automation
{
    public enum WorkflowVariableType
    {
        String,
        Integer,
        Boolean,
        Date
    }

    /// <summary>
    /// The value a GetVariable action hands back to the workflow.
    /// </summary>
    public class WorkflowVariable
    {
        public object Value { get; set; }
        public WorkflowVariableType Type { get; set; }
    }
}
