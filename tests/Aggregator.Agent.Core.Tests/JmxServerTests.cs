using Aggregator.Agent.Core.Utilities;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Aggregator.Agent.Core.Tests
{
    public class JmxServerTests
    {
        private static readonly string Bridge = Path.Combine(Path.GetDirectoryName(typeof(JmxServerTests).Assembly.Location), "jmx");

        [Fact]
        public void BeanValuesAreReadThroughTheBridge()
        {
            int jmxPort = HandshakeTests.FreePort();
            // Any JVM will do as the one watched; the bridge class idles as one here.
            var watched = Process.Start(new ProcessStartInfo("java",
                $"-Dcom.sun.management.jmxremote.port={jmxPort} -Dcom.sun.management.jmxremote.rmi.port={jmxPort} " +
                "-Dcom.sun.management.jmxremote.authenticate=false -Dcom.sun.management.jmxremote.ssl=false " +
                $"-Djava.rmi.server.hostname=127.0.0.1 -cp {Bridge} JmxBridge -serverPort 0") { UseShellExecute = false });
            try
            {
                HandshakeTests.WaitForPort(jmxPort);
                var settings = new Dictionary<string, string>
                {
                    { "host", "127.0.0.1" }, { "port", jmxPort.ToString() }, { "username", "monitor" }, { "password", "secret" },
                    { "serverPort", HandshakeTests.FreePort().ToString() }, { "jvm_path", Bridge },
                    // A JVM starts slowly on a busy machine.
                    { "socketTimeout", "20000" }, { "ProcessWaitTimeout", "30000" }
                };
                var config = JmxConfiguration.FromJmxConfig(settings);
                var provider = config.Configs["127.0.0.1:" + jmxPort];
                var server = new JmxServer(config);
                Assert.True(server.CanRun);
                Assert.True(server.Start());
                for (int i = 0; i < 300 && !server.IsAlive(); i++)
                {
                    Thread.Sleep(100);
                }

                Assert.True(server.SendConfig(provider));
                Assert.True(server.GetBeanValue("java.lang:type=Threading::ThreadCount", provider) > 0);
                var ex = Assert.Throws<JmxServerException>(() => server.GetBeanValue("java.lang:type=Nothing::Count", provider));
                Assert.Contains("Nothing", ex.Message);
                Assert.True(server.Stop());
                Assert.False(server.IsAlive());
                Assert.False(server.Stop());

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

        [Fact]
        public void BridgeWithoutJavaCannotRun()
        {
            var settings = new Dictionary<string, string> { { "host", "h" }, { "port", "1" }, { "username", "u" }, { "password", "p" }, { "serverPort", HandshakeTests.FreePort().ToString() } };
            var server = new JmxServer(JmxConfiguration.FromJmxConfig(settings));
            Assert.False(server.CanRun);
            Assert.False(server.Start());
            Assert.False(server.IsAlive());
        }
    }
}
