/*
 * Covers the hub basics with an IGreeter service: calls between clients and a server, property
 * exchange and multicast, several servers, rejection, restart, reconnect and reference counting,
 * plus the Fibonacci timer. The shared helpers Events, NewName, StartServerAsync and
 * StartClientAsync are also used by RpcHubConnectionCheckTests. Each greeting is prefixed with the
 * serving host's id, so a test can tell which side answered.
 */
namespace Obrotro.Networking.WebSocket.Tests
{
    using System.Collections.Concurrent;
    using System.ServiceModel;
    using System.Threading.Channels;

    using Obrotro.Networking.WebSocket.Core;
    using Obrotro.Networking.WebSocket.Hub;
    using Obrotro.Networking.WebSocket.Rpc;

    using Xunit;

    public class RpcHubTests
    {
        [ServiceContract]
        public interface IGreeter
        {
            [OperationContract]
            Task<string> GreetAsync(string name);
        }

        public sealed class Greeter : IGreeter
        {
            private readonly string m_host;

            public Greeter(string host)
            {
                m_host = host;
            }

            public Task<string> GreetAsync(string name) => Task.FromResult(m_host + ":" + name);
        }

        /// <summary>
        /// Named events seen so far; a test awaits the first occurrence of a name.
        /// </summary>
        internal sealed class Events
        {
            private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> m_seen = new ConcurrentDictionary<string, TaskCompletionSource<bool>>();

            private TaskCompletionSource<bool> Get(string name) => m_seen.GetOrAdd(name, _ => new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));

            public Task Hit(string name)
            {
                Get(name).TrySetResult(true);
                return Task.CompletedTask;
            }

            public Task Wait(string name) => Get(name).Task.Within();

            /// <summary>
            /// Uses TryGetValue rather than Get, so checking a name never creates a waiting entry;
            /// it is true only after a Hit.
            /// </summary>
            public bool Seen(string name) => m_seen.TryGetValue(name, out var tcs) && tcs.Task.IsCompleted;

            public void Forget(string name) => m_seen.TryRemove(name, out _);
        }

        /// <summary>
        /// A 32-hex-digit GUID gives every test its own instance name, so no two tests share a hub
        /// instance.
        /// </summary>
        internal static string NewName() => Guid.NewGuid().ToString("N");

        /// <summary>
        /// With null events no handlers are attached; the property and mesh tests use that.
        /// </summary>
        internal static async Task<RpcHubServer> StartServerAsync(string hostId, int port, Events events = null)
        {
            var server = RpcHubServer.GetServerInstance(NewName());
            server.AddServices(new RpcService<IGreeter, Greeter>(() => new Greeter(hostId)));
            server.AddProxies(new RpcProxy<IGreeter>());
            if (events != null)
            {
                server.ServerAcceptConnectionAsync += e => events.Hit(hostId + ".accept " + e.HostId);
                server.ServerConnectedAsync += e => events.Hit(hostId + ".connected " + e.HostId);
                server.ServerDisconnectedAsync += e => events.Hit(hostId + ".disconnected " + e.Connection.HostId);
            }
            await server.StartServerAsync(hostId, new RpcHubServerOptions { Urls = new[] { TestPorts.HttpPrefix(port) } }).Within();
            return server;
        }

        internal static async Task<RpcHubClient> StartClientAsync(string hostId, Events events, RpcHubClientOptions options, params int[] ports)
        {
            var client = RpcHubClient.GetClientInstance(NewName());
            client.AddProxies(new RpcProxy<IGreeter>());
            client.AddServices(new RpcService<IGreeter, Greeter>(() => new Greeter(hostId)));
            if (events != null)
            {
                client.ClientConnectingAsync += e => events.Hit(hostId + ".connecting");
                client.ClientConnectionAcceptedAsync += e => events.Hit(hostId + ".accepted " + e.HostId);
                client.ClientConnectedAsync += e => events.Hit(hostId + ".connected " + e.Connection.HostId);
                client.ClientDisconnectedAsync += e =>
                {
                    // Reconnects one second after any disconnect; the restart test relies on this.
                    e.ScheduleReconnectIn = TimeSpan.FromSeconds(1);
                    return events.Hit(hostId + ".disconnected " + e.Connection.HostId);
                };
            }
            await client.StartClientAsync(hostId, () => Task.FromResult(ports.Select(TestPorts.WsUri)), options).Within();
            return client;
        }

