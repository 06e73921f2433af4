/*
 * Runs the agent as a whole. Each test builds an Agent on a free local port with its output going
 * to a StringWriter, feeds it request lines through Dispatch, waits with WaitForCommands, then
 * parses what was printed. User agents are simulated by TestUserAgent, which connects to the
 * agent's LocalUserServer over net.tcp and answers or records its callbacks. xUnit makes a new
 * instance for each test, so each test has its own Agent, port and output, and Dispose tears the
 * Agent down.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ELLEDEX.Monitor.CommandHandlers.Communication;
using ELLEDEX.Monitor.CommandHandlers.Management.OperatingSystem.Session;
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.Types.Automation.Enums;
using Autofac;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ELLEDEX.Monitor.Tests
{
    /// <summary>
    /// The start as Main runs it: its container, its dispatch of request lines, and LocalUserServer
    /// hosted on a free local port with user agents connected through WCF.
    /// </summary>
    public class StartTests : IDisposable
    {
        /// <summary>
        /// Picked when the instance is made, then handed to the Agent as its LocalUserServer port
        /// and to each TestUserAgent.
        /// </summary>
        private readonly int port = TestEnvironment.FreePort();
        private readonly StringWriter output = new StringWriter();
        private readonly Agent agent;

        public StartTests()
        {
            TestEnvironment.Init();
            // Init runs first so that PATH and the other environment variables are in place before
            // the Agent starts. The writer is synchronized because output may be written from more
            // than one thread.
            agent = new Agent(new RuntimeSettings { LocalUserServerPort = port }, TextWriter.Synchronized(output));
        }

        public void Dispose() => agent.Dispose();

        /// <summary>
        /// Each printed line is one JSON object; empty strings, including the one after the final
        /// newline, are skipped.
        /// </summary>
        private JObject[] Printed => output.ToString().Split('\n').Where(s => s.Length > 0).Select(JObject.Parse).ToArray();

        /// <summary>
        /// Resolved from the Agent's Autofac scope on each read.
        /// </summary>
        private LocalUserServer LocalUserServer => agent.Scope.Resolve<LocalUserServer>();

        private static string LoggedOnUser
        {
            get
            {
                // Domain and user name joined by a backslash, the form the agents in these tests
                // register under.
                var details = UserSessionManager.GetLoggedOnUserSessionDetails();
                return details.Domain + "\\" + details.UserName;
            }
        }

        /// <summary>
        /// The arguments are serialized on their own and stored as a JSON string inside the
        /// request, so a request line is JSON holding JSON.
        /// </summary>
        private static string RequestLine(Command command, object arguments) =>
            JsonConvert.SerializeObject(new Request { Command = command, Arguments = JsonConvert.SerializeObject(arguments) });

        /// <summary>
        /// Parameters add a third level: a JSON string inside the Arguments string.
        /// </summary>
        private static string GetVariableLine(GetVariableActionType actionType, object parameters) =>
            RequestLine(Command.GetVariable, new { ActionType = actionType, Identifier = "action1", Parameters = JsonConvert.SerializeObject(parameters) });

        /// <summary>
        /// The one printed object that has a status key; Single throws if there is none or more
        /// than one.
        /// </summary>
        private JToken Status => Printed.Select(s => s["status"]).Single(s => s != null);

        /// <summary>
        /// Result is itself a JSON string, and its Value holds the variable's answer.
        /// </summary>
        private JToken StatusValue => JObject.Parse((string)Status["Result"])["Value"];

        [Fact]
        public void Start_DispatchesARequestLineToItsHandlerAndPrintsTheServerStatus()
        {
            // Is64BitOs needs no parameters, so an empty object is sent.
            agent.Dispatch(GetVariableLine(GetVariableActionType.Is64BitOs, new { }));
            // WaitForCommands blocks until the dispatched command is done, so the output is
            // complete when it is read.
            agent.WaitForCommands();

            Assert.True((bool)Status["Outcome"]);
            Assert.Equal(Environment.Is64BitOperatingSystem, (bool)StatusValue);
            Assert.Contains(Printed, s => (string)s["command"] == "GetVariable" && (bool)s["handled"]);
        }

        [Fact]
        public void Start_PrintsAnErrorForALineThatIsNoRequest()
        {
            // Malformed JSON prints one error line and the empty line prints nothing, so exactly
            // one line is expected.
            agent.Dispatch("{not json");
            agent.Dispatch("");
            agent.WaitForCommands();

            Assert.NotNull(Assert.Single(Printed)["error"]);
        }

        [Fact]
        public void IsUserConfirmed_IsAnsweredByTheLoggedOnUsersAgent()
        {
            // The user agent registers as the logged-on user and answers true; it stays connected
            // until the command has finished.
            using (new TestUserAgent(port, LoggedOnUser, true))
            {
                agent.Dispatch(GetVariableLine(GetVariableActionType.IsUserConfirmed, new { Question = "Restart?", TimeoutSeconds = 30 }));
                agent.WaitForCommands();
            }

            Assert.True((bool)Status["Outcome"]);
            Assert.True((bool)StatusValue);
        }

        [Fact]
        public void IsUserConfirmed_FailsWhenNoAgentAnswersBeforeTheTimeout()
        {
            // A null answer means the agent never replies, so the one-second timeout ends the
            // command with a failed outcome.
            using (new TestUserAgent(port, LoggedOnUser, null))
            {
                agent.Dispatch(GetVariableLine(GetVariableActionType.IsUserConfirmed, new { Question = "Restart?", TimeoutSeconds = 1 }));
                agent.WaitForCommands();
            }

            Assert.False((bool)Status["Outcome"]);
        }

        [Fact]
        public void ExecuteShell_AsUserIsHandedToTheAgentAndFinishedByItsReport()
        {
            using (var userAgent = new TestUserAgent(port, LoggedOnUser, null))
            {
                // ExecuteAsSystem false hands the command to the user agent instead of running it
                // here.
                agent.Dispatch(RequestLine(Command.ExecuteShell, new { CommandLine = "echo hi", ExecuteAsSystem = false }));
                agent.WaitForCommands();

                Assert.Equal(Command.ExecuteShell, Assert.Single(userAgent.Forwarded).Command);
            }

            // The single printed line comes from the user agent's status report and carries its
            // output.
            var printed = Assert.Single(Printed);
            Assert.Equal("ExecuteShell", (string)printed["command"]);
            Assert.True((bool)printed["outcome"]);
            Assert.Equal(TestUserAgent.ReportedOutput, (string)printed["output"]);
        }

        [Fact]
        public void LocalUserServer_KeepsOneEntryPerAgentAndDropsASilentOne()
        {
            using (var userAgent = new TestUserAgent(port, "DOMAIN\\bob", null))
            {
                // Registering the same name again, after the constructor already did, still leaves
                // one entry.
                userAgent.Register("DOMAIN\\bob");
                Assert.Equal(1, LocalUserServer.UserAgentsCount);

                // Backdating the last reply by 15 seconds makes the lookup treat the agent as
                // silent: it returns null and the entry is removed.
                LocalUserServer.GetRegisteredUserAgent("DOMAIN\\bob").LastReplyDateTime = DateTime.UtcNow.AddSeconds(-15);
                Assert.Null(LocalUserServer.GetRegisteredUserAgent("DOMAIN\\bob"));
                Assert.Equal(0, LocalUserServer.UserAgentsCount);
            }
        }

        [Fact]
        public void LocalUserServer_CallsTheLoggedOnUsersAgentAndRaisesItsScriptResult()
        {
            ILocalUserServerInternal server = LocalUserServer;
            var results = 0;
            // Interlocked because the event may be raised on a WCF thread rather than the test's.
            server.OnSetRunScriptResultEvent += result => Interlocked.Increment(ref results);

            using (var userAgent = new TestUserAgent(port, LoggedOnUser, null))
            {
                server.SendMessageToAllLoggedInUsers("Update", "Restarting soon");
                // RunScript picks the logged-on user's agent and hands back its identifier, which
                // StopScript then uses.
                Assert.True(server.RunScript(new AutomationAdHocScriptData(), new AutomationExecuteAdHocScriptParameters(), out string userAgentIdentifier));
                Assert.Equal(LoggedOnUser, userAgentIdentifier);
                server.StopScript(userAgentIdentifier, new AutomationStopAdHocExecutionParameters());
                // The result comes back through the user agent's own channel and raises
                // OnSetRunScriptResultEvent once.
                userAgent.Server.SetRunScriptResult(new AutomationAdHocExecutionResult());

                // The callbacks are one-way, so they may arrive after the calls return and in any order.
                Assert.True(SpinWait.SpinUntil(() => { lock (userAgent.Callbacks) return userAgent.Callbacks.Count == 3; }, TimeSpan.FromSeconds(10)));
                Assert.Equal(new[] { "RunScript", "SendMessage Update: Restarting soon", "StopScript" }, userAgent.Callbacks.OrderBy(s => s, StringComparer.Ordinal));
            }

            Assert.Equal(1, results);
        }

        [Fact]
        public void LocalUserServer_ForwardCommandWithNoAgentReturnsFalse()
        {
            string userAgentIdentifier = "DOMAIN\\nobody";
            // No agent is registered under this name, so nothing is forwarded and the call returns
            // false.
            Assert.False(LocalUserServer.ForwardCommand(Guid.NewGuid(), new Request { Command = Command.ExecuteShell }, ref userAgentIdentifier));
        }
    }
}
