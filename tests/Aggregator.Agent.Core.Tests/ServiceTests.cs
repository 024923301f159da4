/*
 * Drives AgentServiceUtil and UpdateServiceHelper against a service table kept as files in a temp
 * folder named by AGENT_SERVICE_TABLE. Each service is one file of PathName, State and ProcessId
 * lines, so the tests can create services, read their process ids and delete them directly. The
 * update test builds a package from files next to the test assembly, installs it, checks and
 * updates it, then removes it.
 */
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.Core.Extensions;
using Aggregator.Agent.Core.Installer;
using Aggregator.Agent.Core.Utilities;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Aggregator.Agent.Core.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// The stand-in service manager's table, one folder for this test run.
        /// </summary>
        private static readonly string Table = Path.Combine(Path.GetTempPath(), "agent-services-" + Path.GetRandomFileName());

        /// <summary>
        /// Sets the variable once, before any test in this class runs, so every service call reads
        /// this run's table.
        /// </summary>
        static ServiceTests()
        {
            Environment.SetEnvironmentVariable("AGENT_SERVICE_TABLE", Table);
        }

        /// <summary>
        /// Registers a service in the stand-in table, as sc.exe create would on Windows.
        /// </summary>
        private static void CreateService(string name, string pathName)
        {
            // The table folder is created on first use.
            Directory.CreateDirectory(Table);
            // A new service starts Stopped with ProcessId 0, the state StartService expects.
            File.WriteAllLines(Path.Combine(Table, name), new[] { "PathName=" + pathName, "State=Stopped", "ProcessId=0" });
        }

        [Fact]
        public void ServicesAreStartedStoppedAndAwaited()
        {
            // The name contains an apostrophe and is used unchanged in every call below.
            const string name = "AgentCore'Test";
            CreateService(name, "/bin/sleep 600");
            Assert.True(AgentServiceUtil.ServiceExists(name));
            Assert.False(AgentServiceUtil.ServiceExists("AgentCoreMissing"));

            // StartService writes the launched process's id into the service file, which the next
            // line reads back.
            AgentServiceUtil.StartService(name, TimeSpan.FromSeconds(10));
            var pid = int.Parse(File.ReadAllLines(Path.Combine(Table, name)).Single(line => line.StartsWith("ProcessId=")).Substring("ProcessId=".Length));
            var process = Process.GetProcessById(pid);
            // Starting a service that is already running raises InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => AgentServiceUtil.StartService(name, TimeSpan.FromSeconds(1)));

            // After a stop with true the process has exited; stopping again, or stopping a missing
            // service, does not throw.
            AgentServiceUtil.StopService(name, TimeSpan.FromSeconds(10), true);
            Assert.True(process.HasExited);
            AgentServiceUtil.StopService(name, TimeSpan.FromSeconds(10));
            AgentServiceUtil.StopService("AgentCoreMissing", TimeSpan.FromSeconds(1));
            // Starting a missing service raises InvalidOperationException, unlike stopping one.
            Assert.Throws<InvalidOperationException>(() => AgentServiceUtil.StartService("AgentCoreMissing", TimeSpan.FromSeconds(1)));

            // While the entry still exists the wait gives up after 300 ms and returns false.
            Assert.False(AgentServiceUtil.WaitForServiceDelete(name, TimeSpan.FromMilliseconds(300), 100));
            // A background thread deletes the entry after 300 ms so the second wait sees it vanish
            // and returns true.
            new Thread(() => { Thread.Sleep(300); File.Delete(Path.Combine(Table, name)); }).Start();
            Assert.True(AgentServiceUtil.WaitForServiceDelete(name, TimeSpan.FromSeconds(10), 100));
        }

        /// <summary>
        /// Builds update info from a size, the file's default Hash and its file URI; a size one
        /// byte too large makes ExecuteUpdate fail.
        /// </summary>
        private static ComponentUpdateInfo UpdateFor(FileInfo file, long size)
        {
            return ComponentUpdateInfoTests.InfoFor(size, file.Hash(), new Uri(file.FullName).ToString());
        }

        [Fact]
        public void UpdateServiceIsInstalledCheckedUpdatedAndRemoved()
        {
            var bin = Path.GetDirectoryName(typeof(ServiceTests).Assembly.Location);
            var cwd = Directory.GetCurrentDirectory();
            var helper = new UpdateServiceHelper();
            using (var folder = new TestFolder())
            {
                var package = Path.Combine(folder.Path, "package");
                Directory.CreateDirectory(Path.Combine(package, "bin"));
                // These built files are copied into package/bin, the layout Install expects.
                foreach (var file in new[] { "Agent.UpdateService.exe", "Aggregator.Agent.Core.dll", "Aggregator.Agent.Core.dll.config", "Newtonsoft.Json.dll", "libkernel32stub.so" })
                {
                    File.Copy(Path.Combine(bin, file), Path.Combine(package, "bin", file));
                }
                var agentPackage = new FileInfo(folder.Write("agent.zip", "agent package bytes"));

                // UpdateInstallPath is resolved against the current folder, so the test moves into
                // its own folder and restores the old one in the finally block.
                Directory.SetCurrentDirectory(folder.Path);
                // Mono's process launcher reads backslashes as slashes: the install folder, one
                // name here, must also be reachable as c:/Program Files (x86)/ZenvoToUpdater.
                Directory.CreateDirectory("c:/Program Files (x86)");
                // Links the install folder to the c:/ path the launcher uses, so both names reach
                // the same files.
                Process.Start("ln", $"-s \"{Path.GetFullPath(UpdateServiceHelper.UpdateInstallPath)}\" \"c:/Program Files (x86)/ZenvoToUpdater\"").WaitForExit();
                try
                {
                    // Before Install nothing is installed; Install takes the package folder and
                    // the current installed state.
                    Assert.False(helper.GetInstalledVersion().Installed);
                    helper.Install(new DirectoryInfo(package), helper.GetInstalledVersion());

                    var installed = helper.GetInstalledVersion();
                    Assert.Equal(new Version(1, 2, 3, 4), installed.Version);
                    Assert.EndsWith("ZenvoToUpdater/bin/Agent.UpdateService.exe", installed.InstallPath);
                    Assert.True(File.Exists(installed.InstallPath));
                    Assert.True(helper.CheckStatus());
                    // An update whose size matches the package is applied; the same package with a
                    // size one larger is refused.
                    Assert.True(helper.ExecuteUpdate(UpdateFor(agentPackage, agentPackage.Length)));
                    Assert.False(helper.ExecuteUpdate(UpdateFor(agentPackage, agentPackage.Length + 1)));

                    // Uninstall(true) removes both the service entry and the install folder, after
                    // which no update can run.
                    helper.Uninstall(true);
                    Assert.False(AgentServiceUtil.ServiceExists(UpdateServiceHelper.ServiceName));
                    Assert.False(Directory.Exists(UpdateServiceHelper.UpdateInstallPath));
                    Assert.False(helper.ExecuteUpdate(UpdateFor(agentPackage, agentPackage.Length)));

                    // An installer that writes much output is still awaited to its end.
                    folder.Write(Path.Combine(UpdateServiceHelper.UpdateInstallPath, "bin", "Agent.UpdateService.exe"), "#!/bin/sh\nhead -c 1000000 /dev/zero\n");
                    // The replacement installer is a script that writes 1,000,000 bytes; chmod
                    // makes it runnable through the linked path.
                    Process.Start("chmod", "+x \"c:/Program Files (x86)/ZenvoToUpdater/bin/Agent.UpdateService.exe\"").WaitForExit();
                    // The uninstall runs on a background thread joined for 20 s, so a hang fails
                    // the test rather than blocking it.
                    var uninstall = new Thread(() => helper.Uninstall()) { IsBackground = true };
                    uninstall.Start();
                    Assert.True(uninstall.Join(20000));
                }
                finally
                {
                    // Stops the update service even when an assertion failed, so no process
                    // outlives the test.
                    AgentServiceUtil.StopService(UpdateServiceHelper.ServiceName, TimeSpan.FromSeconds(10), true);
                    Directory.SetCurrentDirectory(cwd);
                }
            }
        }
    }
}
