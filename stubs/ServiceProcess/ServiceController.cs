/*
 * Stand-in for System.ServiceProcess.ServiceController and ServiceControllerStatus, for Mono on
 * Linux, over the plain service table of ServiceTable.cs. Start runs the service's program (its
 * PathName: a quoted path, or a path and arguments) and records its process id and Running; Stop
 * ends that process and records Stopped. Only the members the library calls are here.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController : IDisposable
    {
        private readonly string name;

        public ServiceController(string name)
        {
            this.name = name;
        }

        public void Start()
        {
            var row = Row();
            if (row["State"] == "Running")
            {
                throw new InvalidOperationException($"Cannot start service {name}: it is running.");
            }

            var path = row["PathName"].Trim();
            int split = path.StartsWith("\"") ? path.IndexOf('"', 1) + 1 : path.IndexOf(' ');
            var program = split > 0 ? path.Substring(0, split).Trim('"') : path.Trim('"');
            var arguments = split > 0 ? path.Substring(split).Trim() : "";
            var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });
            row["ProcessId"] = process.Id.ToString();
            // The state becomes Running as soon as the process is launched. Windows instead
            // reports StartPending until the service says it is running.
            row["State"] = "Running";
            ServiceTable.Write(row);
        }

        public void Stop()
        {
            var row = Row();
            // A service that is not running is just recorded as Stopped here, where the real Stop
            // throws InvalidOperationException.
            if (row["State"] == "Running")
            {
                using (var process = Process.GetProcessById(int.Parse(row["ProcessId"])))
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
            row["ProcessId"] = "0";
            row["State"] = "Stopped";
            ServiceTable.Write(row);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var start = DateTime.UtcNow;
            while (Row()["State"] != desiredStatus.ToString())
            {
                if (DateTime.UtcNow - start > timeout)
                {
                    throw new TimeoutException($"Service {name} did not reach {desiredStatus} in time.");
                }
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
        }

        private Dictionary<string, string> Row()
        {
            var row = ServiceTable.Read(name);
            if (row == null)
            {
                throw new InvalidOperationException($"Service {name} was not found on computer '.'.");
            }
            return row;
        }
    }
}
