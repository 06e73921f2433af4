/*
 * Sets up the process environment the Agent reads, once per process, through a static constructor.
 * It puts a stubs/bin directory first on PATH, sets PROCESSOR_ARCHITECTURE to AMD64, writes a utmp
 * file with one session for alice, and creates a service script directory holding testsvc. Init
 * only triggers that constructor. BuildContainer and FreePort serve the tests, and
 * RecordingCommandService captures the status reports that handlers send.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Autofac;
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.Types.Automation.AgentActionStatus;

namespace ELLEDEX.Monitor.Tests
{
    /// <summary>
    /// What the tests share with the start's machine: the stand-ins on PATH, one logged-on user
    /// (alice) in a utmp file of their own, and one running service (testsvc). Set once per process.
    /// </summary>
    internal static class TestEnvironment
    {
        public const string SessionUser = "alice";
        public const string RunningService = "testsvc";

        static TestEnvironment()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the output directory until a stubs/bin folder appears; without one the
            // walk reaches the root, where GetDirectoryName returns null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(root, "stubs", "bin")))
                root = Path.GetDirectoryName(root);
            // Joined with a colon, the Unix PATH separator, and placed first so programs found
            // here take precedence over any with the same name.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "AMD64");

            // Named after the process id so that concurrent test runs do not share files.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "elledex-tests-" + Process.GetCurrentProcess().Id)).FullName;
            var utmp = Path.Combine(folder, "utmp");
            // utmpdump -r turns the text record into a binary utmp entry for SessionUser;
            // WTSAPI32_UTMP below points at the result.
            Run("/bin/sh", $"-c \"echo '[7] [12345] [ts/0] [{SessionUser}] [pts/0] [] [0.0.0.0] [2026-12-14T10:00:00,000000+00:00]' | utmpdump -r > {utmp}\"");
            Environment.SetEnvironmentVariable("WTSAPI32_UTMP", utmp);

            var services = Directory.CreateDirectory(Path.Combine(folder, "init.d")).FullName;
            // The script only exits 0; it is made executable and its folder is published as
            // SERVICE_SCRIPTS_DIR.
            File.WriteAllText(Path.Combine(services, RunningService), "#!/bin/sh\nexit 0\n");
            Run("chmod", "+x " + Path.Combine(services, RunningService));
            Environment.SetEnvironmentVariable("SERVICE_SCRIPTS_DIR", services);
        }

        /// <summary>
        /// Empty on purpose: calling any static member runs the static constructor first, and only
        /// once.
        /// </summary>
        public static void Init()
        {
        }

        public static IContainer BuildContainer(ICommandService commandService)
        {
            Init();
            // Uses default RuntimeSettings, with the environment already prepared by the Init call
            // above.
            return Agent.BuildContainer(new RuntimeSettings(), commandService);
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free loopback port; the listener is then stopped so the
            // caller can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void Run(string fileName, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }))
                process.WaitForExit();
        }
    }

    /// <summary>
    /// Records what handlers send to the server; the server lets every command continue.
    /// </summary>
    internal sealed class RecordingCommandService : ICommandService, IServerCommunicationService
    {
        /// <summary>
        /// Locked on itself when written, since handlers may report from several threads; read it
        /// once the commands have finished.
        /// </summary>
        public readonly List<SetAgentActionStatusParameters> Statuses = new List<SetAgentActionStatusParameters>();

        public void LogRequest(Request request, Guid? id)
        {
        }

        public void Trace(string message)
        {
        }

        /// <summary>
        /// Returns itself, so one object serves as both the command service and the server
        /// communication service.
        /// </summary>
        public IServerCommunicationService GetServerCommunicationService() => this;

        public SetAgentActionStatusResponse SetAutomationWorkflowActionStatus(SetAgentActionStatusParameters parameters)
        {
            lock (Statuses)
                Statuses.Add(parameters);
            return new SetAgentActionStatusResponse { AllowContinue = true };
        }

        public void Dispose()
        {
        }
    }
}
