/*
 * Starts the hub client lazily and keeps its per-host connection table in step with the underlying
 * RpcClient's connecting, connected and disconnected events. EnsureStartedAsync waits for any
 * previous stop to finish and clears the stopped marker through MarkAsStarted. It then copies
 * client options into the RPC options, choosing the dispatch, send and streaming thread pools and
 * an encoder factory. The connecting handler builds an RpcHubConnection, replaces any entry with
 * the same HostId and hands it to the connected handler through the accept tag; for a gateway, the
 * connected handler also publishes a call-balancing virtual connection. The disconnect handler
 * removes the entry, clears gateway state, reports removed virtual connections, raises
 * OnClientDisconnectedAsync and schedules a reconnect. ThisLock guards start state and the connect
 * sequence, while the dictionary's own lock guards the table, its revision counter and the
 * m_connections snapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Resources;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// A Websocket RPC Hub client.
    /// Derives from: <see cref="IHaveRpcRequestReplyInspectors"/>.
    /// </summary>
    public partial class RpcHubClient : IDisposable, IAsyncDisposable, IHaveRpcRequestReplyInspectors
    {
        #region IMPLEMENTATION-INTERFACES
        /// <summary>
        /// A null m_internalStopAsyncTask means the client is already started, so the fast path
        /// returns a completed task under the lock without scheduling any work; otherwise start-up
        /// runs on the thread pool because it blocks on the stop task.
        /// </summary>
        protected virtual Task EnsureStartedAsync()
        {
            lock (ThisLock)
            {
                if (m_internalStopAsyncTask == null)
                {
                    return Task.CompletedTask;
                }
            }
            // The lambda returns a Task, so Task.Run unwraps it; any exception thrown inside,
            // including one rethrown from the stop task, faults the returned task after the catch
            // below has disposed the instance.
            return Task.Run(() =>
                {
                    try
                    {
                        // The null check is repeated under the lock because another caller may
                        // have finished starting between the first check and this work item;
                        // holding the lock for the whole start keeps two callers from configuring
                        // the options at once.
                        lock (ThisLock)
                        {
                            // We may have been started right as we entered...
                            if (m_internalStopAsyncTask == null)
                            {
                                return Task.CompletedTask;
                            }
                            // Make sure previous run has completed (if needed).
                            bool isRestarting = m_internalStopAsyncTask.ConfigureAwait(false).GetAwaiter().GetResult(); // WAIT (allow throw)!

                            // Note that we marked as started under 'ThisLock'...
                            MarkAsStarted();

                            // GetResult above only returns when the stop task ran to completion,
                            // which satisfies the status check in MarkAsStarted; that call takes
                            // ThisLock again, which the lock statement allows on the same thread,
                            // and sets the stop task to null so later calls take the fast path.
                            using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.BeforeStartAsync"))
                            {
                                // Track how many clients have been connected recently...
                                m_connectedClients = new MovingAverage(10);

                                // Pull properties into the RpcOptions.
                                m_rpcOptions.BytesEnabled           = m_clientOptions.BytesEnabled;
                                m_rpcOptions.MaxBatchSize           = m_clientOptions.MaxBatchSize;
                                m_rpcOptions.MaxPendingAcks         = m_clientOptions.MaxPendingAcks;
                                m_rpcOptions.SendMultipleAcks       = m_clientOptions.SendMultipleAcks;
                                m_rpcOptions.DumpSerialization      = m_clientOptions.DumpSerialization;

                                // A dispatch pool already set on the RPC options is kept. Only
                                // when none is set does MaxDispatchConcurrency pick one: -1 uses
                                // the static CLR pool instance, 0 uses the shared unbonded
                                // instance, and any other value, for example 8, gets a bonded pool
                                // built from that value and MaxDispatchThreadIdleTime.
                                if (m_rpcOptions.DispatchThreadPool == null)
                                {
                                    if (m_clientOptions.MaxDispatchConcurrency == -1)
                                    {
                                        //-------------------------------UNBOUNDED
                                        // Use the CLR thread pool directly:
                                        m_rpcOptions.DispatchThreadPool = StaticClrDispatchThreadPool.Instance;
                                    }
                                    else if (m_clientOptions.MaxDispatchConcurrency == 0)
                                    {
                                        //-------------------------------UNBONDED
                                        m_rpcOptions.DispatchThreadPool = DefaultUnbondedDispatchThreadPool.GetInstance();
                                    }
                                    else
                                    {
                                        //--------------BONDED
                                        m_rpcOptions.DispatchThreadPool = DefaultBondedDispatchThreadPool.GetInstance(m_clientOptions.MaxDispatchConcurrency, m_clientOptions.MaxDispatchThreadIdleTime);
                                    }
                                }

                                if (m_clientOptions.FavorSynchronousOutbound)
                                {
                                    // Sends and streaming are pointed at the dispatch pool here,
                                    // so all three queues share one pool instance.
                                    if(m_clientOptions.MaxDispatchConcurrency >= 0 || m_rpcOptions.DispatchThreadPool != null)
                                    {
                                        // They're not already set to the same threadpool instance?
                                        if (m_rpcOptions.StreamingQueueThreadPool != m_rpcOptions.SendQueueThreadPool ||
                                            m_rpcOptions.SendQueueThreadPool      != m_rpcOptions.DispatchThreadPool) // work item queue in application callback pathways
                                        {
                                            // The reassignment only happens when the three pools
                                            // differ, so a restart that finds them already equal
                                            // neither reassigns them nor adds references again.
                                            m_rpcOptions.SendQueueThreadPool      = m_rpcOptions.DispatchThreadPool;
                                            m_rpcOptions.StreamingQueueThreadPool = m_rpcOptions.DispatchThreadPool;

                                            // The dispatch threadpool is now also used for sends and streaming: AddRef it once for each.
                                            if (m_rpcOptions.DispatchThreadPool is IRefCountedDisposable rcsendThreadPool)
                                            {
                                                // Pools that are not reference counted are shared
                                                // with no extra bookkeeping.
                                                rcsendThreadPool.AddRef();
                                                rcsendThreadPool.AddRef();
                                            }
                                        }
                                    }
                                }

                                // An encoder factory that is already present is reused; otherwise
                                // a default one is created from EncodingType and CompressionLevel.
                                if (m_rpcOptions.EncodersFactory == null)
                                {
                                    using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.EnsureStartedAsync - Calling CreateDefaultEncodersFactory... [EncodersFactory {0} null] [isRestarting={1}]", m_rpcOptions.EncodersFactory == null ? "==" : "!=", isRestarting))
                                    {
                                        m_rpcOptions.CreateDefaultEncodersFactory(m_clientOptions.EncodingType, m_clientOptions.CompressionLevel);
                                    }
                                }
                                else
                                {
                                    Log.Hub.TraceVerbose(new TC(m_tcms), "RpcHubClient.EnsureStartedAsync - CreateDefaultEncodersFactory skipped. [Options.EncodersFactory != null && isRestarting == false]");
                                }

                                // Initialization runs on every start, whether the factory was just
                                // created or reused.
                                m_rpcOptions.InitEncodersFactory();
                            }
                        } // End: Lock
                        return Task.CompletedTask;
                    }
                    catch
                    {
                        // A failed start disposes the instance, then rethrows so the exception
                        // faults the task returned to the caller.
                        Dispose();
                        throw;
                    }
                } // MethodBody (lambda)
            );
        } // method EnsureStartedAsync

        /// <summary>
        /// In locked section:
        /// -  Mark instance as started.
        ///    If <see cref="Dispose()"/> had been called after stopping,
        ///    then <see cref="MarkAsStarted"/> must be called to unclobber everything that was done in <see cref="Dispose()"/>!
        /// </summary>
        /// <returns>True if the instance had been disposed.</returns>
        protected bool MarkAsStarted()
        {
            bool wasDisposed = false;
            lock(ThisLock)
            {
                // A null stop task means the instance is already running, so a second start is
                // rejected.
                if (m_internalStopAsyncTask == null)
                {
                    throw new InvalidOperationException(MainResources.DatagramClient_Exception_AlreadyStarted);
                }
                // A stop that is still running, or that faulted or was canceled, blocks the start;
                // EnsureStartedAsync only gets here after the stop task completed successfully.
                if (m_internalStopAsyncTask.Status != TaskStatus.RanToCompletion)
                {
                    throw new InvalidOperationException(MainResources.DatagramClient_Exception_StopAsyncInProgress);
                }
                // Starting a disposed instance revives it: the flag is cleared and the object is
                // registered for finalization again, so its finalizer can run if it is later
                // dropped.
                if (m_isDisposed)
                {
                    wasDisposed   = true;
                    m_isDisposed  = false;
                    GC.ReRegisterForFinalize(this);
                } // m_isDisposed == true

                // Finally:  Mark as completely started...
                m_internalStopAsyncTask = null; // Inside ThisLock
            }
            // The caller learns whether a revival took place; EnsureStartedAsync ignores this
            // value.
            return wasDisposed;
        } // method MarkAsStarted

        #endregion // IMPLEMENTATION-INTERFACES

        #region METHODS
        /// <summary>
        /// Handles a connecting client of the underlying <see cref="RpcClient"/>.
        /// </summary>
        private Task RpcClient_ClientConnectingAsync(RpcClientConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.RpcClient_ClientConnectingAsync"))
            {
                try // CATCH-RETHROW
                {
                    // The casts assume the accept data and tags are of the hub types; a mismatch
                    // throws InvalidCastException, which the catch logs and rethrows to the
                    // RpcClient.
                    RpcHubAcceptData          serverAcceptData = (RpcHubAcceptData)eventArgs.AcceptData;
                    RpcHubClientConnectingEventArgs connectingEventArgs    = (RpcHubClientConnectingEventArgs)eventArgs.ConnectTag;
                    RpcHubConnection          newConnection   = new RpcHubConnection(
                        RpcHubVersionFromString(serverAcceptData.RpcHubVersion),
                        this,
                        eventArgs.Connection,
                        serverAcceptData.HostId,
                        eventArgs.RequestUri,
                        (DynamicProperties)serverAcceptData.ConnectionProperties,
                        connectingEventArgs.ConnectSequence,
                        connectingEventArgs.ConnectTime);
                    // The Tag links the RpcConnection back to its hub connection; the disconnect
                    // handler reads it and returns early when it is null.
                    eventArgs.Connection.Tag = newConnection;
                    Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.RpcClient_ClientConnectingAsync - [HostId='{0}', ConnectionId='{1}', Uri='{2}']", newConnection.HostId, newConnection.ConnectionId, newConnection.RequestUri);

                    RpcHubClientAcceptTag acceptTag = (RpcHubClientAcceptTag)eventArgs.AcceptTag;
                    long connectionsRevision;
                    RpcHubConnection existingRpcHubConnection;
                    RpcHubConnection removedConnection;

                    // The dictionary object also serves as the lock for the revision counter and
                    // the m_connections snapshot; the disconnect handler takes the same lock.
                    lock (m_connectionsByHostId)
                    {
                        // The key is the HostId, this may replace an existing connection object that wasn't disconnected/removed
                        // e.g. when the client fails to SEND a websocket disconnect, but the server disconnected already.
                        acceptTag.ConnectionsRevision = connectionsRevision = ++m_connectionsRevision;

                        // Replacement example: host H with connection A reconnects as B. A is
                        // removed and marked as replaced by B with the new revision, and A's id is
                        // recorded in the accept tag so the connected event can report it. When
                        // A's own disconnect arrives later, the replaced marker keeps that handler
                        // from removing B.
                        if (m_connectionsByHostId.TryGetValue(newConnection.HostId, out existingRpcHubConnection))
                        {
                            m_connectionsByHostId.TryRemove(newConnection.HostId, out removedConnection);
                            // m_connections is rebuilt as a fresh array and swapped whole, so
                            // readers holding the old array never see it change; it is rebuilt
                            // again after the add below.
                            Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                            existingRpcHubConnection.MarkAsReplaced(newConnection, acceptTag.ConnectionsRevision);
                            acceptTag.ReplacedConnectionId = existingRpcHubConnection.ConnectionId;

                            Log.Hub.TraceWarning(new TC(m_tcms),
                                "RpcHubClient.RpcClient_ClientConnectingAsync - Existing connection found for HostId '{0}': [ConnectionId='{1}'] being replaced by: [ConnectionId='{2}'] ConnectionsRevision={3}",
                                newConnection.HostId, acceptTag.ReplacedConnectionId, newConnection.ConnectionId, acceptTag.ConnectionsRevision);

                            // A's socket is closed on the thread pool with LocalClose and the send
                            // timeout, without awaiting, so neither the lock nor the new
                            // connection is held up.
                            _ = Task.Run(() =>
                                existingRpcHubConnection.Connection.DisconnectAsync(DisconnectedReason.LocalClose, m_clientOptions.SendTimeout)
                            ).ContinueWith(task =>
                                {
                                    try
                                    {
                                        // The continuation only runs on fault or cancellation;
                                        // Wait rethrows the failure as an AggregateException so
                                        // the catch can log it while the client is not disposed.
                                        if (task.IsFaulted || task.IsCanceled)
                                        {
                                            task.Wait();           // SYNC-OVER-ASYNC / THROWS-EXCEPTION
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        if (!IsDisposed)
                                        {
                                            Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.RpcClient_ClientConnectingAsync - Error attempting to disconnect [{0}]:" + Environment.NewLine + "{1}", existingRpcHubConnection, e);
                                        }
                                    }
                                },
                                CancellationToken.None,
                                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously,
                                TaskScheduler.Default
                            );
                        }
                        // Any entry for this HostId was removed just above, so the new connection
                        // takes its place.
                        m_connectionsByHostId.TryAdd(newConnection.HostId, newConnection);
                        Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                    }

                    if (serverAcceptData.Properties != null)
                    {
                        // Properties sent with the accept are delivered on the thread pool with
                        // the OnConnected scenario, so this handler does not wait on that work,
                        // and the delivery can run before or after the connected event.
                        _ = Task.Run(() => OnPropertiesReceivedOneWayAsync(newConnection, (DynamicProperties)serverAcceptData.Properties, PropertiesReceivedScenario.OnConnected));
                    }

                    if (m_serversList != null)
                    {
                        // When the servers list has an entry for this HostId, that URI replaces
                        // the one the connection was made to.
                        if (m_serversList.TryGetValue(newConnection.HostId, out Uri uri))
                        {
                            _ = newConnection.RequestUri;                  // original redirect URI
                            newConnection.RequestUri = uri;                // call balance URI
                        }
                    }

                    // Storing the connection on the accept tag hands it to
                    // RpcClient_ClientConnectedAsync, which reads it back from the same tag.
                    acceptTag.RpcHubConnection = newConnection;
                }
                catch (Exception e)
                {
                    // Errors are logged only while the client is not disposed, and are rethrown
                    // either way.
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.RpcClient_ClientConnectingAsync - Error: {0}", e);
                    }
                    throw;
                }
            }
            return Task.CompletedTask;
        } // method RpcClient_ClientConnectingAsync

        /// <summary>
        /// Handles a connected client of the underlying <see cref="RpcClient"/>
        /// and calls <see cref="OnClientConnectedAsync"/>.
        /// </summary>
        private async Task RpcClient_ClientConnectedAsync(RpcClientConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.RpcClient_ClientConnectedAsync"))
            {
                // The eventArgs provides information to identify which connection is connecting.
                RpcHubClientAcceptTag acceptTag = (RpcHubClientAcceptTag)eventArgs.AcceptTag;
                // This relies on the connecting handler having already run for the same accept tag
                // and stored the connection there.
                RpcHubConnection newHubConnection = acceptTag.RpcHubConnection;
                // The gateway fields below are set only after OnClientConnectedAsync completes; if
                // it throws, they stay unchanged and the exception propagates to the RpcClient.
                await OnClientConnectedAsync( new RpcHubClientConnectedEventArgs( newHubConnection, acceptTag.RpcHubClientConnectionAcceptedEventArgs, acceptTag.ConnectionsRevision, acceptTag.ReplacedConnectionId  ) ).ConfigureAwait( false );

                if (newHubConnection.IsGatewayClient)
                {
                    // REMARK:  WHEN DISCONNECTED, THE m_gatewayConnection MUST BE SET BACK TO NULL, notice in RpcClient_ClientDisconnectedAsync
                    Interlocked.Exchange(ref m_gatewayConnection, newHubConnection);

                    // Create a virtual connection over the gateway connection.
                    RpcConnection hubConnection = newHubConnection.Connection;
                    // For a gateway connection, a second, virtual RpcConnection is layered over
                    // the physical one, sharing its owner, BytesEnabled setting and connection id,
                    // which also goes into the transport header.
                    RpcVirtualTransport transport = new RpcVirtualTransport(hubConnection);
                    transport.InitHeader(hubConnection.ConnectionId);
                    transport.GatewayFlags |= 4;

                    RpcConnection virtualConnection = new RpcConnection( hubConnection.m_owner, hubConnection.BytesEnabled, true, hubConnection.ConnectionId, transport );
                    // The call-balancing hub connection copies version, host, URI, connect
                    // sequence and connect time from the physical one, has no connection
                    // properties, and is not added to m_connectionsByHostId.
                    RpcHubConnection callBalancingConnection = new RpcHubConnection(newHubConnection.RpcHubVersion, this, virtualConnection, newHubConnection.HostId, newHubConnection.RequestUri,
                        null,
                        newHubConnection.ConnectSequence, newHubConnection.ConnectTime );
                    virtualConnection.Tag = callBalancingConnection;
                    // Both gateway fields are cleared again in the disconnect handler when this
                    // physical connection goes away.
                    Interlocked.Exchange(ref m_callBalancingConnection, callBalancingConnection);
                }
            }
        } // method RpcClient_ClientConnectedAsync

        /// <summary>
        /// Handles a disconnected client of the underlying <see cref="RpcClient"/>,
        /// calls <see cref="OnClientDisconnectedAsync"/> and schedules a reconnect.
        /// </summary>
        private async Task RpcClient_ClientDisconnectedAsync(RpcClientDisconnectedEventArgs eventArgs)
        {
            try // FINALLY-TRACE
            {
                // A cast failure or any other error in this handler is caught below and logged,
                // never thrown back to the RpcClient.
                RpcHubConnection clientConnection = (RpcHubConnection)eventArgs.Connection.Tag;
                Log.Hub.TraceEntry(new TC(m_tcms), "RpcHubClient.RpcClient_ClientDisconnectedAsync - [{0}]", clientConnection);
                RpcHubConnection removedClient;

                RpcHubConnection[] removedConnections;
                long connectionsRevision;
                // The dictionary reference is read once into a local so the lock is taken and
                // released on the same object.
                ConcurrentDictionary<String, RpcHubConnection> connectionsDictionary = m_connectionsByHostId;

                lock (connectionsDictionary)
                {
                    if (clientConnection != null)
                    {
                        // There are four cases under the lock. A replaced connection removes
                        // nothing, since its HostId now maps to the newer connection. An
                        // unreplaced one that is found is removed; if the entry is a different
                        // instance, that entry is removed anyway with a warning. One that is not
                        // found removes nothing and warns. Only removals bump the revision;
                        // otherwise the revision stamped on the connection is used.
                        if (clientConnection.GetReplacedBy() == null)
                        {
                            if (m_connectionsByHostId.TryGetValue(clientConnection.HostId, out removedClient))
                            {
                                if (ReferenceEquals(removedClient, clientConnection))
                                {
                                    m_connectionsByHostId.TryRemove(clientConnection.HostId, out removedClient);
                                    // Interlocked.Exchange returns the snapshot from before the
                                    // removal, so removedConnections holds every connection that
                                    // was present, including this one, not just the removed entry.
                                    removedConnections = Interlocked.Exchange( ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                                    connectionsRevision = ++m_connectionsRevision;
                                }
                                else
                                {
                                    m_connectionsByHostId.TryRemove(clientConnection.HostId, out removedClient);
                                    removedConnections = Interlocked.Exchange( ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                                    connectionsRevision = ++m_connectionsRevision;

                                    TC crashTc = new TC(m_tcms);
                                    crashTc.Add("*Event");
                                    crashTc.Add("Guid", "45DBFF1A-32E7-4919-93BB-E4BA14E1D56A");
                                    Log.Hub.TraceWarning(crashTc, "RpcHubClient.RpcClient_ClientDisconnectedAsync - UNEXPECTED: disconnected connection: {0} \nis not the same as existing connection: {1}", clientConnection, removedClient);
                                }
                            }
                            else
                            {
                                removedConnections = null;
                                connectionsRevision = clientConnection.GetConnectionsRevision();

                                TC crashTc = new TC(m_tcms);
                                crashTc.Add("*Event");
                                crashTc.Add("Guid", "45DBFF1A-32E7-4919-93BB-E4BA14E1D56A");
                                Log.Hub.TraceWarning(crashTc, "RpcHubClient.RpcClient_ClientDisconnectedAsync - UNEXPECTED: Failed to lookup disconnected connection: {0}", clientConnection );
                            }
                        }
                        else // if( clientConnection.GetReplacedBy() == null )
                        {
                            removedConnections = null;
                            connectionsRevision = clientConnection.GetConnectionsRevision();
                        }
                    }
                    else // clientConnection == null
                    {
                        // With no hub connection on the Tag there is nothing to remove or report,
                        // so the handler returns; the finally still traces the exit.
                        return;
                    }
                } // lock(connectionsDictionary)

                // Gateway cleanup requires this client to run as a gateway client, the
                // disconnected connection to be the gateway, and a removal to have happened above.
                if( m_isGatewayClient && clientConnection.IsGatewayClient && removedConnections != null )
                {
                    // Remove from gateways quickly to impact less the duration of end-to-end call timeouts due to disconnect limbo etc.
                    if (Interlocked.CompareExchange(ref m_gatewayConnection, null, clientConnection) == clientConnection)
                    {
                        // CompareExchange clears m_gatewayConnection only if it still holds this
                        // connection, so a newer gateway set in the meantime is kept; the
                        // call-balancing connection is cleared only in that case.
                        Interlocked.Exchange(ref m_callBalancingConnection, null);
                    }

                    // From the pre-removal snapshot, the connections whose Gateway is the
                    // disconnected physical connection are the virtual ones routed through it;
                    // each is described by host, id, version, sequence and connect time.
                    var gatewayConnectionList = removedConnections.Where(c => c.Connection.Gateway == eventArgs.Connection).EnumerableToVector();
                    if (gatewayConnectionList.Length > 0)
                    {
                        // Collect the details of the removed connections:
                        var removedGw = new RpcInterGatewayVirtualConnectionInfo[gatewayConnectionList.Length];
                        for (int x = 0; x < gatewayConnectionList.Length; ++x)
                        {
                            RpcHubConnection xc = gatewayConnectionList[x];
                            removedGw[x] = new RpcInterGatewayVirtualConnectionInfo(xc.HostId, xc.ConnectionId, xc.RpcHubVersion.ToString(), xc.ConnectSequence, xc.ConnectTime);
                        }
                        RpcGatewayClientUpdateConnectionsRequest ucr = new RpcGatewayClientUpdateConnectionsRequest { Removed = removedGw };

                        // Lists longer than 100 entries are logged by count only, which keeps the
                        // trace line bounded.
                        if (gatewayConnectionList.Length > 100)
                        {
                            Log.Hub.TraceVerbose(new TC(m_tcms), "RpcHubClient.RpcClient_ClientDisconnectedAsync - [ConnectionId='{0}'] Updating self: [{1}] with Removed: {2} Connection(s), ConnectionsRevision={3}", clientConnection.ConnectionId, this, gatewayConnectionList.Length, connectionsRevision);
                        }
                        else
                        {
                            Log.Hub.TraceVerbose(new TC(m_tcms), "RpcHubClient.RpcClient_ClientDisconnectedAsync - [ConnectionId='{0}'] Updating self: [{1}] with Removed: {2} Connection(s): {3}, \nConnectionsRevision={4}",
                                clientConnection.ConnectionId, this, gatewayConnectionList.Length, "\n{\n   " + String.Join(",\n   ", gatewayConnectionList.Select(c => $"[{c}]").ToArray()) + "\n}", connectionsRevision);
                        }

                        // The removal request is applied to this client itself through
                        // m_rpcClient, together with the disconnected connection.
                        UpdateVirtualConnections(m_rpcClient, true, clientConnection, ucr);
                    }
                }
                else
                {
                    // When nothing was removed, the revision stored on the connection is reported.
                    connectionsRevision = removedConnections != null ? connectionsRevision : clientConnection.GetConnectionsRevision();
                }

                Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.RpcClient_ClientDisconnectedAsync - [ConnectionId='{0}', HostId='{1}', Uri='{2}'], ConnectionsRevision={3}, Reason={4}, Description={5}{6}",
                    clientConnection.ConnectionId, clientConnection.HostId, clientConnection.RequestUri, connectionsRevision, eventArgs.Reason, eventArgs.CloseStatusDescription,
                    eventArgs.ExceptionCaught != null ? ", Exception=" + Environment.NewLine + eventArgs.ExceptionCaught.GetBaseException().GetType().FullName + Environment.NewLine + eventArgs.ExceptionCaught.GetBaseException().Message : string.Empty);

                // Let derived classes track physical disconnects...
                RpcHubClientDisconnectedEventArgs customEvent = new RpcHubClientDisconnectedEventArgs(clientConnection, connectionsRevision, eventArgs.CloseStatusDescription, eventArgs.ExceptionCaught);

                // Compute how long the connection was up...
                TimeSpan connectedTime = DateTime.UtcNow - clientConnection.ConnectedAt;
                // The reconnect delay starts as the part of MinReconnectInterval that the
                // connection did not stay up. With a 30 s minimum: up 5 s gives 25 s, which is
                // kept; up 25 s gives 5 s, raised to 10 s after a clean close but kept after an
                // exception; up 40 s gives -10 s, set to 1 s after an exception or 10 s otherwise.
                customEvent.ScheduleReconnectIn = m_clientOptions.MinReconnectInterval - connectedTime;
                if (customEvent.ScheduleReconnectIn < Constants.TimeSpanOneSecond)
                {
                    customEvent.ScheduleReconnectIn = eventArgs.ExceptionCaught != null ? Constants.TimeSpanOneSecond : Constants.TimeSpanTenSeconds;
                }
                else if (eventArgs.ExceptionCaught == null && customEvent.ScheduleReconnectIn < Constants.TimeSpanTenSeconds )
                {
                    customEvent.ScheduleReconnectIn = Constants.TimeSpanTenSeconds;
                }

                // Let the derived class handle the disconnect:
                try
                {
                    // The derived class may change ScheduleReconnectIn; its exceptions are logged
                    // and swallowed so the reconnect below is still scheduled.
                    await OnClientDisconnectedAsync(customEvent).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcClient_ClientDisconnectedAsync - OnClientDisconnectedAsync failed: {0}", e);
                    }
                }
                // Whatever the derived class set, the delay is floored at one second.
                if (customEvent.ScheduleReconnectIn < Constants.TimeSpanOneSecond)
                {
                    customEvent.ScheduleReconnectIn = Constants.TimeSpanOneSecond;
                }

                lock (ThisLock)
                {
                    // A null timer means no reconnect is scheduled; scheduling runs on the thread
                    // pool so this handler does not wait for it.
                    if (m_sequencedTimer != null)
                    {
                        Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.RpcClient_ClientDisconnectedAsync - [ConnectionId='{0}'] Scheduling timer run in {1} seconds...", clientConnection.ConnectionId, customEvent.ScheduleReconnectIn.TotalSeconds);
                        _ = Task.Run(() => m_sequencedTimer.ScheduleInAsync(customEvent.ScheduleReconnectIn, true, true));
                    }
                }
            }
            catch (Exception e)
            {
                if (!IsDisposed) // if it has just been stopped or disposed ignore any exceptions...
                {
                    Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.RpcClient_ClientDisconnectedAsync - Error: {0}", e);
                }
            }
            finally
            {
                // Exit tracing uses the RpcConnection's id, which is available even when the hub
                // connection is null or its cast failed.
                Log.Hub.TraceExit(new TC(m_tcms), "RpcHubClient.RpcClient_ClientDisconnectedAsync - [ConnectionId='{0}']", eventArgs.Connection.ConnectionId);
            }
        } // method RpcClient_ClientDisconnectedAsync

        #endregion // METHODS

        #region HELPERS
        /// <summary>
        /// Allocates the next ThisLock protected connectSequence id number.
        /// </summary>
        /// <returns>The allocated connect sequence number.</returns>
        private int IncrementConnectSequence()
        {
            // Thread.Interlocked.Exchange of an int does not prevent id wrapping, thus use the lock.
            lock( ThisLock )
            {
                // Values run from 1 to int.MaxValue and then wrap back to 1, never to 0 or a
                // negative value; doing the test and the increment under ThisLock keeps them one
                // atomic step. Example: int.MaxValue becomes 1.
                if( m_connectSequence == int.MaxValue )
                {
                    m_connectSequence = 1;
                }
                else
                {
                    m_connectSequence++;
                }

                return m_connectSequence;
            }
        }

        private void DecrementConnectSequence()
        {
            // Thread.Interlocked.Exchange of an int does not prevent id wrapping, thus use the lock.
            lock (ThisLock)
            {
                // Only a current value of 0 changes: it becomes -1, so the next
                // IncrementConnectSequence yields 0; any other value is left as it is.
                if (m_connectSequence == 0)
                {
                    m_connectSequence = -1; // next call will become 0...
                }
            }
        }
        #endregion //HELPERS

    } // Partial class
} // ns hub
