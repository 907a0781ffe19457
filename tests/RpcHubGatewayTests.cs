/*
 * Tests gateway mode: gateway servers linked by inter-gateway instances, gateway clients, virtual
 * connections to remote hosts, and a call-balancing connection. Every host both exposes a Peer
 * service and holds an IPeer proxy, so calls can go in either direction. Watch turns
 * virtual-connection additions and removals into events such as "A added G2 True". RpcHubMeshTests
 * imports these helpers statically.
 */
namespace Obrotro.Networking.WebSocket.Tests
{
    using System.Collections.Concurrent;
    using System.ServiceModel;

    using Obrotro.Networking.WebSocket.Core;
    using Obrotro.Networking.WebSocket.Hub;
    using Obrotro.Networking.WebSocket.Rpc;

    using Xunit;

    public class RpcHubGatewayTests
    {
        /// <summary>
        /// Named events seen so far; a test awaits the first occurrence of a name.
        /// </summary>
        internal sealed class Events
        {
            private readonly ConcurrentDictionary<string, TaskCompletionSource> m_seen = new ConcurrentDictionary<string, TaskCompletionSource>();

            private TaskCompletionSource Get(string name) => m_seen.GetOrAdd(name, _ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));

            public void Hit(string name) => Get(name).TrySetResult();

            public Task Wait(string name) => Get(name).Task.Within();

            public void Forget(string name) => m_seen.TryRemove(name, out _);
        }

        [ServiceContract]
        public interface IPeer
        {
            [OperationContract]
            string Name(string prefix);

            [OperationContract]
            Task<int> AddAsync(int a, int b);

            [OperationContract(IsOneWay = true)]
            void Note(string text);

            [OperationContract]
            Task FailAsync(string message);

            [OperationContract]
            Task HoldAsync();
        }

        public sealed class Peer : IPeer
        {
            private readonly string m_host;
            private readonly Events m_events;

            internal Peer(string host, Events events)
            {
                m_host = host;
                m_events = events;
            }

            public string Name(string prefix) => prefix + m_host;

            public Task<int> AddAsync(int a, int b) => Task.FromResult(a + b);

            public void Note(string text) => m_events.Hit(m_host + " note " + text);

            /// <summary>
            /// Throws instead of returning a faulted task; the caller must still see an exception
            /// whose message contains the text.
            /// </summary>
            public Task FailAsync(string message) => throw new InvalidOperationException(message);

            /// <summary>
            /// Reports that the call has started and then never completes, so the caller's task
            /// stays pending until the connection goes away.
            /// </summary>
            public Task HoldAsync()
            {
                m_events.Hit(m_host + " holding");
                return new TaskCompletionSource().Task;
            }
        }

        /// <summary>
        /// Overwrites the Urls of any options passed in. It creates a new inter-gateway instance
        /// unless one is given. The peers callback returns the same fixed list, the gateway's own
        /// entry included, on every call.
        /// </summary>
        internal static async Task<RpcHubServer> StartGatewayAsync(string hostId, int port, int interGatewayPort, Events events, RpcHubUriInfo[] peers, RpcHubServerOptions options = null, RpcHubInterGatewayOptions interGatewayOptions = null, RpcHubInterGateway interGateway = null)
        {
            var server = RpcHubServer.GetServerInstance(Guid.NewGuid().ToString("N"));
            server.AddServices(new RpcService<IPeer, Peer>(() => new Peer(hostId, events)));
            server.AddProxies(new RpcProxy<IPeer>());
            Watch(server, hostId, events);
            options ??= new RpcHubServerOptions();
            options.Urls = new[] { TestPorts.HttpPrefix(port) };
            interGatewayOptions ??= new RpcHubInterGatewayOptions();
            interGatewayOptions.Urls = new[] { TestPorts.HttpPrefix(interGatewayPort) };
            interGateway ??= RpcHubInterGateway.GetInterGatewayInstance(Guid.NewGuid().ToString("N"));
            await server.StartServerAsync(hostId, options, interGateway, e => Task.FromResult<IEnumerable<RpcHubUriInfo>>(peers), interGatewayOptions).Within();
            return server;
        }

        internal static async Task<RpcHubClient> StartGatewayClientAsync(string hostId, Events events, params int[] ports)
        {
            var client = RpcHubClient.GetClientInstance(Guid.NewGuid().ToString("N"));
            client.AddProxies(new RpcProxy<IPeer>());
            client.AddServices(new RpcService<IPeer, Peer>(() => new Peer(hostId, events)));
            Watch(client, hostId, events);
            // Every given port becomes a gateway URI for the client to choose from.
            await client.StartGatewayClientAsync(hostId, e => Task.FromResult(ports.Select(p => new RpcHubUriInfo { Uri = TestPorts.WsUri(p) })), new RpcHubClientOptions()).Within();
            return client;
        }