        [Fact]
        public async Task TimerIntervalsGrowAlongFibonacci()
        {
            var dispatched = Channel.CreateUnbounded<SequencedTimerEventArgs>();
            // Intervals start at 20 ms and are capped at 30 s.
            using var timer = new SequencedTimer(new FibonacciIntervalSequencer(TimeSpan.FromMilliseconds(20), TimeSpan.FromSeconds(30)));
            timer.DispatchAsync += e => dispatched.Writer.WriteAsync(e).AsTask();
            await timer.ScheduleInAsync(TimeSpan.Zero).Within();

            var runs = new List<SequencedTimerEventArgs>();
            for (int i = 0; i < 4; i++)
            {
                runs.Add(await dispatched.Reader.ReadAsync().AsTask().Within());
            }
            // The intervals are 20 ms times 1, 2, 3 and 5: 20, 40, 60 and 100.
            Assert.Equal(new[] { 20.0, 40, 60, 100 }, runs.Select(e => e.NextInterval.TotalMilliseconds));
            // Only the first dispatch is flagged as a long interval.
            Assert.Equal(new[] { true, false, false, false }, runs.Select(e => e.IsLongInterval));
        }

        [Fact]
        public async Task ClientsAndServerCallEachOther()
        {
            var port = TestPorts.GetFreePort();
            var events = new Events();
            using var server = await StartServerAsync("S1", port, events);
            using var client1 = await StartClientAsync("C1", events, null, port);
            using var client2 = await StartClientAsync("C2", events, null, port);

            foreach (var (client, name) in new[] { (client1, "C1"), (client2, "C2") })
            {
                // With a single server, round robin and lookup by host id must both reach S1.
                Assert.Equal("S1:a", await client.GetChannelRoundRobin<IGreeter>().GreetAsync("a").Within());
                Assert.Equal("S1:b", await client.GetChannelByHostId<IGreeter>("S1").GreetAsync("b").Within());
                foreach (var e in new[] { ".connecting", ".accepted S1", ".connected S1" })
                {
                    await events.Wait(name + e);
                }
                await events.Wait("S1.accept " + name);
                await events.Wait("S1.connected " + name);

                var connection = server.Connections[name];
                // The server can reach a client either by connection id or through the connection
                // object itself.
                Assert.Equal(name + ":c", await server.TryGetChannelByConnectionId<IGreeter>(connection.ConnectionId).GreetAsync("c").Within());
                Assert.Equal(name + ":d", await connection.GetChannel<IGreeter>().GreetAsync("d").Within());
            }
        }

        [Fact]
        public async Task PropertiesAreExchangedSentAndMulticast()
        {
            var port = TestPorts.GetFreePort();
            var events = new Events();
            using var server = await StartServerAsync("S1", port);
            server.ServerPropertiesReceivedAsync += e =>
            {
                // Only an "ask" gets a response; every property that arrives is still recorded as
                // an event.
                if (e.Properties["k"] is "ask")
                {
                    e.Response = new DynamicProperties { ["answer"] = "from S1 to " + e.Connection.HostId };
                }
                return events.Hit("S1 got " + e.Properties["k"]);
            };
            var clients = new List<RpcHubClient>();
            foreach (var name in new[] { "C1", "C2" })
            {
                var client = await StartClientAsync(name, null, null, port);
                client.ClientPropertiesReceivedAsync += e =>
                {
                    // A one-way send takes no response. The reply names the scenario, for example
                    // "C1 Multicast" or "C2 SingleTarget".
                    if (!e.IsOneWay)
                    {
                        e.Response = new DynamicProperties { ["answer"] = name + " " + e.Scenario };
                    }
                    return events.Hit(name + " got " + e.Properties["k"]);
                };
                clients.Add(client);
            }
            try
            {
                var reply = await clients[0].ExchangePropertiesAsync(new DynamicProperties { ["k"] = "ask" }).Within();
                Assert.Equal("from S1 to C1", reply["answer"]);
                clients[1].SendPropertiesOneWay(new DynamicProperties { ["k"] = "note" });
                await events.Wait("S1 got note");

                var multicast = await server.MulticastPropertiesAsync(new DynamicProperties { ["k"] = "all" }, oneWay: false).Within();
                // Each multicast result is the reply cast to a dictionary. The answers are sorted
                // so the order in which clients reply does not matter.
                Assert.Equal(new[] { "C1 Multicast", "C2 Multicast" }, multicast.Select(p => (string)((Dictionary<string, object>)p.Value)["answer"]).Order());
                await events.Wait("C1 got all");
                await events.Wait("C2 got all");

                reply = await server.Connections["C2"].ExchangePropertiesAsync(new DynamicProperties { ["k"] = "direct" }).Within();
                Assert.Equal("C2 SingleTarget", reply["answer"]);
            }
            finally
            {
                clients.ForEach(c => c.Dispose());
            }
        }

