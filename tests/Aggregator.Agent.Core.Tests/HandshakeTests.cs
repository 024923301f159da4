using Aggregator.Agent.Core.Extensions;
using Aggregator.Agent.Core.Installer;
using Aggregator.Agent.Core.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Aggregator.Agent.Core.Tests
{
    public class HandshakeTests
    {
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static void WaitForPort(int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("nothing listens on " + port);
        }

        /// <summary>
        /// Answers the given number of requests on 127.0.0.1:port, each with the text made from it, on a thread of its own.
        /// </summary>
        private static Thread Serve(HttpListener listener, int port, int requests, Func<HttpListenerRequest, string> answer)
        {
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var server = new Thread(() =>
            {
                for (int i = 0; i < requests; i++)
                {
                    var context = listener.GetContext();
                    var body = Encoding.UTF8.GetBytes(answer(context.Request));
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            server.Start();
            return server;
        }

        [Fact]
        public void HandshakeThroughTheAggregatorStandIn()
        {
            int port = FreePort();
            using (var aggregator = Process.Start(new ProcessStartInfo("python3", $"{TestFolder.Repo("stubs/aggregator/aggregator.py")} {port}") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                try
                {
                    WaitForPort(port);
                    var log = new ListLog();
                    var request = HandshakeRequest.Create(log, UrlHelper.Randomize(new[] { "127.0.0.1:" + port }), "1.0.0.0");
                    Assert.NotEmpty(request.Hostname);
                    var manifest = new Dictionary<string, string> { { ManifestKeys.CustomerKey, "cid-42" }, { "attributes", "{\"role\":\"web\"}" }, { "agent", "<agent></agent>" } };

                    var first = new HandshakeService().Handshake(log, request, manifest);
                    Assert.Equal("False", first["FoundServer"]);
                    Assert.NotEmpty(first["ServerKey"]);
                    var second = new HandshakeService().Handshake(log, request, manifest);
                    Assert.Equal("True", second["FoundServer"]);
                    Assert.Equal(first["ServerKey"], second["ServerKey"]);
                    Assert.Contains("Connectivity to the aggregator confirmed.", log.Lines);

                    var refused = new HandshakeService().Handshake(log, request, new Dictionary<string, string> { { "attributes", "" } });
                    Assert.Equal("customer_key is required", refused["Error"]);
                    Assert.Equal("", refused["ServerKey"]);
                }
                finally
                {
                    aggregator.Kill();
                }
            }
        }

        [Fact]
        public void HandshakeWithoutAggregatorReportsNotFound()
        {
            var log = new ListLog();
            var request = HandshakeRequest.Create(log, new[] { "http://127.0.0.1:" + FreePort() + "/v2" }, "1.0.0.0");
            var result = new HandshakeService().Handshake(log, request, new Dictionary<string, string> { { ManifestKeys.CustomerKey, "cid" } });
            Assert.Equal("false", result["FoundServer"]);
            Assert.Equal("", result["ServerKey"]);
            Assert.Contains(log.Lines, line => line.StartsWith("Unable to verify connectivity to the aggregator."));
        }

        [Fact]
        public void HandshakeReplyWithoutServerFieldsIsNotFound()
        {
            int port = FreePort();
            var listener = new HttpListener();
            Serve(listener, port, 1, request => "{\"error\":\"maintenance\"}");
            try
            {
                var log = new ListLog();
                var request = HandshakeRequest.Create(log, new[] { $"http://127.0.0.1:{port}/v2" }, "1.0.0.0");
                var result = new HandshakeService().Handshake(log, request, new Dictionary<string, string> { { ManifestKeys.CustomerKey, "cid" } });
                Assert.Equal("false", result["FoundServer"]);
                Assert.Equal("", result["ServerKey"]);
                Assert.Equal("maintenance", result["Error"]);
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void ResponseTextIsReadWhenTheStatusIsExpected()
        {
            int port = FreePort();
            var listener = new HttpListener();
            var server = Serve(listener, port, 2, request => "hello " + request.Url.AbsolutePath);
            try
            {
                Assert.Equal("hello /a", ((HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{port}/a")).GetStringResponse());
                var ex = Assert.Throws<Exception>(() => ((HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{port}/b")).GetStringResponse(HttpStatusCode.Created));
                Assert.Equal("Unexpected response OK received", ex.Message);
                Assert.True(server.Join(5000));
            }
            finally
            {
                listener.Close();
            }
        }
    }
}
