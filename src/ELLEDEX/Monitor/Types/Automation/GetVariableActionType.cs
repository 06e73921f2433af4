namespace ELLEDEX.Monitor.Types.Automation.Enums
{
    /// <summary>
    /// Numbering starts at 1, so zero names no action. Keep these numbers fixed, because requests
    /// carry them.
    /// </summary>
    public enum GetVariableActionType
    {
        CheckProcessRunning = 1,
        CheckRegistryKeys = 2,
        CheckServiceRunning = 3,
        FileContains = 4,
        FileExists = 5,
        FileSize = 6,
        FileTimestamp = 7,
        FileVersion = 8,
        GetCpuArchitecture = 9,
        IsUserActive = 10,
        IsUserConfirmed = 11,
        IsUserLoggedIn = 12,
        GetRegistryValue = 13,
        Is64BitOs = 14,
        FileContents = 15,
        AgentWorkingDir = 16
    }
}
