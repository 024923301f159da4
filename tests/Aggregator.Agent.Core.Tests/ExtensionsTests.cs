/*
 * Checks the XDocument helpers that read and edit config elements by XPath, the time and
 * elapsed-time formatting extensions, and how JmxConfiguration builds its settings and per-server
 * providers from a flat dictionary of strings. The XML cases run in order on one document, so each
 * assertion sees the edits made before it.
 */
using Aggregator.Agent.Core.Extensions;
using Aggregator.Agent.Core.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Aggregator.Agent.Core.Tests
{
    public class ExtensionsTests
    {
        private const string Config = "<configuration><appSettings><add key=\"a\" value=\"1\" /></appSettings><item value=\"x\" /><item /></configuration>";

        [Fact]
        public void XmlConfigElementsAreEditedAndRead()
        {
            var doc = XDocument.Parse(Config);
            // With a key, SetConfigElementValue updates the add element for that key under the
            // path, or appends one when none exists, and returns false when the path itself is
            // missing.
            Assert.True(doc.SetConfigElementValue("/configuration/appSettings", "a", "2"));
            Assert.True(doc.SetConfigElementValue("/configuration/appSettings", "b", "3"));
            Assert.Equal("2", doc.GetConfigElementValue("/configuration/appSettings/add[@key='a']"));
            // Given two strings, the value still comes from the XPath passed second.
            Assert.Equal("3", doc.GetConfigElementValue("ignored", "/configuration/appSettings/add[@key='b']"));
            Assert.False(doc.SetConfigElementValue("/configuration/missing", "c", "4"));

            Assert.Equal("x", doc.GetConfigElement("/configuration/item").Attribute("value").Value);
            // With false, the test expects the second item, the one without attributes; after
            // SetConfigElement with false, two items carry a value attribute.
            Assert.False(doc.GetConfigElement("/configuration/item", false).HasAttributes);
            doc.SetConfigElement("/configuration/item", new XElement("item", new XAttribute("value", "y")), false);
            Assert.Equal(2, doc.Root.Elements("item").Count(e => e.Attribute("value") != null));
            // The two-argument form throws InvalidOperationException on a path that now matches
            // two items.
            Assert.Throws<InvalidOperationException>(() => doc.SetConfigElementValue("/configuration/item", "z"));

            using (var folder = new TestFolder())
            {
                var file = folder.Write("app.config", Config);
                // The file overload edits the config on disk, which reading the file back
                // confirms.
                XDocumentExtensions.SetConfigElementValue(file, "/configuration/item[@value]", "saved");
                Assert.Equal("saved", XDocument.Load(file).GetConfigElementValue("/configuration/item[@value]"));
            }
        }

        [Fact]
        public void TimesAreFormatted()
        {
            var time = new DateTime(2026, 12, 18, 13, 5, 30, 250);
            Assert.Equal("13:05:30.250000", time.DetailedTime());
            // Times carry six fractional digits and Detailed puts the short date first; the comma
            // is replaced because some cultures print elapsed seconds with a decimal comma, here
            // 1234 ms as (1.23s).
            Assert.Equal(time.ToShortDateString() + " 13:05:30.250000", time.Detailed());
            Assert.Equal("(1.23s)", TimeSpan.FromMilliseconds(1234).FormatElapsed().Replace(',', '.'));
            var watch = Stopwatch.StartNew();
            watch.Stop();
            Assert.Equal("(0s)", watch.FormatElapsed());
        }

        private static Dictionary<string, string> JmxSettings()
        {
            return new Dictionary<string, string> { { "host", "db01" }, { "port", "9010" }, { "username", "u" }, { "password", "p" } };
        }

        [Fact]
        public void JmxSettingsHaveDefaultsAndProviders()
        {
            var config = JmxConfiguration.FromJmxConfig(JmxSettings());
            // Port defaults to 8989 and is set by serverPort, separately from the 9010 in the
            // provider key.
            Assert.Equal(8989, config.Port);
            Assert.Equal(JmxQueryMode.Server, config.Mode);
            Assert.Equal(4000, config.ProcessWaitTimeout);
            Assert.Equal(2500, config.SocketTimeout);
            Assert.Equal(5, config.AccessCount);
            Assert.Null(config.JavaPath);
            Assert.EndsWith("logs", config.LogsPath);
            // Providers are keyed by host and port joined with a colon, taken from the host and
            // port settings.
            var provider = config.Configs["db01:9010"];
            Assert.Equal("u", provider.Uname);
            Assert.False(provider.IsSecure);

            var settings = JmxSettings();
            settings["useSSL"] = "true";
            settings["trustStore"] = "/etc/store.jks";
            // Mode is matched without regard to case, so jvm gives Jvm, and useSSL true with a
            // trustStore makes the provider secure.
            settings["Mode"] = "jvm";
            settings["serverPort"] = "9999";
            var secure = JmxConfiguration.FromJmxConfig(settings);
            Assert.Equal(JmxQueryMode.Jvm, secure.Mode);
            Assert.Equal(9999, secure.Port);
            Assert.True(secure.Configs["db01:9010"].IsSecure);
            Assert.Equal("/etc/store.jks", secure.Configs["db01:9010"].TrustStore);

            settings.Remove("password");
            // A missing password fails with ArgumentNullException that names it as the parameter.
            var ex = Assert.Throws<ArgumentNullException>(() => JmxConfiguration.FromJmxConfig(settings));
            Assert.Contains("password", ex.ParamName);
        }
    }
}
