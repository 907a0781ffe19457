/*
 * Tests the inter-gateway mesh with the gateway helpers. One test has a gateway leave and return
 * while a mesh monitor reports link counts. The other moves a gateway client of a load group from
 * a busy gateway to an idle one. Mesh-change counts are written to a channel so each change is
 * read in the order it happened.
 */
namespace Obrotro.Networking.WebSocket.Tests
{
    using System.Text;
    using System.Threading.Channels;

    using Obrotro.Networking.WebSocket.Core;
    using Obrotro.Networking.WebSocket.Hub;

    using Xunit;

    using static RpcHubGatewayTests;

    public class RpcHubMeshTests
    {
        /// <summary>
        /// The first gateway, with the smaller host id, leaves and returns (and wakes the second up
        /// to link to it again); the second's mesh monitor reports each change.
        /// </summary>
        [Fact]
        public async Task ALeavingAndReturningGatewayIsSeenByClientsAndTheMeshMonitor()
        {
            var ports = new[] { TestPorts.GetFreePort(), TestPorts.GetFreePort() };
            var peers = Peers(TestPorts.GetFreePort(), TestPorts.GetFreePort());
            var events = new Events();
            var links = Channel.CreateUnbounded<int>();
            var interGateway2 = RpcHubInterGateway.GetInterGatewayInstance(Guid.NewGuid().ToString("N"));
            // Every mesh change reports how many inter-gateway connections G2 has; the zero delays
            // make the monitor report at once.
            interGateway2.MeshChangedAsync += e => links.Writer.WriteAsync(e.InterGateway.ConnectionsCount).AsTask();
            var meshOptions = new RpcHubInterGatewayOptions { MeshMonitorEnabled = true, MeshMonitorInitialDelay = TimeSpan.Zero, MeshMonitorNodeAddedDelay = TimeSpan.Zero, MeshMonitorNodeRemovedDelay = TimeSpan.Zero };
            using var g2 = await StartGatewayAsync("G2", ports[1], peers[1].Uri.Port, events, peers, interGatewayOptions: meshOptions, interGateway: interGateway2);
            using var b = await StartGatewayClientAsync("B", events, ports[1]);
            // G2 starts alone, so its first report is zero links.
            Assert.Equal(0, await links.Reader.ReadAsync().AsTask().Within());

            // G1 has no using declaration because the test stops and disposes it partway through.
            var g1 = await StartGatewayAsync("G1", ports[0], peers[0].Uri.Port, events, peers);
            await events.Wait("B added G1 True");
            Assert.Equal(1, await links.Reader.ReadAsync().AsTask().Within());

            await g1.StopAsync().Within();
            g1.Dispose();
            await events.Wait("B removed G1");
            Assert.False(b.Connections.ContainsKey("G1"));
            Assert.Equal(0, await links.Reader.ReadAsync().AsTask().Within());

            // Both names are forgotten, so the returning G1 has to be seen again in each
            // direction.
            events.Forget("B added G1 True");
            events.Forget("G1 added B True");
            // G1 comes back on the same ports under the same host id.
            using var g1Again = await StartGatewayAsync("G1", ports[0], peers[0].Uri.Port, events, peers);
            await events.Wait("B added G1 True");
            await events.Wait("G1 added B True");
            Assert.Equal("hi G1", b.GetChannelByHostId<IPeer>("G1").Name("hi "));
            Assert.Equal(1, await links.Reader.ReadAsync().AsTask().Within());
        }

        /// <summary>
        /// Three gateway clients of one group on the first gateway, none on the second: once the
        /// first gateway's timer has run a rebalance interval (59 s at least), it asks one client
        /// to move, ten seconds later, to the less loaded gateway.
        /// </summary>
        [Fact]
        public async Task RebalancingMovesAGatewayClientOfAGroupToTheIdleGateway()
        {
            var ports = new[] { TestPorts.GetFreePort(), TestPorts.GetFreePort() };
            var peers = Peers(TestPorts.GetFreePort(), TestPorts.GetFreePort());
            var events = new Events();
            // Builds fresh options for each gateway. The "workers" group matches every connection,
            // and a rebalance request carries the client-facing URI of the target peer: port 0 for
            // G1, port 1 otherwise.
            RpcHubServerOptions ServerOptions() => new RpcHubServerOptions
            {
                RebalanceGroups = new[] { KeyValuePair.Create<string, Func<RpcHubConnection, bool>>("workers", c => true) },
                GetRebalanceRequestProperties = (client, peer) => new DynamicProperties { ["RemoteUri"] = TestPorts.WsUri(ports[peer.HostId == "G1" ? 0 : 1]).ToString() },
            };
            // The first gateway's timer ticks each minute, so a tick sees a rebalance interval elapsed.
            var minutely = new RpcHubInterGatewayOptions { CheckConnectionsIntervalSequencer = new FibonacciIntervalSequencer(TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60)) };
            // The instances are kept so the test can read each gateway's load summary afterwards.
            var interGateways = new[] { RpcHubInterGateway.GetInterGatewayInstance(Guid.NewGuid().ToString("N")), RpcHubInterGateway.GetInterGatewayInstance(Guid.NewGuid().ToString("N")) };
            // Only G1 gets the one-minute check interval; G2 uses its default.
            using var g1 = await StartGatewayAsync("G1", ports[0], peers[0].Uri.Port, events, peers, ServerOptions(), minutely, interGateways[0]);
            using var g2 = await StartGatewayAsync("G2", ports[1], peers[1].Uri.Port, events, peers, ServerOptions(), interGateway: interGateways[1]);
            var moved = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var clients = new List<RpcHubClient>();
            foreach (var name in new[] { "C1", "C2", "C3" })
            {
                // All three clients start on G1, so G1 carries all of the group's load.
                var client = await StartGatewayClientAsync(name, events, ports[0]);
                // Reconnects one second after the move request drops a client's link.
                client.ClientDisconnectedAsync += e =>
                {
                    e.ScheduleReconnectIn = TimeSpan.FromSeconds(1);
                    return Task.CompletedTask;
                };
                // A client that moved to G2 sees G1 added as a virtual connection. TrySetResult
                // keeps only the first client to report it.
                client.VirtualConnectionsAdded += (s, e) =>
                {
                    if (e.Connections.Any(c => c.HostId == "G1"))
                    {
                        moved.TrySetResult(name);
                    }
                };
                clients.Add(client);
            }
            try
            {
                // The 120-second limit covers the interval of at least 59 seconds plus the
                // ten-second delay before the move.
                var mover = await moved.Task.WaitAsync(TimeSpan.FromSeconds(120));
                Assert.True(g2.Connections[mover].IsGatewayClient);
                Assert.Equal(2, g1.Connections.Values.Count(c => c.IsGatewayClient));

                // Each gateway reports its own live load; a peer's comes with the next link check.
                int Load(RpcHubInterGateway interGateway) => interGateway.GetLoadSummary(new StringBuilder(), out _, out _, out _).Single(s => s.Key == interGateway.HostId).Value.Single(l => l.Key == "workers").Value;
                // Polls until the counts settle at two on G1 and one on G2, since a peer's count
                // arrives only with the next link check.
                Assert.True(SpinWait.SpinUntil(() => Load(interGateways[0]) == 2 && Load(interGateways[1]) == 1, TestPorts.Timeout));
                interGateways[0].GetLoadSummary(new StringBuilder(), out var totalPeers, out _, out _);
                Assert.Equal(2, totalPeers);
            }
            finally
            {
                // The clients live in a list rather than in using declarations, so they are
                // disposed here even if an assertion fails.
                clients.ForEach(c => c.Dispose());
            }
        }
    }
}
