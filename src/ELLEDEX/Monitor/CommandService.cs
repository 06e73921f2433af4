using System;
using System.IO;
using ELLEDEX.Monitor.Types;

namespace ELLEDEX.Monitor
{
    /// <summary>
    /// What the handlers use of the agent: its trace and the connection to the server.
    /// </summary>
    public class CommandService : ICommandService
    {
        private const string TraceSource = "CommandService";
        private readonly TextWriter _output;

        public CommandService(TextWriter output)
        {
            _output = output;
        }

        public void LogRequest(Request request, Guid? id)
        {
            TraceLog.Trace(TraceSource, $"Request {request.Command} {id} {request.Arguments}", false);
        }

        public void Trace(string message)
        {
            TraceLog.Trace(TraceSource, message, false);
        }

        public IServerCommunicationService GetServerCommunicationService()
        {
            return new ServerCommunicationService(_output);
        }
    }
}
