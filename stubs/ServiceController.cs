// Stand-in for System.ServiceProcess, compiled in off Windows (Mono's ServiceController throws
// NotImplementedException there). The "spooler" service is the CUPS scheduler: it is Running
// while cupsd's pid file names a live process; Start runs cupsd, Stop sends that process SIGTERM.
namespace System.ServiceProcess
{
    using System.Diagnostics;
    using System.IO;
    using System.Threading;

    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        Paused = 7
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    public class ServiceController
    {
        private const string pid_file = "/run/cups/cupsd.pid";

        public ServiceController(string name)
        {
        }

        public ServiceControllerStatus Status
        {
            get
            {
                var running = File.Exists(pid_file) && Directory.Exists("/proc/" + File.ReadAllText(pid_file).Trim());
                return running ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        public void Start()
        {
            Process.Start("cupsd").WaitForExit();
        }

        public void Stop()
        {
            Process.Start("kill", File.ReadAllText(pid_file).Trim()).WaitForExit();
        }

        public void WaitForStatus(ServiceControllerStatus desired_status, TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();

            while (Status != desired_status)
            {
                if (watch.Elapsed > timeout)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }

                Thread.Sleep(100);
            }
        }
    }
}
