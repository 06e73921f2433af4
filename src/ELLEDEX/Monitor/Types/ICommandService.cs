using System;
using ELLEDEX.Monitor.Types.Automation.AgentActionStatus;

namespace ELLEDEX.Monitor.Types
{
    /// <summary>
    /// What a handler may use of the agent: logging and the connection to the server.
    /// </summary>
    public interface ICommandService
    {
        void LogRequest(Request request, Guid? id);

        void Trace(string message);

        IServerCommunicationService GetServerCommunicationService();
    }

    /// <summary>
    /// One connection to the server, disposed after each call.
    /// </summary>
    public interface IServerCommunicationService : IDisposable
    {
        SetAgentActionStatusResponse SetAutomationWorkflowActionStatus(SetAgentActionStatusParameters parameters);
    }
}
