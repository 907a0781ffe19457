using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Gateway side of the mesh, sharing the owner hub server's connections. Each pair of peers
    /// ends up with one link, opened by the peer with the larger host id as a client towards the
    /// one with the smaller host id. Peers with a larger host id are woken up so that they connect
    /// to us.
    /// </summary>
    public class RpcHubInterGateway : RpcHubServer
    {
        // Description used when rejecting a wake-up call from a peer, also used to recognize such a rejection from a peer.
        private const string RpcGatewayServerAcceptConnectionRejectedDescription = "Gateway peer resolved as client instead.";

        // The RpcHubServer that owns this special server instance that supports inter gateway communication
        private RpcHubServer m_ownerRpcHubServer;

        // Options ---
        private RpcHubInterGatewayOptions m_interGatewayOptions;

        // Look at the options for virtual support description
        internal bool m_virtualsEnabled;

        // Rebalance data ---
        private DateTime m_lastRebalance;
        private string m_lastRebalanceHostId;
        private string m_loadSummaryString;

        // Inter gateway mesh monitor, must be disposed on Stop
        private MeshMonitor m_meshMonitor;

        // Always use this field in Connected call-backs to update the Load
        internal readonly ConcurrentDictionary<string, int> m_connectedClientsByGroup = new ConcurrentDictionary<string, int>();

        public RpcHubInterGatewayOptions Options
        {
            get => m_interGatewayOptions;
            // One assignment keeps the client, server and inter gateway option fields pointing at
            // the same instance. Coercions made later through Options therefore reach both the
            // client side and the server side.
            protected set => m_clientOptions = m_serverOptions = m_interGatewayOptions = value;
        }

        public RpcHubServer HubServer => m_ownerRpcHubServer;

        /// <summary>
        /// Builds a per-host load snapshot with peers' last reported loads plus our own live
        /// counts. Example: one peer reports {g:3} and we hold {g:2}, giving totalPeers=2,
        /// totalClients=5 and countsByGroup {g:5}. A peer that has not reported yet (null) is left
        /// out of the list but still counts in totalPeers.
        /// </summary>
        public KeyValuePair<string, IEnumerable<KeyValuePair<string, int>>>[] GetLoadSummary(StringBuilder sb, out int totalPeers, out int totalClients, out IDictionary<string, int> countsByGroup)
        {
            List<KeyValuePair<string, IEnumerable<KeyValuePair<string, int>>>> loadByServer = new List<KeyValuePair<string, IEnumerable<KeyValuePair<string, int>>>>();
            SortedDictionary<string, int> totalLoadByGroup = new SortedDictionary<string, int>(StringComparer.Ordinal);
            int totalClientsCount = 0;

            // Warning: not atomic, however this is not important because the balancer is self correcting
            //          over time. What is important that:
            // 1) The completion wouldn't exception
            // 2) We don't hit access violations
            // 3) Things would settle down over time

            // Start describing the other servers
            RpcHubConnection[] servers = m_connections;
            foreach (RpcHubConnection server in servers)
            {
                KeyValuePair<string, int>[] peerLoadByGroup = server.GatewayClientsByGroup;
                if (peerLoadByGroup != null)
                {
                    loadByServer.Add(new KeyValuePair<string, IEnumerable<KeyValuePair<string, int>>>(server.HostId, peerLoadByGroup));

                    // Incremental
                    foreach (KeyValuePair<string, int> kv in peerLoadByGroup)
                    {
                        // Update global count
                        totalClientsCount += kv.Value;

                        // Update the specific group count summary
                        if (totalLoadByGroup.TryGetValue(kv.Key, out int currentCount))
                        {
                            totalLoadByGroup[kv.Key] = currentCount + kv.Value;
                        }
                        else
                        {
                            totalLoadByGroup[kv.Key] = kv.Value;
                        }
                    }
                }
            }

            // And then myself
            loadByServer.Add(new KeyValuePair<string, IEnumerable<KeyValuePair<string, int>>>(m_ownerRpcHubServer.HostId, m_connectedClientsByGroup));

            // Incremental
            foreach (KeyValuePair<string, int> kv in m_connectedClientsByGroup)
            {
                // Update global count
                totalClientsCount += kv.Value;

                // Update the specific group count summary
                if (totalLoadByGroup.TryGetValue(kv.Key, out int currentCount))
                {
                    totalLoadByGroup[kv.Key] = currentCount + kv.Value;
                }
                else
                {
                    totalLoadByGroup[kv.Key] = kv.Value;
                }
            }

            // The +1 is this gateway, which always takes part even with no groups.
            totalPeers = servers.Length + 1;
            totalClients = totalClientsCount;
            countsByGroup = totalLoadByGroup;
            // Only the returned array is sorted by host id. The text below is written in
            // collection order, peers first and this gateway last.
            KeyValuePair<string, IEnumerable<KeyValuePair<string, int>>>[] result = loadByServer.OrderBy<KeyValuePair<string, IEnumerable<KeyValuePair<string, int>>>, string>(i => i.Key).EnumerableToVector();

            foreach (KeyValuePair<string, IEnumerable<KeyValuePair<string, int>>> i in loadByServer)
            {
                sb.Append("   Server: '").Append(i.Key).AppendLine("' ");
                foreach (KeyValuePair<string, int> kv in i.Value)
                {
                    sb.Append("      Group: '").Append(kv.Key).Append("' , Load: ").AppendLine(kv.Value.ToString(CultureInfo.InvariantCulture));
                }
            }

            return result;
        }

        public string LoadSummaryString => m_loadSummaryString;

        public event AsyncEventHandler<RpcHubInterGatewayMeshChangedEventArgs> MeshChangedAsync;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RpcHubInterGateway GetInterGatewayInstance(string instanceName = "")
        {
            // One instance per instance name. The default name is shared by every caller that
            // omits it.
            return GetInstance<RpcHubInterGateway>(instanceName, () => new RpcHubInterGateway(instanceName));
        }

        protected RpcHubInterGateway(string instanceName)
            : base(instanceName)
        {
        }

        // Call this the start a RpcHubServer that can support inter gateway connectivity
        // A RpcHubServer is supported by default, however inter gateway functionality is optional , you
        // Spin up a RpcHubServer as per see RpcHubServer.StartServerAsync, then a RpcHubInterGateway will share resources with it
        protected internal virtual async Task StartInterGatewayAsync(RpcHubServer rpcHubServer, string hostId, RpcHubGetUrisToConnectTo getInterGatewayUris, RpcHubInterGatewayOptions interGatewayOptions)
        {
            if (rpcHubServer == null)
                throw new ArgumentNullException(nameof(rpcHubServer));
            if (getInterGatewayUris == null)
                throw new ArgumentNullException(nameof(getInterGatewayUris));
            if (hostId == null)
                throw new ArgumentNullException(nameof(hostId));

            using (Log.Hub.TraceEntryExit())
            {
                // A null options argument falls back to defaults, which are then coerced like
                // supplied ones.
                if (interGatewayOptions == null)
                    interGatewayOptions = RpcHubInterGatewayOptions.DefaultRpcHubInterGatewayOptions();

                // Initialize Options
                Options = interGatewayOptions;

                // Ensure for inter gateway usage
                if (interGatewayOptions.MaxBaseUrisToConnectTo != 0)
                {
                    interGatewayOptions.MaxBaseUrisToConnectTo = 0;
                    Log.Hub.TraceWarning("RpcHubInterGateway.StartInterGatewayAsync - Coerced MaxBaseUrisToConnectTo = 0 because it's the only value supported by RpcHubInterGateway.");
                }
                if (!interGatewayOptions.BytesEnabled)
                {
                    interGatewayOptions.BytesEnabled = true;
                    Log.Hub.TraceWarning("RpcHubClient.StartInterGatewayAsync - Coerced BytesEnabled = True because it's needed for InterGateway functionality.");
                }

                // Make desired virtualsEnabled setting available at Inter Gateway level (accessible to all gateway clients and not only this rpc service)
                m_virtualsEnabled = interGatewayOptions.VirtualsEnabled;

                // Gain ownership over the RpcHubServer resources
                lock (ThisLock)
                {
                    if (m_ownerRpcHubServer != null && !ReferenceEquals(m_ownerRpcHubServer, rpcHubServer))
                        throw new InvalidOperationException("Already associated to a hub server.");
                    m_ownerRpcHubServer = rpcHubServer;
                }

                // Initialize local load array
                try
                {
                    if (rpcHubServer.Options.RebalanceGroups != null)
                    {
                        foreach (KeyValuePair<string, Func<RpcHubConnection, bool>> kv in rpcHubServer.Options.RebalanceGroups)
                        {
                            m_connectedClientsByGroup.TryAdd(kv.Key, 0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (IsDisposed)
                        return;
                    Log.Hub.TraceError("RpcHubInterGateway.StartInterGatewayAsync - Error initializing ConnectedClientsByGroup: {0}", ex);
                }

                // Register the inter gateway (IRpcInterGateway = late binding) service to the 1Way rpcs we already have
                AddProxies(new RpcProxy[]
                {
                    new RpcProxy<IRpcInterGateway> { m_serviceId = RpcInterGatewayServiceId }
                });
                AddServices(new RpcService[]
                {
                    new RpcService<IRpcInterGateway,RpcInterGatewayTarget>(rpcConnection => new RpcInterGatewayTarget(m_ownerRpcHubServer)) { m_serviceId = RpcInterGatewayServiceId }
                });

                // Initialize the starting set of URIs to connect to
                RpcHubUriInfo[] uriInfos;
                // A failing delegate at startup is not fatal. The retry loop later fetches the
                // list again when it is started with a null list.
                try
                {
                    uriInfos = (await getInterGatewayUris(null).ConfigureAwait(false)).ToVector();
                }
                catch (Exception ex)
                {
                    if (IsDisposed)
                        return;
                    Log.Hub.TraceError("RpcHubInterGateway.StartInterGatewayAsync - GetInterGatewayUris failed. Error: {0}", ex);
                    uriInfos = Array.Empty<RpcHubUriInfo>();
                }
                // Host ids drive the direction of every link, so a null id cannot be ordered and
                // startup stops.
                if (uriInfos.Any(uriInfo => uriInfo.HostId == null))
                    throw new InvalidOperationException("The getInterGatewayUris delegate returned invalid data.HostId are all required to be non-null.");

                // Install listeners for inter gateway "wake-up" calls, if not requested otherwise
                if (interGatewayOptions.ListenerThreads == 0)
                {
                    // Ensure minimum of 2 listeners , to avoid dead-locks
                    interGatewayOptions.ListenerThreads = Math.Max(2, Environment.ProcessorCount / 4);
                }
                await StartServerAsync(hostId, interGatewayOptions).ConfigureAwait(false);

                // Define Get URIs to connect to, restricted to the peers with a smaller host id
                RpcHubGetUrisToConnectTo rpcHubGetUrisToConnectTo = async (e) =>
                {
                    return (await getInterGatewayUris(null).ConfigureAwait(false)).Where(uriInfo => string.CompareOrdinal(uriInfo.HostId, hostId) < 0);
                };

                await StartClientAsync(hostId, rpcHubGetUrisToConnectTo, interGatewayOptions, interGatewayOptions.WaitForFirstClientRun).ConfigureAwait(false);

                // Immediately wake-up the peers with a larger host id, they connect to us as clients
                if (uriInfos.Length > 0)
                {
                    // Keys compare ignoring case, so host ids differing only in case count as one
                    // peer here.
                    ConcurrentDictionary<string, RpcHubUriInfo> wakeUpList = new ConcurrentDictionary<string, RpcHubUriInfo>(StringComparer.OrdinalIgnoreCase);
                    foreach (RpcHubUriInfo uriInfo in uriInfos.Where(uriInfo => string.CompareOrdinal(uriInfo.HostId, hostId) > 0))
                    {
                        wakeUpList.TryAdd(uriInfo.HostId, uriInfo);
                    }
                    // Start more attempts because the initial one did not reach all peers
                    if (await WakeUpPeersAsync(wakeUpList).ConfigureAwait(false))
                    {
                        Task.Factory.StartNew(() => RetryWakeUpPeersAsync(getInterGatewayUris, wakeUpList, 1), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                    }
                }
                else
                {
                    Task.Factory.StartNew(() => RetryWakeUpPeersAsync(getInterGatewayUris, null, 0), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                }

                // Start Mesh Monitor, Optional.
                if (Options.MeshMonitorEnabled)
                {
                    // The monitor field stays null until the delayed start completes. Connect and
                    // disconnect notifications arriving before then are skipped.
                    MeshMonitor.DelayedStart(this, Options.MeshMonitorInitialDelay, Options.MeshMonitorNodeAddedDelay, Options.MeshMonitorNodeRemovedDelay, Options.MeshMonitorMaxPostponement, meshMonitor =>
                    {
                        Interlocked.Exchange(ref m_meshMonitor, meshMonitor);
                    });
                }
            }
        }

        // Normally the first attempt to wakeup the (must be all) peers fails because they are not up yet, because we
        // don't align with the Inter Gateway Discovery's algorithm which ensures that they are up ... however a delay of
        // up to the health check is too long and we retry sooner , thus this helper method.
        private async Task RetryWakeUpPeersAsync(RpcHubGetUrisToConnectTo getInterGatewayUris, ConcurrentDictionary<string, RpcHubUriInfo> wakeUpList, int retryCount)
        {
            using (Log.Hub.TraceEntryExit())
            {
                FibonacciTimeSpan fibonacciTimeSpan = new FibonacciTimeSpan();
                while (true)
                {
                    // Start by delaying a while
                    await StaticThreadPoolDeferredScheduler.Instance.Delay(fibonacciTimeSpan.GetNext())
                        .ConfigureAwait(false);

                    // Next part is in try block , exception payload means we can continue to retry
                    try
                    {
                        // Must get the list
                        if (wakeUpList == null)
                        {
                            // Restrict to the uris with larger than my host id
                            IEnumerable<RpcHubUriInfo> uriInfos = await getInterGatewayUris(null)
                                .ConfigureAwait(false);

                            foreach (RpcHubUriInfo uriInfo in uriInfos.Where(uriInfo => string.CompareOrdinal(uriInfo.HostId, m_hostId) > 0))
                            {
                                if (wakeUpList == null)
                                    wakeUpList = new ConcurrentDictionary<string, RpcHubUriInfo>(StringComparer.OrdinalIgnoreCase);
                                wakeUpList.TryAdd(uriInfo.HostId, uriInfo);
                            }
                        }
                        // We must filter, because those could have changed at this point
                        else
                        {
                            // Remove all already connected
                            foreach (KeyValuePair<string, RpcHubConnection> kv in Connections)
                            {
                                wakeUpList.TryRemove(kv.Key, out RpcHubUriInfo _);
                            }
                        }

                        // The list being empty means every peer is connected or answered, so the
                        // task ends.
                        if (wakeUpList != null)
                        {
                            // All done
                            if (wakeUpList.IsEmpty)
                                return;

                            // If we fail, retry
                            if (!await WakeUpPeersAsync(wakeUpList)
                                .ConfigureAwait(false))
                                return;
                        }

                        // This is a finite retry loop
                        if (retryCount++ == 10)
                        {
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (IsDisposed)
                            return;

                        // If we have ran out of retries, we call it quits
                        if (retryCount++ == 35)
                        {
                            Log.Hub.TraceError("RpcHubInterGateway.RetryWakeUpPeersAsync - Last attempt {0} failed. Error: {1}", retryCount, ex);
                            return;
                        }

                        Log.Hub.TraceWarning("RpcHubInterGateway.RetryWakeUpPeersAsync - Attempt {0} failed. Ignoring error: {1}", retryCount, ex);
                    }
                }
            }
        }
        // Attempt to wake-up one or more peers can (sometimes must) we do this to ensure startup time connectivity
        // Note: !!! startup time only !!! we do not do this to daily operation (only when connection is lost)
        private async Task<bool> WakeUpPeersAsync(ConcurrentDictionary<string, RpcHubUriInfo> wakeUpList)
        {
            await Task.WhenAll(wakeUpList
                    .Select(async item =>
                    {
                        RpcHubUriInfo uriInfo = item.Value;
                        bool result = false;
                        Log.Hub.TraceEntry("RpcHubInterGateway.WakeUpPeersAsync - Attempt to wakeup: '{0}'", uriInfo.HostId);
                        try
                        {
                            // Unsuccessful attempts are dealt with individually
                            RpcConnection rpcConnection = null;
                            try
                            {
                                try
                                {
                                    // Can already be connected at this point through callback response channels, do a last minute check
                                    bool connected;
                                    // The link may already exist from the peer dialing us, and in
                                    // that case no wake-up call is sent.
                                    lock (ThisLock)
                                        connected = Connections.ContainsKey(uriInfo.HostId);

                                    if (!connected)
                                    {
                                        ConnectOptions connectOptions = new ConnectOptions
                                        {
                                            Proxy = DefaultWebProxy,
                                            TraceExceptions = false
                                        }.SetRequestHeader("X-RpcHub-HostId", m_hostId);
                                        // The connection goes through the owner's server-side RPC
                                        // object cast as a client, with our host id in a header.
                                        // The peer sees our smaller id and rejects the connection,
                                        // which is the expected answer.
                                        rpcConnection = await ((RpcClient)m_rpcServer).ConnectAsync(uriInfo.Uri, connectOptions, Constants.TimeSpanTenSeconds).ConfigureAwait(false);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Recognize the peer's rejection of the wake-up call (HTTP 409), it resolved us as its client
                                    if (ex is ConnectionRejectedException rejectedException && rejectedException.HResult == -2146233088 &&
                                            rejectedException.Message == RpcGatewayServerAcceptConnectionRejectedDescription &&
                                            rejectedException.InnerException is System.Net.WebSockets.WebSocketException wsException && wsException.HResult == -2147467259 && wsException.WebSocketErrorCode == System.Net.WebSockets.WebSocketError.Success &&
                                            wsException.InnerException is WebException webException && webException.HResult == -2146233079 && webException.Message.Contains("(409)"))
                                    {
                                        result = true;

                                        // Stop retrying once we get a for sure reason we should give up
                                        wakeUpList.TryRemove(uriInfo.HostId, out RpcHubUriInfo _);
                                    }
                                    else if (IsDisposed)
                                    {
                                        return;
                                    }
                                }
                            }
                            finally
                            {
                                // Any connection that did open is closed straight away, because
                                // the wake-up call only needs to reach the peer.
                                if (rpcConnection != null)
                                    await rpcConnection.DisconnectAsync().ConfigureAwait(false);
                            }
                        }
                        finally
                        {
                            Log.Hub.TraceExit("RpcHubInterGateway.WakeUpPeersAsync - Attempt to wakeup: '{0}'. Succeeded={1}", uriInfo.HostId, result);
                        }
                    })
                    .ToArray())
                .ConfigureAwait(false);

            // if still we need to have another attempt, return true
            return !wakeUpList.IsEmpty;
        }

        // Normally (attemmpted) callbacks (inter gateway cut-through response channels only not extra redelivery attempts) are the first to appear to not exist anymore, then
        // the more careful request/reply attempts will find out that certain gateways are not online anymore and will also fail. This is rare during healthy operation
        // and will sort itself out with exception shedding as not too many forwards should occur in that case. (especially when rebalancing is enabled)
        internal void SendUpdatesForNewGatewayClient(RpcHubConnection newGatewayClientConnection, long serverConnectionsRevision)
        {
            if (!m_virtualsEnabled)
                return;

            // Create the body payload to reproduce the server's Virtual Connections state
            RpcHubConnection[] snapConnections = m_connections;
            long connectionsRevision;
            // Optimize for first connect (typical when rebalancing is active)
            lock (ThisLock)
            {
                // With no peers there is nothing to replay, and peers are not notified of the new
                // client either.
                if (snapConnections.Length == 0)
                    return;
                connectionsRevision = m_connectionsRevision;
            }

            RpcInterGatewayVirtualConnectionInfo[] added = new RpcInterGatewayVirtualConnectionInfo[snapConnections.Length];
            for (int i = 0; i < snapConnections.Length; i++)
            {
                RpcHubConnection connection = snapConnections[i];
                added[i] = new RpcInterGatewayVirtualConnectionInfo(connection.HostId, connection.ConnectionId, connection.RpcHubVersion.ToString(), connection.ConnectSequence, connection.ConnectTime);
            }
            RpcGatewayClientUpdateConnectionsRequest request = new RpcGatewayClientUpdateConnectionsRequest
            {
                Revision = connectionsRevision,
                Added = added
            };

            // The connection list is only written out when there are 100 connections or fewer, and
            // it is only tagged as an event when there are 10 or fewer. This keeps large meshes
            // from producing huge trace lines.
            if (snapConnections.Length <= 100)
            {
                Log.Hub.TraceVerbose(new TC(m_tcms).Add(snapConnections.Length <= 10, "*Event"), "RpcHubServer.SendUpdatesForNewGatewayClient - Updating gateway client: [{0}] with Added: {1} Connection(s): {2},\nConnectionsRevision={3}", newGatewayClientConnection, snapConnections.Length, "\n{\n   " + string.Join(",\n   ", snapConnections.Select(c => "[" + c + "]")) + "\n}", connectionsRevision);
            }
            else
            {
                Log.Hub.TraceVerbose("RpcHubServer.SendUpdatesForNewGatewayClient - Updating gateway client: [{0}] with Added: {1} Connection(s), ConnectionsRevision={2}", newGatewayClientConnection, snapConnections.Length, connectionsRevision);
            }

            // Send to client the payload ( a tailored one with Added only)
            IRpcGatewayClient gatewayClientProxy = newGatewayClientConnection.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId);
            gatewayClientProxy.UpdateConnectionsOneWay(request);

            // Build a delta message from the new connection
            RpcInterGatewayVirtualConnectionInfo connectionInfo = new RpcInterGatewayVirtualConnectionInfo(newGatewayClientConnection.HostId, newGatewayClientConnection.ConnectionId, newGatewayClientConnection.RpcHubVersion.ToString(), newGatewayClientConnection.ConnectSequence, newGatewayClientConnection.ConnectTime);

            // Apply replication filter if one was provided
            if (newGatewayClientConnection.HasProperties && m_interGatewayOptions.ConnectionPropertiesPropagationFilter != null)
            {
                try
                {
                    // Note: Don't propagate '*' prefixed connection properties, they are server instance specific
                    connectionInfo.ConnectionProperties = newGatewayClientConnection.Properties.Where(i => i.Key[0] != '*' && m_interGatewayOptions.ConnectionPropertiesPropagationFilter(i))
                        .EnumerableToVector();
                    if (!connectionInfo.ConnectionProperties.Any())
                        connectionInfo.ConnectionProperties = null;
                }
                catch (Exception ex)
                {
                    // A throwing filter is only logged, and the delta is still sent without the
                    // filtered properties.
                    Log.Hub.TraceError("RpcHubServer.SendUpdatesForNewGatewayClient - ConnectionPropertiesPropagationFilter failed. Error: {0}", ex);
                }
            }
            // Create the new delta message to send to the peers
            RpcInterGatewayUpdateConnectionsRequest intergatewayPayload = new RpcInterGatewayUpdateConnectionsRequest
            {
                Revision = serverConnectionsRevision,
                Added = new [] { connectionInfo }
            };

            // Notify the peers, one by one
            ForEachConnectionOneWay(peerConnection =>
            {
                Log.Hub.TraceVerbose(new TC(m_tcms).Add("*Event"), "RpcHubServer.SendUpdatesForNewGatewayClient - Updating peer: [{0}] with Added: [{1}], ConnectionsRevision={2}", peerConnection, newGatewayClientConnection, serverConnectionsRevision);
                IRpcInterGateway interGatewayProxy = peerConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId);
                interGatewayProxy.UpdateConnectionsOneWay(intergatewayPayload);
            });
        }

        // Provides aggregate information on group loads
        protected override async Task OnSequencedTimerAsync(SequencedTimerEventArgs e)
        {
            try
            {
                await base.OnSequencedTimerAsync(e)
                    .ConfigureAwait(false);

                // Give an idea about the heartbeat of the Rebalance algorithm
                TimeSpan elapsedSinceSequenceStart = e.ElapsedSinceSequenceStart;
                Log.Hub.TraceInformation("RpcHubInterGateway.OnSequencedTimerAsync - ElapsedSinceSequenceStart={0}", elapsedSinceSequenceStart .TotalSeconds);

                // Only with rebalance groups, and no load report right after a rebalance
                if (m_ownerRpcHubServer.Options.RebalanceGroups == null || ((elapsedSinceSequenceStart >= m_ownerRpcHubServer.Options.RebalanceInterval) && m_ownerRpcHubServer.RebalanceGatewayClients()))
                {
                    return;
                }

                // Let the Timer manage the load reporting
                StringBuilder sb = ThreadStaticStringBuilder.Acquire();
                KeyValuePair<string, IEnumerable<KeyValuePair<string, int>>>[] loadByServer = GetLoadSummary(sb, out int totalPeers, out int totalClients, out IDictionary<string, int> countsByGroup);
                string serverLoadSummary = sb.ReleaseToString();
                // The summary is stored only when its text changes. It is raised as an event only
                // when this gateway is alone or sorts first by host id, so one gateway in the mesh
                // reports each change.
                Log.Hub.TraceVerbose(new TC(m_tcms).Add(tc => { if (!string.Equals(serverLoadSummary, m_loadSummaryString)) { m_loadSummaryString = serverLoadSummary; if (totalPeers == 1 || loadByServer[0].Key == HostId) tc.Add("*Event"); } foreach (KeyValuePair<string, int> kv in countsByGroup) tc.Add(kv.Key, kv.Value.ToString(CultureInfo.InvariantCulture)); }).Add("EventName", "LoadSummary").Add("TotalPeers", totalPeers).Add("TotalClients", totalClients), "RpcHubServer.OnSequencedTimerAsync - Load summary: \n" + serverLoadSummary);
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                    Log.Hub.TraceError("RpcHubInterGateway.OnSequencedTimerAsync - Error: {0}", ex);
            }
        }

        #region Overrides

        protected override async Task OnClientConnectingAsync(RpcHubClientConnectingEventArgs eventArgs)
        {
            using (Log.HubDebug.TraceEntryExit())
            {
                await base.OnClientConnectingAsync(eventArgs)
                    .ConfigureAwait(false);
            }
        }
        protected override async Task OnClientConnectingFailedAsync(RpcHubClientConnectingFailedEventArgs eventArgs)
        {
            using (Log.HubDebug.TraceEntryExit())
            {
                await base.OnClientConnectingFailedAsync(eventArgs)
                    .ConfigureAwait(false);
            }
        }
        protected override async Task OnClientConnectionAcceptedAsync(RpcHubClientConnectionAcceptedEventArgs eventArgs)
        {
            using (Log.HubDebug.TraceEntryExit())
            {
                await base.OnClientConnectionAcceptedAsync(eventArgs)
                    .ConfigureAwait(false);
            }
        }
        /// <summary>
        /// The base handler runs first, so the connection is registered before gateway clients hear
        /// about the peer's virtual server. Each step catches its own errors, so one failure does
        /// not skip the others.
        /// </summary>
        protected override async Task OnClientConnectedAsync(RpcHubClientConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit())
            {
                try
                {
                    await base.OnClientConnectedAsync(eventArgs)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError("RpcHubInterGateway.OnClientConnectedAsync - Error: {0}", ex);
                }
                try
                {
                    // Tell all gateway clients about the virtual server of the new peer
                    m_ownerRpcHubServer.MulticastAddedVirtualServerToAllGatewayClients(eventArgs.Connection);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError("RpcHubInterGateway.OnClientConnectedAsync - Error: {0}", ex);
                }
                if (m_meshMonitor != null)
                {
                    try
                    {
                        // Notify Mesh Monitor candidate node added
                        m_meshMonitor.NodeAdded();
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                            Log.Hub.TraceError("RpcHubInterGateway.OnClientConnectedAsync - Error: {0}", ex);
                    }
                }
            }
        }
        /// <summary>
        /// The order is reversed from connect: gateway clients drop the peer's virtual connections
        /// first, and then the base handler removes the connection.
        /// </summary>
        protected override async Task OnClientDisconnectedAsync(RpcHubClientDisconnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit())
            {
                try
                {
                    // We could have had Virtual Connections hosted by that peer
                    m_ownerRpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients(eventArgs.Connection);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError("RpcHubInterGateway.OnClientDisconnectedAsync - Error: {0}", ex);
                }
                try
                {
                    await base.OnClientDisconnectedAsync(eventArgs)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError("RpcHubInterGateway.OnClientDisconnectedAsync - Error: {0}", ex);
                }

                if (m_meshMonitor != null)
                {
                    // Notify Mesh Monitor candidate node removed
                    try
                    {
                        m_meshMonitor.NodeRemoved();
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                            Log.Hub.TraceError("RpcHubInterGateway.OnClientDisconnectedAsync - Error: {0}", ex);
                    }
                }
            }
        }

        protected internal virtual async Task OnMeshChangedAsync(RpcHubInterGatewayMeshChangedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit())
            {
                try
                {
                    AsyncEventHandler<RpcHubInterGatewayMeshChangedEventArgs> @event = MeshChangedAsync;
                    if (@event != null)
                    {
                        await @event.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError("RpcHubServer.OnMeshChanged - Error: {0}", ex);
                }
            }
        }

        /// <summary>
        /// This is the other half of the wake-up handshake. The check compares host ids by
        /// ordinal order, as the dialing side does when it selects peers.
        /// </summary>
        protected override async Task OnServerAcceptConnectionAsync(RpcHubServerAcceptConnectionEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit())
            {
                // A peer with a smaller host id connecting to us is a wake-up call: we are the client side towards that peer
                if (string.CompareOrdinal(eventArgs.HostId, m_hostId) < 0)
                {
                    // Reject the connection, our own client connects to that peer instead
                    eventArgs.Reject((int)HttpStatusCode.Conflict, RpcGatewayServerAcceptConnectionRejectedDescription);
                    Log.Hub.TraceInformation("RpcHubClient.OnServerAcceptConnectionAsync - Wakeup call received (from '{0}' to '{1}')", eventArgs.HostId, m_hostId);

                    // Attempt to proceed with an early connect, schedule an immediate timer tick
                    await m_sequencedTimer.ScheduleInAsync(TimeSpan.Zero, true, true).ConfigureAwait(false);
                }
                else
                {
                    // Normal server accept completion
                    await base.OnServerAcceptConnectionAsync(eventArgs).ConfigureAwait(false);
                }
            }
        }
        protected override async Task OnServerConnectingAsync(RpcHubServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit())
            {
                await base.OnServerConnectingAsync(eventArgs)
                    .ConfigureAwait(false);
            }
        }
        protected override async Task OnServerConnectedAsync(RpcHubServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit())
            {
                try
                {
                    await base.OnServerConnectedAsync(eventArgs)
                        .ConfigureAwait(false);

                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError("RpcHubInterGateway.OnServerConnectedAsync - Error: {0}", ex);
                }
                try
                {
                    // Tell all gateway clients about the virtual server of the new peer
                    m_ownerRpcHubServer.MulticastAddedVirtualServerToAllGatewayClients(eventArgs.Connection);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError("RpcHubInterGateway.OnServerConnectedAsync - Error: {0}", ex);
                }
                if (m_meshMonitor != null)
                {
                    // Notify Mesh Monitor candidate node added
                    try
                    {
                        m_meshMonitor.NodeAdded();
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                            Log.Hub.TraceError("RpcHubInterGateway.OnServerConnectedAsync - Error: {0}", ex);
                    }
                }
            }
        }
        protected override async Task OnServerDisconnectedAsync(RpcHubServerDisconnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit())
            {
                try
                {
                    // We could have had Virtual Connections hosted by that peer
                    m_ownerRpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients(eventArgs.Connection);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError("RpcHubInterGateway.OnServerDisconnectedAsync - Error: {0}", ex);
                }
                try
                {
                    await base.OnServerDisconnectedAsync(eventArgs)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError("RpcHubInterGateway.OnServerDisconnectedAsync - Error: {0}", ex);
                }
                if (m_meshMonitor != null)
                {
                    // Notify Mesh Monitor candidate node removed
                    try
                    {
                        m_meshMonitor.NodeRemoved();
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                            Log.Hub.TraceError("RpcHubInterGateway.OnServerDisconnectedAsync - Error: {0}", ex);
                    }
                }
            }
        }

        protected override RpcClient CreateInternalRpcClient()
        {
            return new InterGatewayRpcClient(this, m_rpcOptions);
        }

        internal override RpcHubServer.InternalRpcServer CreateInternalRpcServer()
        {
            return new InterGatewayRpcServer(this, m_rpcOptions);
        }

        /// <summary>
        /// The client-side transport for peers. Forwarded messages are resolved against the owner
        /// server's connections, not against this gateway's own ones.
        /// </summary>
        private sealed class InterGatewayRpcClient : RpcHubClient.InternalRpcClient
        {
            private readonly RpcHubInterGateway m_rpcHubInterGateway;
            private ConcurrentDictionary<string, RpcConnection> m_rpcServerConnections;

            public InterGatewayRpcClient(RpcHubClient rpcHubInterGateway, RpcOptions rpcOptions)
                : base(rpcHubInterGateway, rpcOptions)
            {
                m_rpcHubInterGateway = (RpcHubInterGateway)rpcHubInterGateway;

                RpcServer rpcServer = m_rpcHubInterGateway.m_ownerRpcHubServer.m_rpcServer;
                // If the owner server stops, the cached dictionary reference is replaced with the
                // server's current one. The CompareExchange below only sets it when it has not
                // been set yet, so a value already stored by the handler is not overwritten.
                rpcServer.StoppedAsync += e =>
                {
                    Interlocked.Exchange(ref m_rpcServerConnections, rpcServer.m_connections);
                    return Task.CompletedTask;
                };
                Interlocked.CompareExchange(ref m_rpcServerConnections, rpcServer.m_connections, null);
            }

            internal override RpcWebSocketTransport CreateTransport(System.Net.WebSockets.WebSocket webSocket)
            {
                return new RpcGatewayTransport(webSocket, m_options.m_sendMultipleAcks, m_sendQueueThreadPool);
            }

            internal override RpcConnection LookupConnectionForForwarding(string connectionId)
            {
                m_rpcServerConnections.TryGetValue(connectionId, out RpcConnection rpcConnection);
                return rpcConnection;
            }

            // Tell the peer gateway that the forwarded message's destination was not found here
            internal override void HandleGatewayDestinationNotFound(RpcConnection rpcConnection, string destinationId)
            {
                m_rpcHubInterGateway.PropagateGatewayDestinationNotFound((RpcHubConnection)rpcConnection.Tag, destinationId);
            }
        }
        // Inter gateway server side, forwards to the connections of the owner server
        internal class InterGatewayRpcServer : RpcHubServer.InternalRpcServer
        {
            private readonly RpcHubInterGateway m_rpcHubInterGateway;
            private ConcurrentDictionary<string, RpcConnection> m_rpcServerConnections;

            public InterGatewayRpcServer(RpcHubServer rpcHubInterGateway, RpcOptions rpcOptions)
                : base(rpcHubInterGateway, rpcOptions)
            {
                m_rpcHubInterGateway = (RpcHubInterGateway)rpcHubInterGateway;

                RpcServer rpcServer = m_rpcHubInterGateway.m_ownerRpcHubServer.m_rpcServer;
                rpcServer.StoppedAsync += e =>
                {
                    Interlocked.Exchange(ref m_rpcServerConnections, rpcServer.m_connections);
                    return Task.CompletedTask;
                };
                Interlocked.CompareExchange(ref m_rpcServerConnections, rpcServer.m_connections, null);
            }

            internal override RpcWebSocketTransport CreateTransport(System.Net.WebSockets.WebSocket webSocket)
            {
                return new RpcGatewayTransport(webSocket, m_options.m_sendMultipleAcks, m_sendQueueThreadPool);
            }

            internal override RpcConnection LookupConnectionForForwarding(string connectionId)
            {
                m_rpcServerConnections.TryGetValue(connectionId, out RpcConnection rpcConnection);
                return rpcConnection;
            }

            internal override void HandleGatewayDestinationNotFound(RpcConnection rpcConnection, string destinationId)
            {
                m_rpcHubInterGateway.PropagateGatewayDestinationNotFound((RpcHubConnection)rpcConnection.Tag, destinationId);
            }
        }

        #endregion
        /// <summary>
        /// A new target is created for each connection by the service factory. The peer connection
        /// is captured when Connected is called, and every one-way call below attributes its
        /// request to that peer.
        /// </summary>
        private sealed class RpcInterGatewayTarget : IRpcInterGateway, IRpcClientService, IRpcServerService
        {
            private readonly RpcHubServer m_rpcHubServer;
            private RpcHubConnection m_rpcHubConnection;

            public RpcInterGatewayTarget(RpcHubServer rpcHubServer)
            {
                m_rpcHubServer = rpcHubServer;
            }

            void IRpcClientService.Connected(RpcService rpcService, RpcClientConnectedEventArgs eventArgs)
            {
                if (rpcService == null)
                    throw new ArgumentNullException(nameof(rpcService));
                if (eventArgs == null)
                    throw new ArgumentNullException(nameof(eventArgs));
                m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
            }

            void IRpcServerService.Connected(RpcService rpcService, RpcServerConnectedEventArgs eventArgs)
            {
                if (rpcService == null)
                    throw new ArgumentNullException(nameof(rpcService));
                if (eventArgs == null)
                    throw new ArgumentNullException(nameof(eventArgs));
                m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
            }

            // OW Rpcs

            // Hand over to the owner RpcHubServer's reaction to this notify call
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcInterGateway.UpdateConnectionsOneWay(RpcInterGatewayUpdateConnectionsRequest request)
            {
                m_rpcHubServer.UpdateVirtualConnections(m_rpcHubServer.m_rpcServer, false, m_rpcHubConnection, request);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcInterGateway.DispatchFailedOneWay(RpcGatewayDispatchFailedRequest request)
            {
                m_rpcHubServer.OnServerDispatchFailed(m_rpcHubConnection, request.ConnectionId);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcInterGateway.ClientDispatchFailedOneWay(RpcGatewayDispatchFailedRequest request)
            {
                m_rpcHubServer.HandleClientDispatchFailed(m_rpcHubConnection, request.ConnectionId);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcInterGateway.BeforeRebalanceOneWay(RpcGatewayBeforeRebalanceRequest request)
            {
                m_rpcHubServer.m_interGateway.BeforeRebalanceOneWay(m_rpcHubConnection, request);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcInterGateway.ForwardFailedOneWay(RpcGatewayForwardFailedRequest request)
            {
                m_rpcHubServer.GatewayForwardFailed(m_rpcHubServer.m_rpcServer, m_rpcHubConnection, request);
            }
        }
        // Forwarding failed to server (dest unreachable), notify the peer
        internal override void HandleForwardTargetNotFound(RpcHubConnection rpcHubConnection, string destinationId)
        {
            using (Log.Hub.TraceEntryExit("RpcHubInterGateway.HandleForwardTargetNotFound - For: [{0}]", rpcHubConnection))
            {
                try
                {
                    IRpcInterGateway interGatewayAdapter = rpcHubConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId);
                    interGatewayAdapter.ForwardFailedOneWay(new RpcGatewayForwardFailedRequest { ConnectionId = destinationId });
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError("RpcHubInterGateway.HandleForwardTargetNotFound - Error: {0}", ex);
                }
            }
        }

        // In some race condition cleanup conditions we can find out that a message wasn't delivered because the reply channel on the other end is unavailable anymore
        // this function propagates this knowledge to the other gateway that attempted the original message forwarding.
        internal void PropagateGatewayDestinationNotFound(RpcHubConnection interGatewayConnection, string connectionId)
        {
            using (Log.Hub.TraceEntryExit("RpcHubInterGateway.PropagateGatewayDestinationNotFound - From: [{0}], ConnectionId='{1}'", interGatewayConnection, connectionId))
            {
                try
                {
                    IRpcInterGateway interGatewayAdapter = interGatewayConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId);
                    interGatewayAdapter.DispatchFailedOneWay(new RpcGatewayDispatchFailedRequest { ConnectionId = connectionId });
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError("RpcHubInterGateway.PropagateGatewayDestinationNotFound - Error: {0}", ex);
                }
            }
        }

        // Propagate the knowledge of a client not being able to dispatch a message to us (inter gateway client sent it via a global cut-through forwarding route)
        internal void PropagateClientDispatchFailed(RpcHubConnection serverConnection, string connectionId)
        {
            using (Log.Hub.TraceEntryExit("RpcHubInterGateway.PropagateClientDispatchFailed - From: [{0}]", serverConnection))
            {
                try
                {
                    // Look up the peer connection among both the client and the server connections
                    if (m_rpcClient.m_connections.TryGetValue(connectionId, out RpcConnection rpcConnection) ||
                        m_rpcServer.m_connections.TryGetValue(connectionId, out rpcConnection))
                    {
                        IRpcInterGateway interGatewayAdapter = rpcConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId);
                        interGatewayAdapter.ClientDispatchFailedOneWay(new RpcGatewayDispatchFailedRequest { ConnectionId = serverConnection.ConnectionId });
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError("RpcHubInterGateway.PropagateClientDispatchFailed - Error: {0}", ex);
                }
            }
        }

        #region ClientServer methods
        /// <summary>
        /// <para>
        /// Called before calling CheckConnectionAsync.
        /// </para>
        /// <para>
        /// This class's implementation appends information about connected gateway clients to the request object.
        /// </para>
        /// </summary>
        /// <param name="request">The CheckConnectionAsync request object.</param>
        internal override void BeforeCallingCheckConnection(RpcHubCheckConnectionRequest request)
        {
            // Each health check carries our current per-group counts to the peer, which stores
            // them on its connection. Rebalancing and load reports rely on these counts, which are
            // only as fresh as the last check.
            request.GatewayClientsByGroup = m_connectedClientsByGroup.CollectionToVector();
        }
        /// <summary>
        /// <para>
        /// Called after calling CheckConnectionAsync.
        /// </para>
        /// <para>
        /// This class's implementation caches information about connected gateway clients on the
        /// client connection
        /// </para>
        /// </summary>
        /// <param name="rpcHubConnection">The client connection</param>
        /// <param name="reply">The CheckConnectionAsync reply object</param>
        internal override void AfterCallingCheckConnection(RpcHubConnection rpcHubConnection, RpcHubCheckConnectionReply reply)
        {
            rpcHubConnection.GatewayClientsByGroup = reply.GatewayClientsByGroup;
        }
        internal override Task HandleCheckConnectionAsync(RpcHubConnection rpcHubConnection, RpcHubCheckConnectionRequest request, RpcHubCheckConnectionReply reply)
        {
            // This is the server side of the same exchange: store the peer's counts and answer
            // with ours, so both ends get updated in one round trip.
            rpcHubConnection.GatewayClientsByGroup = request.GatewayClientsByGroup;
            reply.GatewayClientsByGroup = m_connectedClientsByGroup.CollectionToVector();
            return Task.CompletedTask;
        }

        #endregion

        #region Rebalance

        /// <summary>
        /// Sums one group across the peers' last reports and our live count. Example: peers report
        /// 3 and 5 and we hold 1, giving Total=9 and SmallestLoad=1. Peers without a report or
        /// without the group are skipped. Our own count (0 if the key is missing) is always
        /// compared, so SmallestLoad never exceeds our own load.
        /// </summary>
        internal (int Total, int SmallestLoad) GetTotalGatewayClients(string groupName)
        {
            Log.Hub.TraceEntry("RpcHubInterGateway.GetTotalGatewayClients - [GroupName={0}]", groupName);
            int peersTotalGatewayClients = 0;
            int smallestTotalGatewayClients = int.MaxValue;
            foreach (RpcHubConnection connection in m_connections)
            {
                KeyValuePair<string, int>[] loadByGroup = connection.GatewayClientsByGroup;
                if (loadByGroup != null)
                {
                    foreach (KeyValuePair<string, int> kv in loadByGroup)
                    {
                        if (kv.Key == groupName)
                        {
                            peersTotalGatewayClients += kv.Value;        // Add up to aggregate the global count
                            if (kv.Value < smallestTotalGatewayClients)
                                smallestTotalGatewayClients = kv.Value;// Find least loaded peer

                            Log.Hub.TraceVerbose("RpcHubInterGateway.GetTotalGatewayClients - [GroupName={0}, HostId='{1}, Load={2}, PeersTotal={3}, SmallestLoad={4}]", groupName, connection.HostId, kv.Value, peersTotalGatewayClients, smallestTotalGatewayClients);
                            break;
                        }
                    }
                }
            }

            // Add my own load
            m_connectedClientsByGroup.TryGetValue(groupName, out int thisTotalGatewayClients);
            int total = thisTotalGatewayClients + peersTotalGatewayClients;

            // Check smallest load peer including my self
            if (thisTotalGatewayClients < smallestTotalGatewayClients)
            {
                smallestTotalGatewayClients = thisTotalGatewayClients;
            }

            // Own load trace
            Log.Hub.TraceVerbose("RpcHubInterGateway.GetTotalGatewayClients - [GroupName={0}, HostId='{1}, Load={2}, PeersTotal={3}, SmallestLoad={4}]", groupName, m_hostId, thisTotalGatewayClients, total, smallestTotalGatewayClients);
            Log.Hub.TraceExit("RpcHubInterGateway.GetTotalGatewayClients - [GroupName={0}, Peers={1}, Mine={2}, Total={3}, SmallestLoad={4}]", groupName, peersTotalGatewayClients, thisTotalGatewayClients, total, smallestTotalGatewayClients);
            return (Total: total, SmallestLoad: smallestTotalGatewayClients);
        }

        /// <summary>
        /// Considers peers only, never this gateway. If no peer reports the group, the result is
        /// (null, int.MaxValue). The scan stops early at the first peer with zero load, because no
        /// value can be lower.
        /// </summary>
        internal KeyValuePair<string, int> GetLeastLoadedServer(string groupName)
        {
            Log.Hub.TraceEntry("RpcHubInterGateway.GetLeastLoadedServer - [GroupName={0}]", groupName);
            string leastLoadedHostId = null;
            int smallestTotalGatewayClients = int.MaxValue;
            foreach (RpcHubConnection connection in m_connections)
            {
                KeyValuePair<string, int>[] loadByGroup = connection.GatewayClientsByGroup;
                if (loadByGroup != null)
                {
                    foreach (KeyValuePair<string, int> kv in loadByGroup)
                    {
                        if (kv.Key == groupName)
                        {
                            if (kv.Value < smallestTotalGatewayClients)
                            {
                                smallestTotalGatewayClients = kv.Value;
                                leastLoadedHostId = connection.HostId;
                            }
                            Log.Hub.TraceVerbose("RpcHubInterGateway.GetLeastLoadedServer - [GroupName={0}, HostId='{1}, Load={2}, Min={3}]", groupName, connection.HostId, kv.Value, smallestTotalGatewayClients);
                            break;
                        }
                    }
                    // Best value
                    if (smallestTotalGatewayClients == 0)
                        break;
                }
            }
            Log.Hub.TraceExit("RpcHubInterGateway.GetLeastLoadedServer - [GroupName={0}, Result='{1}', Min={2}]", groupName, leastLoadedHostId, smallestTotalGatewayClients);
            return new KeyValuePair<string, int> (leastLoadedHostId, smallestTotalGatewayClients);
        }

        // It does no harm if partially completed (some records updated in peer)
        private void BeforeRebalanceOneWay(RpcHubConnection interGatewayConnection, RpcGatewayBeforeRebalanceRequest request)
        {
            try
            {
                lock (ThisLock)
                {
                    if (request.Timestamp > m_lastRebalance)
                    {
                        // Record the newer rebalance intent
                        m_lastRebalance = request.Timestamp;
                        m_lastRebalanceHostId = interGatewayConnection.HostId;

                        Log.Hub.TraceInformation("RpcHubInterGateway.BeforeRebalanceOneWay - Update [LastRebalance='{0}', LastRebalanceHostId={1}]", m_lastRebalance, m_lastRebalanceHostId);
                    }
                    else
                    {
                        Log.Hub.TraceInformation("RpcHubInterGateway.BeforeRebalanceOneWay - Keep [LastRebalance='{0}', LastRebalanceHostId={1}] Ignore request with [LastRebalance='{2}', LastRebalanceHostId={3}]", m_lastRebalance, m_lastRebalanceHostId, request.Timestamp, interGatewayConnection.HostId);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                    Log.Hub.TraceError("RpcHubInterGateway.BeforeRebalanceOneWay - From: [{0}]. Error: {1}", interGatewayConnection, ex);
            }
        }

        internal string AdvertiseRebalanceIntent()
        {
            DateTime timeStamp;
            lock (ThisLock)
            {
                timeStamp = DateTime.UtcNow;

                TimeSpan elapse = timeStamp - m_lastRebalance;
                if (elapse < m_ownerRpcHubServer.Options.RebalanceInterval)
                {
                    Log.Hub.TraceVerbose("RpcHubInterGateway.CanRebalance - Return: '{0}' because it advertised at {1} ({2} seconds ago)", m_lastRebalanceHostId, m_lastRebalance, elapse.TotalSeconds);
                    return m_lastRebalanceHostId;
                }

                // Immediately stake my claim for rebalancing lock
                m_lastRebalance = timeStamp;
                m_lastRebalanceHostId = m_ownerRpcHubServer.HostId;
            }

            foreach (RpcHubConnection connection in m_connections)
            {
                try
                {
                    Log.Hub.TraceVerbose("RpcHubInterGateway.CanRebalance - Advertising rebalance intent to: '{0}'", connection.HostId);
                    IRpcInterGateway proxy = connection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId);
                    proxy.BeforeRebalanceOneWay(new RpcGatewayBeforeRebalanceRequest{Timestamp = timeStamp});
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError("RpcHubInterGateway.AdvertiseRebalanceIntent - Error: {0}", ex);
                }
            }

            return null;
        }

        /// <summary>
        /// Measured from the last claim, whether ours or a peer's. With no claim ever made, this is
        /// the time since DateTime.MinValue.
        /// </summary>
        internal TimeSpan TimeElapsedSinceLastRebalance()
        {
            TimeSpan elapse;
            lock (ThisLock)
            {
                elapse = DateTime.UtcNow - m_lastRebalance;
            }
            Log.Hub.TraceVerbose("RpcHubInterGateway.CanRebalance - Return: {0}", elapse);
            return elapse;
        }

        /// <summary>
        /// Returns null only while the last recorded claim is ours. Otherwise it returns the
        /// claiming host id, which is null until any claim is made.
        /// </summary>
        internal string CanRebalance()
        {
            lock (ThisLock)
            {
                // Another peer advertised the last rebalance, it performs the rebalance
                if (m_ownerRpcHubServer.m_hostId != m_lastRebalanceHostId)
                {
                    Log.Hub.TraceVerbose("RpcHubInterGateway.CanRebalance - HostId='{0}' LastRebalanceHostId='{1}'", m_ownerRpcHubServer.m_hostId, m_lastRebalanceHostId);
                    return m_lastRebalanceHostId;
                }
                Log.Hub.TraceVerbose("RpcHubInterGateway.CanRebalance - Return null because LastRebalanceHostId='{0}' has not changed", m_lastRebalanceHostId);
            }
            return null;
        }

        #endregion

        /// <summary>
        /// The mesh monitor is swapped out before disposal, so it is disposed at most once. The
        /// base stop still runs if disposal throws, and all errors are thrown together at the end.
        /// </summary>
        protected override async Task InternalStopAsync(TimeSpan timeout)
        {
            using (Log.RpcDebug.TraceEntryExit())
            {
                TimeoutTracker timeoutTracker = new TimeoutTracker(timeout) { MinTimeLeft = Constants.TimeSpanOneSecond };

                List<Exception> errors = null;
                if (m_meshMonitor != null)
                {
                    MeshMonitor meshMonitor = Interlocked.Exchange(ref m_meshMonitor, null);
                    if (meshMonitor != null)
                    {
                        try
                        {
                            meshMonitor.Dispose();
                        }
                        catch (Exception ex)
                        {
                            if (errors == null)
                                errors = new List<Exception>();
                            errors.Add(ex);
                        }
                    }
                }

                try
                {
                    // Stop the base server and client within the time left
                    await base.InternalStopAsync(timeoutTracker.TimeLeft)
                        .ConfigureAwait(false);
                }
                catch (AggregateException aggregateException)
                {
                    if (errors == null)
                        throw;
                    errors.AddRange(aggregateException.InnerExceptions);
                }
                catch (Exception ex)
                {
                    if (errors == null)
                        errors = new List<Exception>();
                    errors.Add(ex);
                }

                if (errors != null)
                    throw errors.Count == 1 ? errors[0] : new AggregateException(errors);
            }
        }
    }
}
