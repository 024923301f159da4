/*
 * Checks JmxServer against a real JVM reached through the bridge, a java.exe script that never
 * listens, a raw TCP listener that answers as the bridge does, and settings with no Java path.
 * HandshakeTests supplies free ports and the wait for a listening port. Each server is built from
 * a settings dictionary through JmxConfiguration.FromJmxConfig, and its provider is looked up in
 * Configs by host and port.
 */
using Aggregator.Agent.Core.Utilities;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Aggregator.Agent.Core.Tests
{
    public class JmxServerTests
    {
        /// <summary>
        /// The jmx folder beside the test assembly; it is the classpath of the watched JVM and the
        /// jvm_path given to the bridge server.
        /// </summary>
        private static readonly string Bridge = Path.Combine(Path.GetDirectoryName(typeof(JmxServerTests).Assembly.Location), "jmx");

        [Fact]
        public void BeanValuesAreReadThroughTheBridge()
        {
            // One free port serves as both the JMX and the RMI port, so only one port has to be
            // waited on.
            int jmxPort = HandshakeTests.FreePort();
            // Any JVM will do as the one watched; the bridge class idles as one here.
            var watched = Process.Start(new ProcessStartInfo("java",
                $"-Dcom.sun.management.jmxremote.port={jmxPort} -Dcom.sun.management.jmxremote.rmi.port={jmxPort} " +
                "-Dcom.sun.management.jmxremote.authenticate=false -Dcom.sun.management.jmxremote.ssl=false " +
                $"-Djava.rmi.server.hostname=127.0.0.1 -cp {Bridge} JmxBridge -serverPort 0") { UseShellExecute = false });
            // The finally block kills the watched JVM even when an assertion fails.
            try
            {
                HandshakeTests.WaitForPort(jmxPort);
                // serverPort is a second free port, the one the bridge listens on; the timeouts
                // give a slow JVM up to 30 s to start.
                var settings = new Dictionary<string, string>
                {
                    { "host", "127.0.0.1" }, { "port", jmxPort.ToString() }, { "username", "monitor" }, { "password", "secret" },
                    { "serverPort", HandshakeTests.FreePort().ToString() }, { "jvm_path", Bridge },
                    // A JVM starts slowly on a busy machine.
                    { "socketTimeout", "20000" }, { "ProcessWaitTimeout", "30000" }
                };
                var config = JmxConfiguration.FromJmxConfig(settings);
                // Configs is keyed by host and port joined with a colon.
                var provider = config.Configs["127.0.0.1:" + jmxPort];
                var server = new JmxServer(config);
                Assert.True(server.CanRun);
                Assert.True(server.Start());
                // Start returns before the bridge listens, so this polls IsAlive up to 300 times
                // at 100 ms, 30 s in all, the same as ProcessWaitTimeout.
                for (int i = 0; i < 300 && !server.IsAlive(); i++)
                {
                    Thread.Sleep(100);
                }

                // The provider goes to the bridge before any bean is read; a bean name is an
                // object name, two colons, then an attribute.
                Assert.True(server.SendConfig(provider));
                Assert.True(server.GetBeanValue("java.lang:type=Threading::ThreadCount", provider) > 0);
                // An unknown MBean raises JmxServerException, and its message names the missing
                // type.
                var ex = Assert.Throws<JmxServerException>(() => server.GetBeanValue("java.lang:type=Nothing::Count", provider));
                Assert.Contains("Nothing", ex.Message);
                // The first Stop returns true; once the bridge is down IsAlive is false and a
                // second Stop returns false.
                Assert.True(server.Stop());
                Assert.False(server.IsAlive());
                Assert.False(server.Stop());

                // In Jvm mode the new server reports alive without Start and reads beans from the
                // same watched JVM.
                settings["Mode"] = "Jvm";
                var jvm = new JmxServer(JmxConfiguration.FromJmxConfig(settings));
                Assert.True(jvm.IsAlive());
                Assert.True(jvm.GetBeanValue("java.lang:type=Memory::ObjectPendingFinalizationCount", provider) >= 0);
            }
            finally
            {
                watched.Kill();
            }
        }

        /// <summary>
        /// Minimal settings with host "h" and port "1", so the provider key is "h:1"; no jvm_path
        /// is set.
        /// </summary>
        private static Dictionary<string, string> Settings(int serverPort)
        {
            return new Dictionary<string, string> { { "host", "h" }, { "port", "1" }, { "username", "u" }, { "password", "p" }, { "serverPort", serverPort.ToString() } };
        }

        [Fact]
        public void StopEndsAServerThatCannotBeReached()
        {
            using (var folder = new TestFolder())
            {
                // A java.exe that passes the constructor's check, then idles without listening.
                var java = folder.Write("java.exe", "#!/bin/sh\n[ $# -eq 0 ] && exit 0\necho $$ > \"$0.pid\"\nexec sleep 60\n");
                Process.Start("chmod", "+x " + java).WaitForExit();
                var settings = Settings(HandshakeTests.FreePort());
                settings["jvm_path"] = folder.Path;
                var server = new JmxServer(JmxConfiguration.FromJmxConfig(settings));
                Assert.True(server.Start());
                string pid = "";
                // Polls up to 100 times at 50 ms for the PID file; exec keeps the PID, so it is
                // the PID of the sleep process.
                for (int i = 0; i < 100 && pid.Length == 0; i++)
                {
                    Thread.Sleep(50);
                    pid = File.Exists(java + ".pid") ? File.ReadAllText(java + ".pid").Trim() : "";
                }

                // Stop returns false because the bridge never answered, yet Running is false and
                // the process still ends, which /proc shows.
                Assert.False(server.Stop());
                Assert.False(server.Running);
                for (int i = 0; i < 100 && Directory.Exists("/proc/" + pid); i++)
                {
                    Thread.Sleep(50);
                }
                Assert.False(Directory.Exists("/proc/" + pid));
            }
        }

        [Fact]
        public void BeanValuesParseTheSameUnderAnyCulture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The thread accepts one connection, reads one request without checking it, and
            // replies "ACK:1.5" as the bridge would.
            var bridge = new Thread(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    stream.Read(new byte[1024], 0, 1024);
                    var answer = Encoding.ASCII.GetBytes("ACK:1.5");
                    stream.Write(answer, 0, answer.Length);
                }
            });
            bridge.Start();
            var config = JmxConfiguration.FromJmxConfig(Settings(((IPEndPoint)listener.LocalEndpoint).Port));
            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma, so the reply has to be parsed independently of
            // culture to give 1.5.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(1.5f, new JmxServer(config).GetBeanValue("java.lang:type=Memory::Load", config.Configs["h:1"]));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                listener.Stop();
            }
        }

        [Fact]
        public void BridgeWithoutJavaCannotRun()
        {
            // Without jvm_path CanRun is false, Start refuses and nothing is alive.
            var server = new JmxServer(JmxConfiguration.FromJmxConfig(Settings(HandshakeTests.FreePort())));
            Assert.False(server.CanRun);
            Assert.False(server.Start());
            Assert.False(server.IsAlive());
        }
    }
}
