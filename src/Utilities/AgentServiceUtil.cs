/*
 * Controls Windows services: stopping and starting them, and checking whether one exists or
 * waiting until it is deleted. The service's state and process id come from local WMI
 * Win32_Service queries in root\cimv2. Start and stop go through ServiceController, with waits
 * given by the caller. StopService looks the service up first and captures its process before
 * stopping it, so it can wait for, and optionally kill, a process that is still running after the
 * service reports Stopped. Service names are escaped before they are placed in WQL strings.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;
using System.Threading;

namespace Aggregator.Agent.Core.Utilities
{
    public static class AgentServiceUtil
    {
        /// <summary>
        /// ProcessId is null when WMI reports 0 or gives no id. Status keeps its default when the
        /// State text cannot be parsed.
        /// </summary>
        private struct ServiceInfo
        {
            internal int? ProcessId;
            internal ServiceControllerStatus Status;
        }

        public static void StopService(string serviceName, TimeSpan serviceWait, bool forceKill = false)
        {
            ServiceInfo si = new ServiceInfo();
            // A service that WMI does not list is ignored without error.
            if (!GetServiceStatus(serviceName, ref si))
            {
                return;
            }

            using (var controller = new ServiceController(serviceName))
            {
                Process process = null;
                if (si.ProcessId.HasValue)
                {
                    // The process is captured before Stop because a stopped service reports no
                    // process id.
                    process = Process.GetProcessById(si.ProcessId.Value);
                }
                // Stop is skipped when the service is already stopped. WaitForStatus throws a
                // timeout exception if Stopped is not reached within serviceWait.
                if (ServiceControllerStatus.Stopped != si.Status)
                {
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, serviceWait);
                }

                if (null != process)
                {
                    // Waits up to 5 seconds for the process to exit. Without forceKill, a process
                    // that is still running is left as it is.
                    if (!process.WaitForExit(5000))
                    {
                        if (forceKill)
                        {
                            process.Kill();
                        }
                    }
                    process.Dispose();
                }
            }
        }

        public static void StartService(string serviceName, TimeSpan serviceWait)
        {
            using (var controller = new ServiceController(serviceName))
            {
                controller.Start();
                // Throws a timeout exception if Running is not reached within serviceWait.
                controller.WaitForStatus(ServiceControllerStatus.Running, serviceWait);
            }
        }

        public static bool ServiceExists(string serviceName)
        {
            string queryString = string.Format("select Name, Status from Win32_Service where Name = '{0}' ", EscapeWql(serviceName));
            string scope = @"root\cimv2";

            using (var searcher = new ManagementObjectSearcher(
                    new ManagementScope(@"\\" + "localhost" + @"\" + scope),
                    new ObjectQuery(queryString)))
            {
                using (var collection = searcher.Get())
                {
                    return collection.Count > 0;
                }
            }
        }

        /// <summary>
        /// Polls every waitTime milliseconds until the service disappears, and returns false once
        /// more than waitTimeout has passed. For example, a 10-second timeout with the default 1000
        /// ms gives about eleven checks.
        /// </summary>
        public static bool WaitForServiceDelete(string serviceName, TimeSpan waitTimeout, int waitTime = 1000)
        {
            var startWait = DateTime.Now;
            while (true)
            {
                if (!ServiceExists(serviceName))
                {
                    return true;
                }

                TimeSpan elapsed = DateTime.Now.Subtract(startWait);
                if (elapsed > waitTimeout)
                {
                    return false;
                }

                Thread.Sleep(waitTime);
            }
        }

        /// <summary>
        /// Fills si from the first matching row and returns true, or returns false when no row
        /// matches.
        /// </summary>
        private static bool GetServiceStatus(string serviceName, ref ServiceInfo si)
        {
            string queryString = string.Format("select ProcessId, State from Win32_Service where Name = '{0}' ", EscapeWql(serviceName));
            string scope = @"root\cimv2";

            using (var searcher = new ManagementObjectSearcher(
                    new ManagementScope(@"\\" + "localhost" + @"\" + scope),
                    new ObjectQuery(queryString)))
            {
                using (var collection = searcher.Get())
                {
                    foreach (var val in collection)
                    {
                        using (val)
                        {
                            try
                            {
                                si.ProcessId = Convert.ToInt32(val["ProcessId"]);
                                // WMI reports 0 for a service with no running process.
                                if (0 == si.ProcessId)
                                {
                                    si.ProcessId = null;
                                }
                            }
                            catch  // no process id was found
                            {
                                si.ProcessId = null;
                            }

                            ServiceControllerStatus ss;
                            // Only State texts that match a ServiceControllerStatus name, such as
                            // Running or Stopped, parse. On failure Status keeps its default of 0,
                            // which is not Stopped, so StopService still calls Stop.
                            if (Enum.TryParse(val["State"] as string, out ss))
                            {
                                si.Status = ss;
                            }

                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again. For example, a'b\c becomes a\'b\\c.
        /// </summary>
        private static string EscapeWql(string value)
        {
            if (value == null)
            {
                return null;
            }
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
