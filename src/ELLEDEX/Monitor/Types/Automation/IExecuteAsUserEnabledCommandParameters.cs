namespace ELLEDEX.Monitor.Types.Automation
{
    /// <summary>
    /// Parameters of a command that may run in the logged-on user's session instead of the service's.
    /// </summary>
    public interface IExecuteAsUserEnabledCommandParameters
    {
        bool? ExecuteAsSystem { get; }
        bool CaptureOutput { get; }
    }
}
