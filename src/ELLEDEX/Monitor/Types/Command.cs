namespace ELLEDEX.Monitor.Types
{
    /// <summary>
    /// The commands the server sends; a number above the largest is a command newer than this agent.
    /// </summary>
    public enum Command
    {
        GetVariable = 1,
        DeleteFile = 2,
        DeleteRegistry = 3,
        SetRegistry = 4,
        ExecuteFile = 5,
        ExecuteShell = 6,
        ExecutePowershell = 7,
        GetUrl = 8,
        UnzipFile = 9
    }
}
