// Stand-in for the Service Control Manager's System.ServiceProcess.ServiceController, which throws
// NotImplementedException under Mono. A service is a script in the init folder (/etc/init.d, or
// the folder that the SERVICE_SCRIPTS_DIR environment variable names); it is running when its
// "status" call exits with 0. An unknown service throws InvalidOperationException, as on Windows.
using System;
using System.Diagnostics;
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        private readonly string serviceName;

        public ServiceController(string name)
        {
            serviceName = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                var script = Path.Combine(Environment.GetEnvironmentVariable("SERVICE_SCRIPTS_DIR") ?? "/etc/init.d", serviceName);
                if (!File.Exists(script))
                    throw new InvalidOperationException($"Service {serviceName} was not found on computer '.'.");

                using (var process = Process.Start(new ProcessStartInfo(script, "status") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return process.ExitCode == 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
