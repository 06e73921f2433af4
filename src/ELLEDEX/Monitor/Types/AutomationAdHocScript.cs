namespace ELLEDEX.Monitor.Types
{
    // The ad hoc script types are only passed between the server and the user agent; this agent
    // reads none of their content.
    public class AutomationAdHocScriptData
    {
    }

    public class AutomationExecuteAdHocScriptParameters
    {
    }

    public class AutomationStopAdHocExecutionParameters
    {
    }

    public class AutomationAdHocExecutionResult
    {
    }
}
