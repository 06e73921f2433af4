// Stand-in for the agent that runs in the logged-on user's session: it registers with the agent's
// LocalUserServer as the DOMAIN\user it is given, registers again every 5 seconds, prints each
// callback, answers a confirmation with the yes/no it was started with, and runs a command handed
// to it with the agent's own handlers (not as the agent app, so it is not handed on again), then
// reports that command's outcome and output.
// Usage: UserAgent.exe DOMAIN\user yes|no [port]
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ELLEDEX.Monitor.CommandHandlers.Automation;
using ELLEDEX.Monitor.CommandHandlers.Commands;
using ELLEDEX.Monitor.CommandHandlers.Communication;
using ELLEDEX.Monitor.Types;
using Newtonsoft.Json;

namespace ELLEDEX.Monitor.UserAgent
{
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class Program : ILocalUserServerCallback
    {
        private static readonly ManualResetEvent Stopped = new ManualResetEvent(false);
        private static readonly IContainer Container =
            Agent.BuildContainer(new UserSessionSettings(), new CommandService(TextWriter.Synchronized(Console.Out)));
        private readonly string name;
        private readonly bool answer;
        private ILocalUserServer server;

        private Program(string name, bool answer)
        {
            this.name = name;
            this.answer = answer;
        }

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine(@"Usage: UserAgent.exe DOMAIN\user yes|no [port]");
                return 2;
            }

            var agent = new Program(args[0], args[1].Equals("yes", StringComparison.OrdinalIgnoreCase));
            var port = args.Length > 2 ? args[2] : "8790";
            var factory = new DuplexChannelFactory<ILocalUserServer>(new InstanceContext(agent), new NetTcpBinding(SecurityMode.None),
                $"net.tcp://localhost:{port}/LocalUserServer");
            agent.server = factory.CreateChannel();

            do
            {
                agent.server.RegisterUserAgent(new LocalUserAgent { Name = agent.name });
            }
            while (!Stopped.WaitOne(TimeSpan.FromSeconds(5)));

            return 0;
        }

        public void Stop()
        {
            Print(nameof(Stop), null);
            Stopped.Set();
        }

        public void ForwardCommand(Guid id, Request request)
        {
            Print(nameof(ForwardCommand), new { id, request });
            Task.Run(() =>
            {
                var outcome = new TrackableCommandOutcome { Id = id, Outcome = false, Output = "No command for this request" };
                if (Container.TryGetTrackableCommand(request, id, out TrackableCommand command))
                {
                    command.Run();
                    outcome.Outcome = command.Outcome;
                    outcome.Output = command.Output;
                }
                server.ReportStatus(outcome);
            });
        }

        public void SendMessage(string title, string message)
        {
            Print(nameof(SendMessage), new { title, message });
        }

        public void RunScript(AutomationAdHocScriptData scriptData, AutomationExecuteAdHocScriptParameters parameters)
        {
            Print(nameof(RunScript), parameters);
        }

        public void StopScript(AutomationStopAdHocExecutionParameters parameters)
        {
            Print(nameof(StopScript), parameters);
        }

        public void SetUserConfirmationEvent(AsyncOperation<UserConfirmDialogSettings> operation)
        {
            Print(nameof(SetUserConfirmationEvent), operation);
            Task.Run(() => server.SetUserConfirmation(new AsyncOperation<bool> { Id = operation.Id, Payload = answer }));
        }

        private static void Print(string callback, object value)
        {
            Console.WriteLine(JsonConvert.SerializeObject(new { callback, value }));
        }

        /// <summary>
        /// The user's session is not the agent app.
        /// </summary>
        private class UserSessionSettings : IRuntimeSettings
        {
            public bool IsAgentApp => false;
        }
    }
}