        private static void Watch(RpcHubClient hub, string hostId, Events events)
        {
            hub.VirtualConnectionsAdded += (s, e) =>
            {
                foreach (var c in e.Connections)
                {
                    events.Hit(hostId + " added " + c.HostId + " " + c.IsVirtual);
                }
            };
            hub.VirtualConnectionsRemoved += (s, e) =>
            {
                foreach (var c in e.Connections)
                {
                    events.Hit(hostId + " removed " + c.HostId);
                }
            };
        }

        /// <summary>
        /// Host ids follow the order of the ports, so Peers(p, q) yields G1 at WsUri(p) and G2 at
        /// WsUri(q).
        /// </summary>
        internal static RpcHubUriInfo[] Peers(params int[] interGatewayPorts) => interGatewayPorts.Select((p, i) => new RpcHubUriInfo { HostId = "G" + (i + 1), Uri = TestPorts.WsUri(p) }).ToArray();

        /// <summary>
        /// Sync, Task of T, one-way and faulting calls through one channel; the one-way note lands
        /// in the callee's events.
        /// </summary>
        internal static async Task CallAllKindsAsync(IPeer peer, string callee, Events events, string note)
        {
            // Name is a synchronous operation, so the proxy call blocks until the reply comes
            // back.
            Assert.Equal("hi " + callee, peer.Name("hi "));
            Assert.Equal(5, await peer.AddAsync(2, 3).Within());
            // A one-way call returns without waiting for the callee, so the next step waits for
            // the callee's own event.
            peer.Note(note);
            await events.Wait(callee + " note " + note);
            var failure = await Assert.ThrowsAnyAsync<Exception>(() => peer.FailAsync("boom").Within());
            Assert.Contains("boom", failure.Message);
        }

        [Fact]
        public async Task GatewayClientsCallTheGatewayDirectlyAndThroughCallBalancing()
        {
            var port = TestPorts.GetFreePort();
            var events = new Events();
            // An empty peer list makes G1 a lone gateway.
            using var gateway = await StartGatewayAsync("G1", port, TestPorts.GetFreePort(), events, Array.Empty<RpcHubUriInfo>());
            Assert.True(gateway.IsGatewayServer);
            using var a = await StartGatewayClientAsync("A", events, port);

            Assert.True(a.IsGatewayClient);
            Assert.Equal("G1", a.GatewayConnection.HostId);
            Assert.True(a.CallBalancingConnection.IsVirtual);
            await CallAllKindsAsync(a.GetChannelByHostId<IPeer>("G1"), "G1", events, "direct");
            // With G1 the only gateway, the balanced channel must land on G1.
            await CallAllKindsAsync(a.CallBalancingConnection.GetChannel<IPeer>(), "G1", events, "balanced");
            Assert.True(gateway.Connections["A"].IsGatewayClient);
            // The gateway calls back into client A over A's own connection.
            await CallAllKindsAsync(gateway.Connections["A"].GetChannel<IPeer>(), "A", events, "from G1");
        }

        [Fact]
        public async Task GatewaysAndRemoteGatewayClientsCallEachOtherThroughVirtualConnections()
        {
            var ports = new[] { TestPorts.GetFreePort(), TestPorts.GetFreePort() };
            var peers = Peers(TestPorts.GetFreePort(), TestPorts.GetFreePort());
            var events = new Events();
            using var g1 = await StartGatewayAsync("G1", ports[0], peers[0].Uri.Port, events, peers);
            using var g2 = await StartGatewayAsync("G2", ports[1], peers[1].Uri.Port, events, peers);
            using var a = await StartGatewayClientAsync("A", events, ports[0]);
            using var b = await StartGatewayClientAsync("B", events, ports[1]);
            // Virtual links in all four directions must exist before any call is routed across
            // gateways.
            await events.Wait("A added G2 True");
            await events.Wait("G2 added A True");
            await events.Wait("G1 added B True");
            await events.Wait("B added G1 True");

            await CallAllKindsAsync(a.GetChannelByHostId<IPeer>("G2"), "G2", events, "A to G2");
            await CallAllKindsAsync(g1.Connections["B"].GetChannel<IPeer>(), "B", events, "G1 to B");

            // The first gateway adds the link to its call balancing a moment after the link is up.
            var balanced = a.CallBalancingConnection.GetChannel<IPeer>();
            var reached = new HashSet<string>();
            // Calls keep going until both gateways have answered, and Within bounds how long that
            // may take.
            await Task.Run(() =>
            {
                while (reached.Count < 2)
                {
                    reached.Add(balanced.Name(""));
                }
            }).Within();
            Assert.Equal(new[] { "G1", "G2" }, reached.Order());

            // B is stopped while a call from G1 is still held inside B. The pending call must fail
            // with a cancellation that names VirtualConnectionRemoved.
            var held = g1.Connections["B"].GetChannel<IPeer>().HoldAsync();
            await events.Wait("B holding");
            await b.StopAsync().Within();
            await events.Wait("G1 removed B");
            var gone = await Assert.ThrowsAnyAsync<OperationCanceledException>(() => held.Within());
            Assert.Contains(nameof(DisconnectedReason.VirtualConnectionRemoved), gone.Message);
            Assert.False(g1.Connections.ContainsKey("B"));
        }
    }
}
