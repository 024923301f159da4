/*
 * Example: the installer's handshake with the aggregator. Reads a manifest, turns the addresses a
 * deployer typed into aggregator URLs, and prints what the aggregator answered.
 * Usage: Handshake.exe MANIFEST ADDRESS [ADDRESS ...]
 */
using Aggregator.Agent.Core.Installer;
using Aggregator.Agent.Core.Utilities;
using System;
using System.Linq;

namespace Handshake
{
    public static class Program
    {
        private sealed class ConsoleLog : AbstractInstallLog
        {
            public override void Log(string msg)
            {
                Console.WriteLine("log: " + msg);
            }

            public override void Log(string fmt, params object[] stuff)
            {
                Log(string.Format(fmt, stuff));
            }
        }

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Handshake.exe MANIFEST ADDRESS [ADDRESS ...]");
                return 2;
            }

            var log = new ConsoleLog();
            var manifest = new InstallerManifest(args[0]);
            var urls = UrlHelper.Randomize(args.Skip(1).ToArray());
            var version = typeof(HandshakeService).Assembly.GetName().Version.ToString();
            var request = HandshakeRequest.Create(log, urls, version);
            var result = new HandshakeService().Handshake(log, request, manifest.Properties);

            foreach (var key in new[] { "FoundServer", "ServerKey", "Error" })
            {
                Console.WriteLine("{0}: {1}", key, result[key]);
            }

            return 0;
        }
    }
}
