/*
 * Reads PROCESSOR_ARCHITECTURE from the environment; when it is unset, the unexpanded placeholder
 * text is returned.
 */
using ELLEDEX.Monitor.CommandHandlers.Automation.Services;
using System;

internal sealed class CpuArchitectureProvider : ICpuArchitectureProvider
{
    public string GetArchString()
    {
        return Environment.ExpandEnvironmentVariables("%PROCESSOR_ARCHITECTURE%");
    }
}
