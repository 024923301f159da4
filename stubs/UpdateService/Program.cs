/*
 * Stand-in for the agent's update service program (Agent.UpdateService.exe), for Mono on Linux.
 * "install" adds its row to the stand-in service table, with its own path as PathName, and
 * "uninstall" drops it. Started as the service (no arguments), it serves pipe fm-agent-updater
 * through the library's NamedPipeServiceHost: service-status answers running; update-agent reads
 * a JSON list of ComponentUpdateInfo, fetches each DownloadUrl and answers OK when every download
 * checks out, else the name of the first failed check.
 */
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.Core.ComponentModel.Attributes;
using Aggregator.Agent.Core.Installer;
using Aggregator.Agent.Core.Ipc;
using Aggregator.Agent.Core.Ipc.Server;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.ServiceProcess;

namespace Agent.UpdateService
{
    public class ServiceStatusCommand : IIpcCommand
    {
        [CacheKey]
        public string Command => "service-status";

        public string Execute(string payload = null) => "running";
    }

    public class UpdateAgentCommand : IIpcCommand
    {
        [CacheKey]
        public string Command => "update-agent";

        public string Execute(string payload = null)
        {
            foreach (var update in JsonConvert.DeserializeObject<List<ComponentUpdateInfo>>(payload))
            {
                var file = Path.GetTempFileName();
                try
                {
                    using (var client = new WebClient())
                    {
                        client.DownloadFile(update.DownloadUrl, file);
                    }
                    var result = update.Check(file);
                    if (result != ComponentInfoCompareResult.Success)
                    {
                        return result.ToString();
                    }
                }
                finally
                {
                    File.Delete(file);
                }
            }
            return "OK";
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            var command = args.Length > 0 ? args[0] : "";
            if (command == "install")
            {
                ServiceTable.Write(new Dictionary<string, string>
                {
                    { "Name", UpdateServiceHelper.ServiceName },
                    { "PathName", "\"" + typeof(Program).Assembly.Location + "\"" },
                    { "State", "Stopped" },
                    { "ProcessId", "0" }
                });
            }
            else if (command == "uninstall")
            {
                File.Delete(Path.Combine(ServiceTable.Folder, UpdateServiceHelper.ServiceName));
            }
            else
            {
                new NamedPipeServiceHost(UpdateServiceHelper.PipeName).Start(new IpcCommandFactory(typeof(Program).Assembly));
            }
            return 0;
        }
    }
}
