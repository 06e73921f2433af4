// Stand-in for the agent's server: each workflow action status the agent sends is printed as one
// JSON line on the agent's output, and the server always lets the command continue.
using System.IO;
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.Types.Automation.AgentActionStatus;
using Newtonsoft.Json;

namespace ELLEDEX.Monitor
{
    public class ServerCommunicationService : IServerCommunicationService
    {
        private readonly TextWriter _output;

        public ServerCommunicationService(TextWriter output)
        {
            _output = output;
        }

        public SetAgentActionStatusResponse SetAutomationWorkflowActionStatus(SetAgentActionStatusParameters parameters)
        {
            _output.WriteLine(JsonConvert.SerializeObject(new { status = parameters }));
            return new SetAgentActionStatusResponse { AllowContinue = true };
        }

        public void Dispose()
        {
        }
    }
}
