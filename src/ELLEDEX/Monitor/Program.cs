using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ELLEDEX.Monitor.CommandHandlers;
using ELLEDEX.Monitor.CommandHandlers.Automation;
using ELLEDEX.Monitor.CommandHandlers.Commands;
using ELLEDEX.Monitor.CommandHandlers.Communication;
using ELLEDEX.Monitor.Types;
using Newtonsoft.Json;

namespace ELLEDEX.Monitor
{
    /// <summary>
    /// The agent in console mode: the server's requests come one JSON line each on standard input,
    /// the results go to standard output.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            using (var agent = new Agent(new RuntimeSettings(), TextWriter.Synchronized(Console.Out)))
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    agent.Dispatch(line);

                agent.WaitForCommands();
            }
        }
    }

    /// <summary>
    /// The running agent: its container, the user agents' service on net.tcp, and the dispatch of
    /// the server's requests to their handlers.
    /// </summary>
    public class Agent : IDisposable
    {
        private readonly IContainer _container;
        private readonly ServiceHost _host;
        private readonly TextWriter _output;
        private readonly CommandTracker _tracker;
        private readonly LocalUserServer _localUserServer;
        private readonly List<Task> _running = new List<Task>();

        public Agent(RuntimeSettings settings, TextWriter output)
        {
            _output = output;
            _container = BuildContainer(settings, new CommandService(output));
            _tracker = _container.Resolve<CommandTracker>();
            _tracker.CommandReported += Print;
            _localUserServer = _container.Resolve<LocalUserServer>();

            // One LocalUserServer serves every user agent, and calls may overlap.
            _host = new ServiceHost(_localUserServer);
            var behavior = _host.Description.Behaviors.Find<ServiceBehaviorAttribute>();
            behavior.InstanceContextMode = InstanceContextMode.Single;
            behavior.ConcurrencyMode = ConcurrencyMode.Multiple;
            _host.AddServiceEndpoint(typeof(ILocalUserServer), new NetTcpBinding(SecurityMode.None),
                $"net.tcp://localhost:{settings.LocalUserServerPort}/LocalUserServer");
            _host.Open();
        }

        /// <summary>
        /// The command handlers as DependencyInjection registers them, with the agent's runtime pieces.
        /// </summary>
        public static IContainer BuildContainer(IRuntimeSettings settings, ICommandService commandService)
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new DependencyInjection());
            builder.RegisterInstance(settings).As<IRuntimeSettings>();
            builder.RegisterType<CommandTracker>().AsSelf().As<ITrackableCommandHandler>().SingleInstance();
            builder.RegisterType<LocalUserServer>().AsSelf().As<IUserServer>().As<ILocalUserServerInternal>().SingleInstance();
            builder.RegisterInstance(commandService).As<ICommandService>();
            return builder.Build();
        }

        internal ILifetimeScope Scope => _container;

        /// <summary>
        /// Starts the request on its own task: a trackable command first, else a standard handler.
        /// </summary>
        public void Dispatch(string line)
        {
            Request request;
            try
            {
                request = JsonConvert.DeserializeObject<Request>(line);
            }
            catch (JsonException ex)
            {
                Write(new { error = ex.Message });
                return;
            }

            if (request == null)
                return;

            if (_container.TryGetTrackableCommand(request, Guid.NewGuid(), out TrackableCommand command))
            {
                _tracker.Add(command);
                Start(() =>
                {
                    command.Run();
                    // A command handed to a user agent is printed when the agent reports it.
                    if (command.Outcome != null || command.UserAgentIdentifier == null)
                        Print(command);
                });
            }
            else if (_container.TryGetHandler(request, out ICommandHandler handler))
            {
                var commandService = _container.Resolve<ICommandService>();
                Start(() =>
                {
                    try
                    {
                        handler.Handle(request, commandService);
                        Write(new { command = request.Command.ToString(), handled = true });
                    }
                    catch (Exception ex)
                    {
                        Write(new { command = request.Command.ToString(), handled = false, error = ex.Message });
                    }
                });
            }
            else
            {
                Write(new { command = request.Command.ToString(), handled = false, error = "No handler for this command" });
            }
        }

        /// <summary>
        /// Waits for the commands started here, then for those handed to a user agent while that
        /// agent stays registered.
        /// </summary>
        public void WaitForCommands()
        {
            Task.WaitAll(_running.ToArray());
            while (_tracker.Forwarded.Any(s => _localUserServer.GetRegisteredUserAgent(s.UserAgentIdentifier) != null))
                Thread.Sleep(200);
        }

        public void Dispose()
        {
            _localUserServer.StopAllUserAgents();
            // The user agents have been told to stop and no command is left, so the host is shut
            // at once rather than waiting out its close timeout for a connection that lingers.
            _host.Abort();
            _container.Dispose();
        }

        private void Start(Action action)
        {
            lock (_running)
                _running.Add(Task.Run(action));
        }

        private void Print(TrackableCommand command)
        {
            Write(new { id = command.Id, command = command.Request.Command.ToString(), outcome = command.Outcome, output = command.Output });
        }

        private void Write(object value)
        {
            _output.WriteLine(JsonConvert.SerializeObject(value));
        }
    }
}
