using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;
using ELLEDEX.Monitor.CommandHandlers.Communication;
using ELLEDEX.Monitor.Types;

namespace ELLEDEX.Monitor.Tests
{
    /// <summary>
    /// A user agent connected to the start's LocalUserServer through WCF: it answers confirmations
    /// with the answer it is given (not at all when null), reports each command handed to it as
    /// done, and records the other callbacks it gets.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    internal sealed class TestUserAgent : ILocalUserServerCallback, IDisposable
    {
        public const string ReportedOutput = "done by the test agent";
        public readonly List<Request> Forwarded = new List<Request>();
        public readonly List<string> Callbacks = new List<string>();
        private readonly DuplexChannelFactory<ILocalUserServer> factory;
        private readonly bool? answer;
        private readonly string name;

        public TestUserAgent(int port, string name, bool? answer)
        {
            this.answer = answer;
            this.name = name;
            factory = new DuplexChannelFactory<ILocalUserServer>(new InstanceContext(this), new NetTcpBinding(SecurityMode.None),
                $"net.tcp://localhost:{port}/LocalUserServer");
            Server = factory.CreateChannel();
            Register(name);
        }

        public ILocalUserServer Server { get; }

        public void Register(string name) => Server.RegisterUserAgent(new LocalUserAgent { Name = name });

        public void ForwardCommand(Guid id, Request request)
        {
            lock (Forwarded)
                Forwarded.Add(request);
            Task.Run(() => Server.ReportStatus(new TrackableCommandOutcome { Id = id, Outcome = true, Output = ReportedOutput }));
        }

        public void SetUserConfirmationEvent(AsyncOperation<UserConfirmDialogSettings> operation)
        {
            if (answer.HasValue)
                Task.Run(() => Server.SetUserConfirmation(new AsyncOperation<bool> { Id = operation.Id, Payload = answer.Value }));
        }

        public void Stop()
        {
        }

        public void SendMessage(string title, string message) => Record($"{nameof(SendMessage)} {title}: {message}");

        public void RunScript(AutomationAdHocScriptData scriptData, AutomationExecuteAdHocScriptParameters parameters) => Record(nameof(RunScript));

        public void StopScript(AutomationStopAdHocExecutionParameters parameters) => Record(nameof(StopScript));

        private void Record(string callback)
        {
            lock (Callbacks)
                Callbacks.Add(callback);
        }

        /// <summary>
        /// Unregisters first, as a user agent does before it exits, so the server never calls a
        /// closed channel.
        /// </summary>
        public void Dispose()
        {
            Server.UnregisterUserAgent(name);
            factory.Abort();
        }
    }
}
