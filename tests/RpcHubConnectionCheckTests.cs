/*
 * Exercises the hub's connection-check path: servers-list delivery and refresh, a timer-driven
 * check answered with Reset, server-initiated disconnects preceded by a notice, and byte messages
 * in both directions. Two helpers start a server and a client whose handlers record named
 * occurrences in a shared Events instance. The client's pre-disconnect and disconnect notices also
 * go into a Channel, so a test can read them strictly in order. Each test picks free ports, starts
 * the server before the client and then awaits named events.
 */
namespace Obrotro.Networking.WebSocket.Tests
{
    using System.Text;
    using System.Threading.Channels;

    using Obrotro.Networking.WebSocket.Core;
    using Obrotro.Networking.WebSocket.Hub;

    using Xunit;

    using Events = RpcHubTests.Events;

    public class RpcHubConnectionCheckTests
    {
        /// <summary>
        /// A hub server that answers the next connection check with Reset when asked to.
        /// </summary>
        private sealed class ResettingHubServer : RpcHubServer
        {
            /// <summary>
            /// Volatile because the test thread sets the flag while the server reads it from its
            /// check handler on another thread.
            /// </summary>
            public volatile bool ResetNextCheck;

            private ResettingHubServer(string instanceName) : base(instanceName)
            {
            }

            public static ResettingHubServer Get()
            {
                var name = RpcHubTests.NewName();
                // The factory supplies this subclass as the instance for the fresh unique name, so
                // the server under test answers checks with the override below.
                return GetInstance(name, () => new ResettingHubServer(name));
            }

