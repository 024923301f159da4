using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.Core.ComponentModel.Attributes;
using Aggregator.Agent.Core.Ipc;
using Aggregator.Agent.Core.Ipc.Client;
using Aggregator.Agent.Core.Ipc.Messages;
using Aggregator.Agent.Core.Ipc.Server;
using System;
using System.Threading;
using Xunit;

namespace Aggregator.Agent.Core.Tests
{
    public class FailingCommand : IIpcCommand
    {
        [CacheKey]
        public string Command => "fail";
        public string Execute(string payload = null) => throw new InvalidOperationException(payload);
    }

    public class IpcTests
    {
        internal static NamedPipeClient Connect(string pipeName)
        {
            for (int i = 0; i < 100; i++)
            {
                var client = new NamedPipeClient(pipeName);
                if (client.IsConnected)
                {
                    return client;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("pipe " + pipeName + " never answered");
        }

        [Fact]
        public void PipeCommandsAreServedAndCalled()
        {
            var pipeName = "agent-core-test-" + Guid.NewGuid().ToString("N");
            var host = new NamedPipeServiceHost(pipeName);
            var server = new Thread(() => host.Start(new IpcCommandFactory(typeof(IpcTests).Assembly)));
            server.Start();

            using (var client = Connect(pipeName))
            {
                var reply = client.ExecuteCommand("echo", "hello");
                Assert.True(reply.ReceiveOk);
                Assert.Equal("hello", reply.Payload);

                var longPayload = new string('x', 10000) + "end";
                reply = client.SendReceive(new IpcMessage("echo", longPayload));
                Assert.True(reply.ReceiveOk);
                Assert.Equal(longPayload, reply.Payload);
            }

            for (int i = 0; i < 3; i++)
            {
                using (var client = Connect(pipeName))
                {
                    Assert.Equal("call " + i, client.ExecuteCommand("echo", "call " + i).Payload);
                }
            }

            using (var client = Connect(pipeName))
            {
                Assert.Equal(IpcMessage.Nack, client.ExecuteCommand("fail", "broken").Command);
            }

            using (var client = Connect(pipeName))
            {
                var reply = client.ExecuteCommand("no-such-command", null);
                Assert.False(reply.ReceiveOk);
                Assert.Equal(IpcMessage.Nack, reply.Command);
            }

            Assert.True(host.Alive);
            host.Shutdown();
            Assert.True(server.Join(5000));
            Assert.False(host.Alive);
        }

        [Fact]
        public void ClientOfAnUnservedPipeIsNotConnected()
        {
            using (var client = new NamedPipeClient("agent-core-nobody-" + Guid.NewGuid().ToString("N")))
            {
                Assert.False(client.IsConnected);
                Assert.True(client.ExecuteCommand("echo", "x").ChannelError);
            }
        }
    }
}