        [Fact]
        public async Task ClientReachesAllServersInParallelOrUpToItsLimit()
        {
            var ports = new[] { TestPorts.GetFreePort(), TestPorts.GetFreePort() };
            using var server1 = await StartServerAsync("S1", ports[0]);
            using var server2 = await StartServerAsync("S2", ports[1]);
            // A limit of 0 makes the client connect to both servers, and a limit of 1 to just one.
            using var all = await StartClientAsync("C1", null, new RpcHubClientOptions { MaxBaseUrisToConnectTo = 0 }, ports);
            var greetings = await Task.WhenAll(all.GetAllChannels<IGreeter>().Select(c => c.GreetAsync("x"))).Within();
            Assert.Equal(new[] { "S1:x", "S2:x" }, greetings.Order());

            using var one = await StartClientAsync("C2", null, new RpcHubClientOptions { MaxBaseUrisToConnectTo = 1 }, ports);
            Assert.Single(one.GetAllChannels<IGreeter>());
        }

        [Fact]
        public async Task RejectedClientStaysAwayAndSecondStartFails()
        {
            var port = TestPorts.GetFreePort();
            var events = new Events();
            using var server = await StartServerAsync("S1", port, events);
            server.ServerAcceptConnectionAsync += e =>
            {
                if (e.HostId == "BAD")
                {
                    // A 403 rejection stops the connection before the server ever reports it
                    // connected.
                    e.Reject(403, "not you");
                }
                return Task.CompletedTask;
            };
            using var client = await StartClientAsync("BAD", events, null, port);
            await events.Wait("S1.accept BAD");
            Assert.Equal(0, client.ConnectionsCount);
            Assert.False(events.Seen("S1.connected BAD"));

            // The client stays started after the rejection, so a second start throws even with no
            // live connection.
            var again = await Assert.ThrowsAsync<InvalidOperationException>(() => client.StartClientAsync("BAD", () => Task.FromResult(Enumerable.Empty<Uri>())));
            Assert.Equal("Already started.", again.Message);
        }

        [Fact]
        public async Task ClientReconnectsToRestartedServerRestartsAfterStopAndIsRefCounted()
        {
            var port = TestPorts.GetFreePort();
            var events = new Events();
            using var server = await StartServerAsync("S1", port, events);
            // The client has no using declaration because the test checks disposal by hand at the
            // end.
            var client = await StartClientAsync("C1", events, null, port);
            await events.Wait("C1.connected S1");

            await server.StopAsync().Within();
            await events.Wait("C1.disconnected S1");
            await events.Wait("S1.disconnected C1");
            // Forgetting the name makes the next wait require the reconnect to the restarted
            // server.
            events.Forget("C1.connected S1");
            // Restarts with the options the server already holds.
            await server.StartServerAsync("S1", server.Options).Within();
            await events.Wait("C1.connected S1");
            Assert.Equal("S1:back", await client.GetChannelRoundRobin<IGreeter>().GreetAsync("back").Within());

            // After the reconnect the server still holds exactly one entry for C1.
            Assert.Equal(new[] { "C1" }, server.Connections.Keys);
            Assert.Single(server.Connections.Values);
            events.Forget("S1.disconnected C1");
            await client.StopAsync().Within();
            Assert.Equal(0, client.ConnectionsCount);
            await events.Wait("S1.disconnected C1");
            Assert.Empty(server.Connections.Keys);
            Assert.Empty(server.Connections.Values);
            // A stopped client can be started again.
            await client.StartClientAsync("C1", () => Task.FromResult<IEnumerable<Uri>>(new[] { TestPorts.WsUri(port) })).Within();
            Assert.Equal("S1:again", await client.GetChannelRoundRobin<IGreeter>().GreetAsync("again").Within());

            // The same instance name returns the same object. It is disposed only on the second
            // Dispose, once both references have been released.
            var shared = RpcHubClient.GetClientInstance(client.InstanceName);
            Assert.Same(client, shared);
            shared.Dispose();
            Assert.False(client.IsDisposed);
            client.Dispose();
            Assert.True(client.IsDisposed);
            Assert.Equal(0, client.ConnectionsCount);
        }
    }
}
