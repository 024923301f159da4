/*
 * Stand-in service manager's database: one plain file a service, NAME holding Key=Value lines
 * (PathName, State, ProcessId), in the folder that AGENT_SERVICE_TABLE names (default: the temp
 * folder's agent-services). The ServiceController and WMI stand-ins share it; a service whose
 * recorded process has ended reads as Stopped.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    internal static class ServiceTable
    {
        internal static string Folder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("AGENT_SERVICE_TABLE");
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "agent-services") : folder;
            }
        }

        /// <summary>
        /// The service's row, or null when no such service is installed.
        /// </summary>
        internal static Dictionary<string, string> Read(string name)
        {
            var file = Path.Combine(Folder, name);
            if (!File.Exists(file))
            {
                return null;
            }

            var row = File.ReadAllLines(file).Where(line => line.Contains("="))
                .ToDictionary(line => line.Substring(0, line.IndexOf('=')), line => line.Substring(line.IndexOf('=') + 1));
            row["Name"] = name;
            if (row.TryGetValue("State", out var state) && state == "Running" && !IsAlive(row))
            {
                row["State"] = "Stopped";
                row["ProcessId"] = "0";
            }
            return row;
        }

        internal static void Write(Dictionary<string, string> row)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllLines(Path.Combine(Folder, row["Name"]), row.Where(each => each.Key != "Name").Select(each => each.Key + "=" + each.Value));
        }

        private static bool IsAlive(Dictionary<string, string> row)
        {
            try
            {
                return !Process.GetProcessById(int.Parse(row["ProcessId"])).HasExited;
            }
            catch
            {
                return false;
            }
        }
    }
}
