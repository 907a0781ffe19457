/*
 * Handles the control requests a gateway sends to this hub client: changes to the set of virtual
 * connections, failures to forward or dispatch to a target server, and rebalancing to another
 * server. UpdateVirtualConnections runs under a lock on m_connectionsByHostId. It applies removals
 * first and then additions, and keeps that map and the owner's m_connections in step. It then
 * publishes a lock-free snapshot in m_connections and raises the removed and added events. Checks
 * for m_refCount reaching zero stop the work midway. Rebalance records a suggested server and then
 * blocks until the current gateway connection is disconnected.
 */
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Hub;
using Obrotro.Networking.WebSocket.Rpc;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Represents the client end of RPC connection
    /// </summary>
    public partial class RpcHubClient : IDisposable, IAsyncDisposable, IHaveRpcRequestReplyInspectors, IHaveRpcInspectorsCallerSide, IHaveRpcRequestOutInspector, IHaveRpcReplyInInspector, IHaveRpcInspectorsDispatchSide, IHaveRpcRequestInInspector, IHaveRpcReplyOutInspector
    {
        /// <summary>
        /// Called on both the Client and FrontEnd.  When updating the connections, use the base class so that type used for the connection (RpcServerRemote or RpcClientRemote) is preserved.
        /// </summary>
        internal void UpdateVirtualConnections(RpcClient rpcOwner, bool isClient, RpcHubConnection gatewayHubConnection, RpcHubGatewayUpdateConnectionsRequest request)
        {
            // The trace text lists every added and removed entry before anything changes; the
            // entry trace written here is paired with the exit trace in the finally block.
            var sb = ThreadStaticStringBuilder.Acquire("RpcHubClient.UpdateVirtualConnections - From: [").Append(gatewayHubConnection).Append(']');
            if (request.Added != null)
            {
                sb.Append(" \nAdded: {\n");
                foreach (var c in request.Added)
                    sb.Append("   [HostId=\"").Append(c.HostId).Append("\", ConnectionId=\"").Append(c.ConnectionId).Append("], \n");
                // Drops the three characters ", \n" that follow the last entry, so the closing
                // brace sits on its own line.
                sb.Length -= 3;
                sb.Append("\n}");
            }
            if (request.Removed != null)
            {
                sb.Append(" \nRemoved: {\n");
                foreach (var c in request.Removed)
                    sb.Append("   [HostId=\"").Append(c.HostId).Append("\", ConnectionId=\"").Append(c.ConnectionId).Append("], \n");
                sb.Length -= 3;
                sb.Append("\n}");
            }
            Obrotro.Networking.WebSocket.Tracing.Log.Hub.TraceEntry(new TC(m_tcms) { "*Event" }, ThreadStaticStringBuilder.ReleaseToString(sb));
            try
            {
                // This is the real transport connection to the gateway; every virtual connection
                // created below shares it through its own virtual transport.
                var rpcConnection = gatewayHubConnection.Connection;
                // Using a relative Uri so that requests on the virtual connection can be matched with the Rpc connection they came from.
                Uri requestUri = new Uri(rpcConnection.ConnectionId, UriKind.Relative);
                // Removals, additions, the snapshot and the events all happen inside this lock, so
                // concurrent updates cannot interleave and readers of the snapshot never see half
                // an update.
                lock (m_connectionsByHostId)
                {
                    List<RpcHubConnection> removed = null;
                    List<RpcHubConnection> added;
                    if (request.Removed != null)
                    {
                        removed = new List<RpcHubConnection>();
                        foreach (var c in request.Removed)
                        {
                            if (m_refCount == 0) // No need to check any other updates if the object is disconnected and disposed
                                return;
                            // An entry is removed only when its host id, connection id and request
                            // Uri all match. The Uri match means it arrived through this same
                            // gateway connection. An entry that was since replaced, or that came
                            // through another gateway, is left in place.
                            if (m_connectionsByHostId.TryGetValue(c.HostId, out var existingRpcHubConnection) && c.ConnectionId == existingRpcHubConnection.ConnectionId && requestUri == existingRpcHubConnection.RequestUri)
                            {
                                Hub.RpcHubConnection existingRpcHubConnection2;
                                m_connectionsByHostId.TryRemove(c.HostId, out existingRpcHubConnection2);
                                removed.Add(existingRpcHubConnection2);
                                Obrotro.Networking.WebSocket.Tracing.Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.UpdateVirtualConnections - Remove [{0}]", existingRpcHubConnection2);
                                // When rpcOwner is null, only the hub map is updated. The owner's
                                // collection is keyed by connection id, not host id.
                                if (rpcOwner != null && !rpcOwner.m_connections.TryRemove(c.ConnectionId, out var connection)) // will always remove (unless a user thread forced a removal)
                                {
                                    if (m_refCount == 0) // No need to check any other updates if the object is disconnected and disposed
                                        return;
                                    Obrotro.Networking.WebSocket.Tracing.Log.Hub.TraceWarning(new TC(m_tcms), "RpcHubClient.UpdateVirtualConnections - Remove [HostId '{0}', GatewayId='{1}', ConnectSequence={2}, ConnectTime={3}] successfully removed from Hub collection but it doesn't exist in Rpc collection", c.HostId, c.ConnectionId, c.ConnectSequence.ToString(CultureInfo.InvariantCulture), c.ConnectTime.ToString(CultureInfo.InvariantCulture));
                                }
                                // Task.Run starts the disconnect handling on the thread pool,
                                // outside this lock, and this method does not wait for it to
                                // finish.
                                Task.Run(() => { return existingRpcHubConnection.Connection.InternalDisconnectedAsync(DisconnectedReason.VirtualConnectionRemoved, null, null); });
                            }
                            else // Failed to remove connection from Hub collection, but may still exist in RpcClient collection
                            {
                                // In this branch the connection id is removed from the owner's
                                // collection only. No disconnect is started, and nothing goes into
                                // the removed list, so no removed event covers it.
                                if (rpcOwner != null && rpcOwner.m_connections.TryRemove(c.ConnectionId, out var connection))
                                {
                                    if (m_refCount == 0) // No need to check any other updates if the object is disconnected and disposed
                                        return;
                                    Obrotro.Networking.WebSocket.Tracing.Log.Hub.TraceWarning(new TC(m_tcms), "RpcHubClient.UpdateVirtualConnections - Remove [HostId '{0}', GatewayId='{1}', ConnectSequence={2}, ConnectTime={3}] was not found in Hub collection but was successfully removed from Rpc collection", c.HostId, c.ConnectionId, c.ConnectSequence.ToString(CultureInfo.InvariantCulture), c.ConnectTime.ToString(CultureInfo.InvariantCulture));
                                }
                            }
                        }
                    }
                    added = null;
                    // Additions need an owner to hold the new RpcConnection. Without one, added
                    // stays null and no added event is raised.
                    if (rpcOwner != null && request.Added != null)
                    {
                        bool canAdd = true;
                        // A gateway connection that is closing cannot carry traffic, so the whole
                        // Added list is rejected and only traced.
                        if (gatewayHubConnection.IsClosedOrClosing)
                        {
                            Obrotro.Networking.WebSocket.Tracing.Log.Hub.TraceWarning(new TC(m_tcms) { "*Event" }, "RpcHubClient.UpdateVirtualConnections - Not adding any virtual connections because calling Gateway connection: [{0}] is closed or closing. \nNot added: {{\n   {1}\n}}", gatewayHubConnection, string.Join(",\n   ", request.Added.Select(c => { return $"[{c?.ToString()}]"; })));
                            canAdd = false;
                        }
                        else if (m_isGatewayClient)
                        {
                            // On a gateway client, the calling gateway connection must be the
                            // exact object registered under its host id. Updates from a stale
                            // gateway connection that has since been superseded are rejected as a
                            // whole.
                            if (!m_connectionsByHostId.TryGetValue(gatewayHubConnection.HostId, out var gatewayHubConnectionInExistingCollection))
                            {
                                Obrotro.Networking.WebSocket.Tracing.Log.Hub.TraceWarning(new TC(m_tcms) { "*Event" }, "RpcHubClient.UpdateVirtualConnections - Not adding any virtual connections because GatewayClient connection: [{0}] cannot be looked up by HostId. \nNot added: {{\n   {1}\n}}", gatewayHubConnection, string.Join(",\n   ", request.Added.Select(c => { return $"[{c?.ToString()}]"; })));
                                canAdd = false;
                            }
                            else if (gatewayHubConnection != gatewayHubConnectionInExistingCollection)
                            {
                                // The comparison is by reference, so an equal-looking but distinct
                                // connection object still fails this check.
                                Obrotro.Networking.WebSocket.Tracing.Log.Hub.TraceWarning(new TC(m_tcms) { "*Event" }, "RpcHubClient.UpdateVirtualConnections - Not adding any virtual connections because the current GatewayClient connection: [{0}] (with Hashcode={1}) \nis not the same as the caller: [{2}] (with Hashcode={3}). \nNot added: {{\n   {4}\n}}", gatewayHubConnectionInExistingCollection, gatewayHubConnectionInExistingCollection.GetHashCode(), gatewayHubConnection, gatewayHubConnection.GetHashCode(), string.Join(",\n   ", request.Added.Select(c => { return $"[{c?.ToString()}]"; })));
                                canAdd = false;
                            }
                        }

                        if (canAdd)
                        {
                            added = new List<RpcHubConnection>();
                            foreach (var c in request.Added)
                            {
                                // Each added entry re-checks for disposal before doing any work.
                                if (m_refCount == 0) // No need to check any other updates if the object is disconnected and disposed
                                    return;

                                RpcHubConnection existingRpcHubConnection;
                                // An existing entry for the same host id that came through the
                                // same request Uri is replaced only if the incoming one is newer
                                // by sequence and time. One that came through a different Uri is
                                // replaced without that comparison.
                                if (m_connectionsByHostId.TryGetValue(c.HostId, out existingRpcHubConnection))
                                {
                                    // Check path
                                    if (requestUri == existingRpcHubConnection.RequestUri)
                                    {
                                        // Skip adding
                                        if (!IncomingConnectionIsNewer(c.HostId, existingRpcHubConnection.ConnectSequence, existingRpcHubConnection.ConnectTime, c.ConnectSequence, c.ConnectTime))
                                        {
                                            Obrotro.Networking.WebSocket.Tracing.Log.Hub.TraceWarning(new TC(m_tcms) { "*Event" }, "RpcHubClient.UpdateVirtualConnections - Not adding [HostId '{0}', GatewayId='{1}', ConnectSequence={2}, ConnectTime={3}] because existing connection [{4}] is newer", c.HostId, c.ConnectionId, c.ConnectSequence.ToString(CultureInfo.InvariantCulture), c.ConnectTime.ToString(CultureInfo.InvariantCulture), existingRpcHubConnection);
                                            continue;
                                        }
                                    }
                                }

                                // The virtual transport sends over the gateway connection; its
                                // header carries the virtual connection id so the gateway can
                                // route each frame.
                                var rpcVirtualTransport = new RpcVirtualTransport(rpcConnection);
                                rpcVirtualTransport.InitHeader(c.ConnectionId);
                                // A peer that reports no version is treated as 1.0. A malformed
                                // version string throws, and the outer catch then ends the update
                                // with no snapshot and no events.
                                var rpcHubVersion = new Version(c.RpcHubVersion ?? "1.0");
                                if (isClient && rpcHubVersion >= s_youngVirtualConnectionFlagVersion)
                                {
                                    // Mark the virtual connection as young and clear the mark after ten seconds
                                    rpcVirtualTransport.GatewayFlags |= 0x02;
                                    // 0xFD has every low-byte bit set except 0x02, so this clears
                                    // only the young flag and keeps any other gateway flags.
                                    StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(Rpc.Constants.TimeSpanTenSeconds, (state) => { rpcVirtualTransport.GatewayFlags &= 0xFD; });
                                }
                                // Tag links the RpcConnection back to its hub wrapper, so code
                                // holding either object can reach the other.
                                var rpcConn = new RpcConnection(rpcOwner, rpcConnection.BytesEnabled, isClient, c.ConnectionId, rpcVirtualTransport);
                                var rpcHubConnection = new RpcHubConnection(rpcHubVersion, this, rpcConn, c.HostId, requestUri, c.ConnectionProperties != null ? new DynamicProperties(c.ConnectionProperties) : null, c.ConnectSequence, c.ConnectTime);
                                rpcConn.Tag = rpcHubConnection;

                                Obrotro.Networking.WebSocket.Tracing.Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.UpdateVirtualConnections - Add [{0}]", rpcHubConnection);
                                // Both branches do the same work. The branch chooses client or
                                // server event args according to isClient, so each side sees its
                                // own connected event type.
                                if (isClient)
                                {
                                    var args = new RpcClientConnectedEventArgs(rpcConn);
                                    rpcConn.OnConnected(args);
                                    // The connection is put in the owner's collection only after
                                    // OnConnected has run.
                                    rpcOwner.m_connections.TryAdd(rpcConn.ConnectionId, rpcConn);
                                }
                                else
                                {
                                    var args = new RpcServerConnectedEventArgs(rpcConn);
                                    rpcConn.OnConnected(args);
                                    rpcOwner.m_connections.TryAdd(rpcConn.ConnectionId, rpcConn);
                                }
                                // A surviving existingRpcHubConnection means the new entry
                                // replaces it. The old one is marked with the revision from before
                                // this add, disconnected in the background, removed from the owner
                                // by its own connection id, and overwritten in the map.
                                if (existingRpcHubConnection != null)
                                {
                                    if (m_refCount == 0) // No need to check any other updates if the object is disconnected and disposed
                                        return;
                                    existingRpcHubConnection.MarkAsReplaced(rpcHubConnection, m_connectionsRevision);
                                    Obrotro.Networking.WebSocket.Tracing.Log.Hub.TraceWarning(new TC(m_tcms) { "*Event" }, "RpcHubClient.UpdateVirtualConnections - Add [HostId '{0}', GatewayId='{1}', ConnectSequence={2}, ConnectTime={3}] replacing existing connection: [{4}]", c.HostId, c.ConnectionId, c.ConnectSequence.ToString(CultureInfo.InvariantCulture), c.ConnectTime.ToString(CultureInfo.InvariantCulture), existingRpcHubConnection);
                                    Task.Run(() => { return existingRpcHubConnection.Connection.InternalDisconnectedAsync(DisconnectedReason.VirtualConnectionReplaced, null, null); });
                                    if (!rpcOwner.m_connections.TryRemove(existingRpcHubConnection.ConnectionId, out var connection)) // will always remove
                                    {
                                        if (m_refCount == 0) // No need to check any other updates if the object is disconnected and disposed
                                            return;
                                        Obrotro.Networking.WebSocket.Tracing.Log.Hub.TraceWarning(new TC(m_tcms) { "*Event" }, "RpcHubClient.UpdateVirtualConnections - Add: UNEXPECTED [HostId '{0}', GatewayId='{1}', ConnectSequence={2}, ConnectTime={3}] was not found in Rpc collection", c.HostId, c.ConnectionId, c.ConnectSequence.ToString(CultureInfo.InvariantCulture), c.ConnectTime.ToString(CultureInfo.InvariantCulture));
                                    }
                                    // The indexer overwrites the key, which is still present here;
                                    // TryAdd would leave the old value.
                                    m_connectionsByHostId[c.HostId] = rpcHubConnection;
                                }
                                else
                                {
                                    // With no existing entry, TryAdd adds it.
                                    m_connectionsByHostId.TryAdd(c.HostId, rpcHubConnection);
                                }

                                // The local revision grows once per connection actually added. For
                                // example, two accepted entries and one skipped as older raise it
                                // by two. It is separate from request.Revision, the value the
                                // events carry.
                                ++m_connectionsRevision;
                                added.Add(rpcHubConnection);
                            }
                        }
                    }
                    // The snapshot is rebuilt from the map after both steps, even if nothing
                    // changed. An early return on disposal skips both the snapshot and the events.
                    Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).EnumerableToVector()); // Keep a copy of the connections for fast lockless access on the worker threads.
                    if (removed != null && removed.Count > 0)
                    {
                        // Events are raised while the lock is still held, so handlers run before
                        // any other update can start.
                        OnVirtualConnectionsRemoved(new RpcHubVirtualConnectionsRemovedEventArgs(removed, request.Revision));
                    }
                    if (added != null && added.Count > 0)
                    {
                        OnVirtualConnectionsAdded(new RpcHubVirtualConnectionsAddedEventArgs(added, request.Revision));
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed here; they are traced only while the client is not
                // disposed, since errors during teardown are expected.
                if (!IsDisposed)
                    Obrotro.Networking.WebSocket.Tracing.Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.UpdateVirtualConnections - From: [{0}]. Error: {1}", gatewayHubConnection, ex);
            }
            finally
            {
                // Runs on every path, including the early returns for disposal, so each entry
                // trace gets a matching exit.
                Obrotro.Networking.WebSocket.Tracing.Log.Hub.TraceExit(new TC(m_tcms), "RpcHubClient.UpdateVirtualConnections - From: [{0}]", gatewayHubConnection);
            }
        }

        /// <summary>
        /// Called on the client when the gateway fails to forward a request to the target Server
        /// </summary>
        private void GatewayForwardFailed(RpcClient rpcOwner, RpcHubConnection gatewayHubConnection, RpcGatewayForwardFailedRequest request)
        {
            using (Obrotro.Networking.WebSocket.Tracing.Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.GatewayForwardFailed - From: [{0}]", gatewayHubConnection))
            {
                try
                {
                    // The factory gets the known hub connection, or null if none is found for the
                    // id, and builds the exception used to fail it. For null, the message falls
                    // back to the raw connection id.
                    FailVirtualConnection(rpcOwner, request.ConnectionId,
                            (RpcHubConnection rpcHubConnection) =>
                            {
                                return new RpcGatewayForwardTargetNotFoundException($"Gateway [HostId=\"{gatewayHubConnection.HostId}\", ConnectionId=\"{gatewayHubConnection.ConnectionId}\"] is no longer connected to the requested target Server for: [{((rpcHubConnection != null) ? rpcHubConnection.ToShortString() : $"ConnectionId=\"{request.ConnectionId}\"")}]");
                            });
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Obrotro.Networking.WebSocket.Tracing.Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.GatewayForwardFailed - From: [{0}]. Error: {1}", gatewayHubConnection, ex);
                }
            }
        }
        /// <summary>
        /// Called on the client when the inter-Gateway fails to dispatch a request to the target Server (not found)
        /// </summary>
        private void GatewayDispatchFailed(RpcClient rpcOwner, RpcHubConnection gatewayHubConnection, RpcGatewayDispatchFailedRequest request)
        {
            using (Obrotro.Networking.WebSocket.Tracing.Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.GatewayDispatchFailed - From: [{0}]", gatewayHubConnection))
            {
                try
                {
                    // Same flow as a forward failure. Here the gateway reached the inter-gateway,
                    // but the far side had no matching virtual connection.
                    FailVirtualConnection(rpcOwner, request.ConnectionId,
                            (RpcHubConnection rpcHubConnection) =>
                            {
                                // This message uses the full ToString of the hub connection, while
                                // the forward failure uses ToShortString.
                                return new RpcGatewayDispatchDestinationNotFoundException($"Gateway for: [{gatewayHubConnection}] successfully contacted the requested InterGateway, but there's no corresponding remote virtual connection for: [{((rpcHubConnection != null) ? rpcHubConnection.ToString() : $"ConnectionId=\"{request.ConnectionId}\"")}]");
                            });
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Obrotro.Networking.WebSocket.Tracing.Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.GatewayDispatchFailed - From: [{0}]. Error: {1}", gatewayHubConnection, ex);
                }
            }
        }

        /// <summary>
        /// Called on the client when the gateway connection is to be rebalanced to a different server
        /// </summary>
        private void Rebalance(RpcClient rpcOwner, RpcHubConnection gatewayHubConnection, RpcGatewayClientRebalanceRequest request)
        {
            try
            {
                // A null request throws into the outer catch, which only traces it, so the gateway
                // connection is not disconnected.
                if (request == null)
                    throw new ArgumentNullException(nameof(request));
                Uri suggestedUrl;
                // A resolver supplied in the client options replaces the built-in lookup. If it
                // throws, the method returns before disconnecting, so the current gateway
                // connection stays up.
                if (m_clientOptions.GetRebalanceSuggestedServerUrl != null)
                {
                    try
                    {
                        suggestedUrl = m_clientOptions.GetRebalanceSuggestedServerUrl(m_serversList, request.SuggestedServer, request.Properties);
                    }
                    catch (Exception ex)
                    {
                        suggestedUrl = null;
                        if (!IsDisposed)
                            Obrotro.Networking.WebSocket.Tracing.Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.Rebalance - From: [{0}]. GetRebalanceSuggestedServerUrl failed with: {1}", gatewayHubConnection, ex);
                        return;
                    }
                }
                else
                {
                    suggestedUrl = GetRebalanceSuggestedServerUrl(m_serversList, request.SuggestedServer, request.Properties);
                }
                // Only a resolved Url is stored in m_suggestedServer. When nothing resolves, the
                // previous suggestion is left unchanged, yet the disconnect below still happens.
                if (suggestedUrl != null)
                {
                    // Interlocked.Exchange publishes the host id and Uri as one object, so readers
                    // never see a host id paired with another server's Uri.
                    Interlocked.Exchange(ref m_suggestedServer, new RpcHubUriInfo { HostId = request.SuggestedServer, Uri = suggestedUrl });
                    Obrotro.Networking.WebSocket.Tracing.Log.Hub.TraceInformation(new TC(m_tcms)
                    {
                        "*Event",
                        { "EventName", "RebalanceReceived" },
                        tc =>
                        {
                            // Request properties are copied into the trace context as strings so
                            // the rebalance event records them.
                            if (request.Properties != null)
                                tc.Add(request.Properties.Select(i => new KeyValuePair<string, string>(i.Key, i.Value.ToString())));
                        }
                    }, "RpcHubClient.Rebalance - SuggestedServer: [HostId='{0}', Uri={1}] Disconnecting: [{2}]", request.SuggestedServer, suggestedUrl, gatewayHubConnection);
                }
                else
                {
                    Obrotro.Networking.WebSocket.Tracing.Log.Hub.TraceInformation(new TC(m_tcms)
                    {
                        "*Event",
                        { "EventName", "RebalanceReceived" },
                        tc =>
                        {
                            if (request.Properties != null)
                                tc.Add(request.Properties.Select(i => new KeyValuePair<string, string>(i.Key, i.Value.ToString())));
                        }
                    }, "RpcHubClient.Rebalance - SuggestedServer: null, Disconnecting: [{0}]", gatewayHubConnection);
                }

                // And then disconnect the current connection
                string reason = $"Rebalancing from: '{gatewayHubConnection.HostId}' to: '{request.SuggestedServer}'";
                // Blocks this thread until the disconnect completes or SendTimeout elapses.
                // ConfigureAwait(false) does not change that, because the result is waited on
                // synchronously.
                gatewayHubConnection.Connection.DisconnectAsync(DisconnectedReason.Rebalancing, m_clientOptions.SendTimeout, reason).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                    Obrotro.Networking.WebSocket.Tracing.Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.Rebalance - From: [{0}]. Error: {1}", gatewayHubConnection, ex);
            }
        }

        /// <summary>
        /// There are two ways to find the Url. With a servers list, the host id is looked up
        /// directly. Without one, the "RemoteUri" property, or else the host id itself, is parsed
        /// as an absolute Uri.
        /// </summary>
        private static Uri GetRebalanceSuggestedServerUrl(IReadOnlyDictionary<string, Uri> serversList, string suggestedServer, DynamicProperties properties)
        {
            if (serversList == null)
            {
                // A null properties argument skips the lookup and falls back to the suggested
                // host id.
                var suggestedRemoteUri = properties?.GetValueOrDefault<string>("RemoteUri", true) ?? suggestedServer;
                // Only a null value from both sources skips parsing.
                if (suggestedRemoteUri != null)
                {
                    try
                    {
                        return new Uri(suggestedRemoteUri);
                    }
                    catch { }
                }
                return null;
            }
            else
            {
                // A host id missing from the list yields null, which Rebalance treats as no
                // suggested server.
                serversList.TryGetValue(suggestedServer, out var url);
                return url;
            }
        }
    }
}