            /// <summary>
            /// Reads and clears the flag in one pass, so only the first check after it is set gets
            /// Reset. Every other check returns with the reply as it was received.
            /// </summary>
            internal override Task HandleCheckConnectionAsync(RpcHubConnection rpcHubConnection, RpcHubCheckConnectionRequest request, RpcHubCheckConnectionReply reply)
            {
                if (ResetNextCheck)
                {
                    ResetNextCheck = false;
                    reply.Status = RpcHubCheckConnectionStatus.Reset;
                }
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Handlers are attached before the server starts, so the first client's "S1.connected C1"
        /// cannot be missed.
        /// </summary>
        private static async Task<RpcHubServer> StartServerAsync(RpcHubServer server, string hostId, int port, Events events)
        {
            server.ServerConnectedAsync += e => events.Hit(hostId + ".connected " + e.HostId);
            server.BytesReceived += (sender, e) => events.Hit(hostId + " got bytes " + Encoding.UTF8.GetString(e.GetBlob()));
            // BytesEnabled is required for the BytesReceived handler above to see any blobs.
            await server.StartServerAsync(hostId, new RpcHubServerOptions { Urls = new[] { TestPorts.HttpPrefix(port) }, BytesEnabled = true }).Within();
            return server;
        }

        /// <summary>
        /// Events keeps only the first occurrence of a name, so pre-disconnect and disconnect
        /// notices go into the lifecycle channel instead, where their order and repetition can be
        /// checked.
        /// </summary>
        private static async Task<RpcHubClient> StartClientAsync(int port, Events events, RpcHubClientOptions options, Channel<string> lifecycle)
        {
            var client = RpcHubClient.GetClientInstance(RpcHubTests.NewName());
            client.ServersListReceivedAsync += e => events.Hit($"list {e.NewRevision} {string.Join(",", e.ServersList.Keys.Order())} from {e.Connection.HostId}");
            client.ClientConnectedAsync += e => events.Hit("connected " + e.Connection.HostId);
            client.BytesReceived += (sender, e) => events.Hit("C1 got bytes " + Encoding.UTF8.GetString(e.GetBlob()));
            // Takes the reason from the "why" property that the disconnect calls in these tests
            // pass along.
            client.ClientPreDisconnectAsync += e => lifecycle.Writer.WriteAsync("pre " + e.Properties["why"]).AsTask();
            client.ClientDisconnectedAsync += e =>
            {
                // Reconnects one second after any disconnect, so tests that break the link can
                // wait for it to come back.
                e.ScheduleReconnectIn = TimeSpan.FromSeconds(1);
                return lifecycle.Writer.WriteAsync("disconnected " + e.Connection.HostId).AsTask();
            };
            options.BytesEnabled = true;
            await client.StartClientAsync("C1", () => Task.FromResult<IEnumerable<Uri>>(new[] { TestPorts.WsUri(port) }), options).Within();
            return client;
        }

        [Fact]
        public async Task CheckBringsTheServersListAndARefreshPushesANewServer()
        {
            // Two servers are started, but the client is first told only about S1.
            var ports = new[] { TestPorts.GetFreePort(), TestPorts.GetFreePort() };
            var events = new Events();
            long revision = 1;
            var list = new Dictionary<string, Uri> { ["S1"] = TestPorts.WsUri(ports[0]) };
            using var server1 = await StartServerAsync(RpcHubServer.GetServerInstance(RpcHubTests.NewName()), "S1", ports[0], events);
            using var server2 = await StartServerAsync(RpcHubServer.GetServerInstance(RpcHubTests.NewName()), "S2", ports[1], events);
            // Answers only a client whose revision is older than the current one, with a copy of
            // the list. For example, a client at 0 gets revision 1 with {S1}, and after the bump
            // it gets revision 2 with {S1, S2}.
            server1.QueryServersListAsync += e =>
            {
                if (e.CurrentRevision < revision)
                {
                    e.NewRevision = revision;
                    e.ServersList = new Dictionary<string, Uri>(list);
                }
                return Task.CompletedTask;
            };

            // Limiting the client to one base URI means its link to S2 can come only from the
            // pushed list.
            using var client = await StartClientAsync(ports[0], events, new RpcHubClientOptions { MaxBaseUrisToConnectTo = 1 }, Channel.CreateUnbounded<string>());
            await events.Wait("list 1 S1 from S1");

            revision = 2;
            list["S2"] = TestPorts.WsUri(ports[1]);
            // The refresh result is keyed by connection; C1 is the only client, so there is a
            // single entry.
            var refreshed = await server1.RefreshServersListAsync(2).Within();
            Assert.Equal("C1", Assert.Single(refreshed).Key.HostId);
            await events.Wait("list 2 S1,S2 from S1");
            // Once S1 pushes a list containing S2, the client connects to S2 on its own.
            await events.Wait("S2.connected C1");
            await events.Wait("connected S2");
        }

        [Fact]
        public async Task TimerChecksTheServerAndAResetReconnects()
        {
            var port = TestPorts.GetFreePort();
            var events = new Events();
            var checks = 0;
            using var server = await StartServerAsync(ResettingHubServer.Get(), "S1", port, events);
            server.QueryServersListAsync += e =>
            {
                e.NewRevision = 1;
                // The revision stays at 1, so only the first query carries a list; every query
                // bumps the counter that "check N" reports.
                e.ServersList = e.CurrentRevision < 1 ? new Dictionary<string, Uri> { ["S1"] = TestPorts.WsUri(port) } : null;
                return events.Hit("check " + Interlocked.Increment(ref checks));
            };
            var lifecycle = Channel.CreateUnbounded<string>();
            // Intervals start at 50 ms and are capped at 300 ms, so three checks arrive well
            // within the wait timeout.
            var fastChecks = new FibonacciIntervalSequencer(TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(300));
            using var client = await StartClientAsync(port, events, new RpcHubClientOptions { CheckConnectionsIntervalSequencer = fastChecks }, lifecycle);
            await events.Wait("check 3");
            // Ordinary checks must not break the link, so nothing has been written to the
            // lifecycle channel yet.
            Assert.False(lifecycle.Reader.TryRead(out _));

            // Dropping the old event makes the wait below require a fresh connect after the reset.
            events.Forget("S1.connected C1");
            ((ResettingHubServer)server).ResetNextCheck = true;
            // The Reset reply ends the connection, and the handler's one-second reconnect then
            // brings C1 back.
            Assert.Equal("disconnected S1", await lifecycle.Reader.ReadAsync().AsTask().Within());
            await events.Wait("S1.connected C1");
        }

        [Fact]
        public async Task ServerSendsPreDisconnectBeforeClosing()
        {
            var port = TestPorts.GetFreePort();
            var events = new Events();
            using var server = await StartServerAsync(RpcHubServer.GetServerInstance(RpcHubTests.NewName()), "S1", port, events);
            var lifecycle = Channel.CreateUnbounded<string>();
            using var client = await StartClientAsync(port, events, new RpcHubClientOptions(), lifecycle);
            await events.Wait("S1.connected C1");

            // Each close drains the send queue first; the ack of the notice's reply must not hold it
            // for the whole 10 s drain timeout.
            var drainInTime = TimeSpan.FromSeconds(5);
            // The ten-second bound comes from the drain timeout named above; a five-second limit
            // shows that the close did not wait it out. The single result carries a null value.
            var results = await server.DisconnectNonGatewayClientsAsync(new DynamicProperties { ["why"] = "drain" }).WaitAsync(drainInTime);
            Assert.Null(Assert.Single(results).Value);
            // The notice, carrying the "why" property, must arrive before the disconnect.
            Assert.Equal("pre drain", await lifecycle.Reader.ReadAsync().AsTask().Within());
            Assert.Equal("disconnected S1", await lifecycle.Reader.ReadAsync().AsTask().Within());

            events.Forget("S1.connected C1");
            await events.Wait("S1.connected C1");
            // Closes only connections whose host id is C1, 10 ms apart, with a new reason that the
            // notice must carry.
            await server.DisconnectSequentiallyAsync(c => c.HostId == "C1", TimeSpan.FromMilliseconds(10), new DynamicProperties { ["why"] = "one by one" }).WaitAsync(drainInTime);
            Assert.Equal("pre one by one", await lifecycle.Reader.ReadAsync().AsTask().Within());
            Assert.Equal("disconnected S1", await lifecycle.Reader.ReadAsync().AsTask().Within());
        }

        [Fact]
        public async Task BytesTravelBetweenClientAndServer()
        {
            var port = TestPorts.GetFreePort();
            var events = new Events();
            using var server = await StartServerAsync(RpcHubServer.GetServerInstance(RpcHubTests.NewName()), "S1", port, events);
            using var client = await StartClientAsync(port, events, new RpcHubClientOptions(), Channel.CreateUnbounded<string>());
            await events.Wait("S1.connected C1");

            // Covers three sends: an awaited client-to-server send, a one-way send, and an awaited
            // send from the server back to the client.
            var toServer = client.Connections["S1"];
            await toServer.SendBytesAsync(s => s.Write(Encoding.UTF8.GetBytes("awaited"))).Within();
            toServer.SendBytesOneWay(s => s.Write(Encoding.UTF8.GetBytes("one-way")));
            await server.Connections["C1"].SendBytesAsync(s => s.Write(Encoding.UTF8.GetBytes("back"))).Within();

            // Each message is awaited by name, so the order in which they arrive does not matter.
            await events.Wait("S1 got bytes awaited");
            await events.Wait("S1 got bytes one-way");
            await events.Wait("C1 got bytes back");
        }
    }
}
