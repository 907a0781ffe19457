/*
 * Tears down an RPC hub client and supplies the internal pieces it runs on. StopAsync runs
 * InternalStopAsync at most once per stop cycle and gives later callers a continuation of that
 * same task. InternalStopAsync unhooks events, disposes the sequenced timer, stops and disposes
 * the underlying RpcClient, and resets per-run state; it collects each failure and throws them
 * together at the end. Dispose and DisposeAsync are reference counted: only the call that brings
 * the count to zero unregisters the instance and runs Dispose(true), which blocks on any
 * unfinished stop. The nested target classes capture the owning hub client and hub connection in
 * their Connected callbacks and forward incoming traffic to them.
 */
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Hub
{
#pragma warning disable RS0030
    /// <summary>
    /// Base class used to build RPC Hub Client.
    /// </summary>
    public partial class RpcHubClient : IDisposable, IAsyncDisposable,
        IHaveRpcRequestReplyInspectors, IHaveRpcInspectorsCallerSide, IHaveRpcRequestOutInspector, IHaveRpcReplyInInspector,
        IHaveRpcInspectorsDispatchSide, IHaveRpcRequestInInspector, IHaveRpcReplyOutInspector
#pragma warning restore RS0030
    {
        /// <summary>
        /// Registry of instances keyed by "&lt;assembly-qualified type name&gt;,
        /// InstanceName=&lt;name&gt;", compared case-insensitively, so keys that differ only in
        /// letter case collide; Dispose and DisposeAsync remove the entry under a lock on this
        /// dictionary.
        /// </summary>
        private static readonly Dictionary<string, WeakReference> s_instances = new Dictionary<string, WeakReference>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Local hub version, read once from the assembly's file version attribute;
        /// RpcHubVersionFromString falls back to this value and returns this same instance when a
        /// parsed string matches it.
        /// </summary>
        internal readonly static Version s_rpcHubVersion = new Version(((AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(typeof(RpcHubClient).Assembly, typeof(AssemblyFileVersionAttribute))).Version);
        private static readonly Version s_youngVirtualConnectionFlagVersion = new Version(7, 43, 26204, 3032);

        // We want to fail a virtual connection and it's actual RPC connection with a specific VirtualConnectionFaultedException 
        // (probably thrown by the gateway connecting to the next destination to repeat the RPC call to a new Exception), but also allow that 
        // RPC connection to be reused (e.g. the request message has not reached the gateway).
        // If we removed the RPC connection automatically, we will not get the chance to reuse the YoungRpcConnection and the whole RpcHubConnection["gateway connection"].
        // So we only remove the RPC connection when we want to, or when the client API has been configured to do it.
        internal void FailVirtualConnection(RpcClient rpcOwner, string connectionId, Func<RpcHubConnection, Exception> exceptionToThrow)
        {
            // Nothing happens when the connection id is not in the owner's map, so a repeated or
            // late failure for an already removed connection is a no-op.
            if (rpcOwner.m_connections.TryGetValue(connectionId, out RpcConnection rpcConnection))
            {
                if (rpcConnection.Tag is RpcHubConnection rpcHubConnection)
                {
                    // The callback builds the exception from the hub connection, so each failure
                    // reason can carry hub details; the same instance fails the pending calls and
                    // is later handed to the disconnect.
                    var exception = exceptionToThrow(rpcHubConnection);
                    rpcConnection.FailCalls(exception);

                    if (RemoveVirtualConnectionOnFailedCall)
                    {
                        // Removal happens in two places: the RpcClient's own map by connection id,
                        // then the hub's map by host id.
                        rpcOwner.m_connections.TryRemove(connectionId, out var toBeRemoved);
                        // The lock serialises map edits with the snapshot rebuild, so two
                        // concurrent failures cannot publish arrays that miss each other's
                        // removals.
                        lock (m_connectionsByHostId)
                        {
                            m_connectionsByHostId.TryRemove(rpcHubConnection.HostId, out var _);
                            // Rebuilds the flat array from the host-id map after the removal and
                            // swaps it in atomically, so code reading m_connections sees either
                            // the old full array or the new one, never a partial one.
                            Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                        }
                        // The disconnect runs on the thread pool and its task is discarded, so
                        // this method returns without waiting for disconnect handlers, and their
                        // exceptions do not reach the caller.
                        var _1 = Task.Run(() => rpcConnection.InternalDisconnectedAsync(Core.DisconnectedReason.VirtualConnectionFaulted, null, exception));
                    }
                }
                else
                {
                    // The connection has no RpcHubConnection tag, so the exception callback below
                    // is given null and must accept it.
                    Tracing.Log.Hub.TraceWarning(new TC(m_tcms, 5345, "FailVirtualConnection", OwnerInfo.RuntimeCodeSourceInfo),
                        "RpcHubClient.FailVirtualConnection - UNEXPECTED: Rpc connection ConnectionId='{0}' does not have an associated Hub connection",
                        rpcConnection.ConnectionId);

                    var exception = exceptionToThrow(null);
                    rpcConnection.FailCalls(exception);

                    // Without a hub connection there is no host-id entry to remove, so only the
                    // disconnect is started.
                    if (RemoveVirtualConnectionOnFailedCall)
                    {
                        var _1 = Task.Run(() => rpcConnection.InternalDisconnectedAsync(Core.DisconnectedReason.VirtualConnectionFaulted, null, exception));
                    }
                }
            }
        }

        /// <summary>
        /// Parses a peer's version string, falling back to the local version when parsing throws.
        /// For example, "1.2" yields a new Version 1.2, while "abc", an empty string or null yields
        /// s_rpcHubVersion.
        /// </summary>
        internal static Version RpcHubVersionFromString(string str)
        {
            Version rpcHubVersion;
            try
            {
                rpcHubVersion = new Version(str);
                // A parsed value equal to the local version is swapped for the shared static
                // instance rather than kept as the new object.
                if (rpcHubVersion == s_rpcHubVersion)
                {
                    rpcHubVersion = s_rpcHubVersion;
                }
            }
            catch
            {
                rpcHubVersion = s_rpcHubVersion;
            }

            return rpcHubVersion;
        }

        internal void HandleGatewayDestinationNotFound(RpcHubConnection rpcHubConnection, string destinationId)
        {
            using (Tracing.Log.Hub.TraceEntryExit
                (new TC(m_tcms, 5381, "HandleGatewayDestinationNotFound", OwnerInfo.RuntimeCodeSourceInfo), "RpcClient.HandleGatewayDestinationNotFound - From: [{0}], ConnectionId='{1}'", rpcHubConnection, destinationId))
            {
                // This is only traced; the failure is still reported to the gateway below.
                if (!m_isGatewayClient)
                {
                    Tracing.Log.Hub.TraceError(new TC(m_tcms, 5385, "HandleGatewayDestinationNotFound", OwnerInfo.RuntimeCodeSourceInfo),
                        "Client Hub must be started with StartGatewayClientAsync to support gateway functionality.");
                }

                try
                {
                    // Tells the gateway that the destination it addressed is not here, by sending
                    // a one-way DispatchFailed message with the destination's connection id over
                    // the same hub connection.
                    var gatewayServer = rpcHubConnection.GetChannel<IRpcGatewayServer>(RpcGatewayServerServiceId);
                    gatewayServer.DispatchFailedOneWay(new RpcGatewayDispatchFailedRequest() { ConnectionId = destinationId });
                }
                catch (Exception e)
                {
                    // Errors are traced only while the client is alive; during disposal, failures
                    // sending on a closing connection are dropped silently.
                    if (!this.IsDisposed)
                        Tracing.Log.Hub.TraceError(new TC(m_tcms, 5400, "HandleGatewayDestinationNotFound", OwnerInfo.RuntimeCodeSourceInfo),
                            "RpcClient.HandleGatewayDestinationNotFound - Error: {0}", e);
                }
            }
        }

        /// <summary>
        /// Per-acceptance state carried in RpcClientConnectionAcceptedEventArgs.AcceptTag; when
        /// OnClientConnectionAcceptedAsync creates it, only the event-args field is set and the
        /// other fields keep their defaults.
        /// </summary>
        private sealed class RpcHubClientAcceptTag
        {
            /// <summary>
            /// The same wrapper instance that was passed to the hub client's
            /// OnClientConnectionAcceptedAsync, so later stages can reach the hub-level event args.
            /// </summary>
            public RpcHubClientConnectionAcceptedEventArgs RpcHubClientConnectionAcceptedEventArgs;
            public RpcHubConnection RpcHubConnection;
            public long ConnectionsRevision;
            public string ReplacedConnectionId;
        }

        /// <summary>
        /// Service target answering the hub, hub-client and gateway-client contracts for one
        /// connection. Connected must run before any other member, because every other member uses
        /// the owner and hub connection it captures.
        /// </summary>
        private sealed class RpcHubClientTarget : IRpcClientService, IRpcHubClient, IRpcHub, IRpcGatewayClient
        {
            private RpcHubClient m_rpcHubOwner;
            private RpcHubConnection m_rpcHubConnection;

            #region IRpcClientService

            /// <summary>
            /// Null arguments are rejected before either cast is attempted.
            /// </summary>
            void IRpcClientService.Connected(RpcService rpcService, RpcClientConnectedEventArgs eventArgs)
            {
                if (rpcService == null)
                    throw new ArgumentNullException("rpcService");
                if (eventArgs == null)
                    throw new ArgumentNullException("eventArgs");

                // The RpcClient's Tag holds the owning RpcHubClient and the connection's Tag holds
                // its RpcHubConnection; a different tag type throws InvalidCastException here.
                m_rpcHubOwner = (RpcHubClient)eventArgs.Connection.Owner.Tag;
                m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
            }

            #endregion

            #region IRpcHub

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            Task<RpcHubCheckConnectionReply> IRpcHub.CheckConnectionAsync(RpcHubCheckConnectionRequest request)
            {
                // Liveness probe: it always answers Ok without touching the owner.
                return Task.FromResult(new RpcHubCheckConnectionReply { Status = RpcHubCheckConnectionStatus.Ok });
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            Task<Properties> IRpcHub.ExchangePropertiesAsync(Properties properties)
            {
                // Runs synchronously on the completing thread to wrap the returned dictionary; if
                // the handler faulted, t.Result rethrows it as an AggregateException, which faults
                // the reply task.
                return m_rpcHubOwner.OnClientPropertiesReceivedAsync(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.SingleTarget)
                    .ContinueWith((t) => { return new Properties { Dictionary = (Dictionary<string, object>)t.Result }; },
                    CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            Task<Properties> IRpcHub.MulticastPropertiesAsync(Properties properties)
            {
                return m_rpcHubOwner.OnClientPropertiesReceivedAsync(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.Multicast)
                    .ContinueWith((t) => { return new Properties { Dictionary = (Dictionary<string, object>)t.Result }; },
                    CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcHub.SendPropertiesOneWay(Properties properties)
            {
                // One-way call: the handler runs on the thread pool and its task is discarded, so
                // dispatch returns immediately and handler failures are not observed here.
                var _ = Task.Run(() => m_rpcHubOwner.OnPropertiesReceivedOneWayAsync(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.SingleTarget));
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcHub.MulticastPropertiesOneWay(Properties properties)
            {
                var _ = Task.Run(() => m_rpcHubOwner.OnPropertiesReceivedOneWayAsync(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.Multicast));
            }

            #endregion

            #region IRpcHubClient

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            Task<RpcHubRefreshServersListReply> IRpcHubClient.RefreshServersListAsync(RpcHubRefreshServersListRequest request)
            {
                // Forwards the revision, delay and force flag, and replies with the revision
                // number the owner's handler returns.
                return m_rpcHubOwner.OnRefreshServersListAsync(m_rpcHubConnection, request.NewRevisionNumber, request.Delay, request.Force)
                    .ContinueWith((t) => { return new RpcHubRefreshServersListReply { CurrentRevisionNumber = t.Result }; },
                    CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            Task IRpcHubClient.PreDisconnectAsync(Properties properties)
            {
                return m_rpcHubOwner.OnClientPreDisconnectAsync(m_rpcHubConnection, (DynamicProperties)properties.Dictionary);
            }

            #endregion

            #region IRpcGatewayClient

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcGatewayClient.UpdateConnectionsOneWay(RpcGatewayClientUpdateConnectionsRequest request)
            {
                // Passes the owner's current m_rpcClient, which InternalStopAsync sets to null
                // during a stop.
                m_rpcHubOwner.UpdateVirtualConnections(m_rpcHubOwner.m_rpcClient, isClient: true, m_rpcHubConnection, request);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcGatewayClient.ForwardFailedOneWay(RpcGatewayForwardFailedRequest request)
            {
                m_rpcHubOwner.GatewayForwardFailed(m_rpcHubOwner.m_rpcClient, m_rpcHubConnection, request);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcGatewayClient.DispatchFailedOneWay(RpcGatewayDispatchFailedRequest request)
            {
                m_rpcHubOwner.GatewayDispatchFailed(m_rpcHubOwner.m_rpcClient, m_rpcHubConnection, request);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcGatewayClient.RebalanceOneWay(RpcGatewayClientRebalanceRequest request)
            {
                m_rpcHubOwner.Rebalance(m_rpcHubOwner.m_rpcClient, m_rpcHubConnection, request);
            }

            #endregion
        }

        /// <summary>
        /// The bytes target of every hub connection, client side and server side alike: a hub
        /// server shares this RpcHubClient's options with its RpcServer.
        /// </summary>
        private sealed class RpcHubBytesTarget : IRpcBytesReceiver, IRpcClientBytesService, IRpcServerBytesService
        {
            /// <summary>
            /// Set by whichever Connected overload runs; on the server side it holds an
            /// RpcHubServer, which the assignment shows derives from RpcHubClient.
            /// </summary>
            private RpcHubClient m_rpcHubOwner;
            private RpcHubConnection m_rpcHubConnection;

            #region IRpcClientBytesService

            void IRpcClientBytesService.Connected(RpcClientConnectedEventArgs eventArgs)
            {
                if (eventArgs == null)
                    throw new ArgumentNullException("eventArgs");

                m_rpcHubOwner = (RpcHubClient)eventArgs.Connection.Owner.Tag;
                m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
            }

            #endregion

            #region IRpcServerBytesService

            void IRpcServerBytesService.Connected(RpcServerConnectedEventArgs eventArgs)
            {
                if (eventArgs == null)
                    throw new ArgumentNullException(nameof(eventArgs));

                // A server-side connection's owner tag is an RpcHubServer; casting to that type
                // throws InvalidCastException if the tag is a plain RpcHubClient.
                m_rpcHubOwner = (RpcHubServer)eventArgs.Connection.Owner.Tag;
                m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
            }

            #endregion

            #region IRpcBytesReceiver

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcBytesReceiver.BytesReceived(RpcConnection rpcConnection, Stream stream)
            {
                // The hub connection captured in Connected is used, not the rpcConnection
                // argument.
                m_rpcHubOwner.OnBytesReceived(m_rpcHubConnection, stream);
            }

            #endregion
        }

        /// <summary>
        /// Adapter that routes the RpcClient lifecycle and conversion overrides to the owning hub
        /// client, casting each connection's Tag to RpcHubConnection along the way.
        /// </summary>
        internal class InternalRpcClient : RpcClient
        {
            protected RpcHubClient m_rpcHubClient;

            public InternalRpcClient(RpcHubClient rpcHubClient, RpcOptions rpcOptions)
                : base(rpcOptions)
            {
                this.m_rpcHubClient = rpcHubClient;
            }

            protected override Task OnClientConnectionAcceptedAsync(RpcClientConnectionAcceptedEventArgs eventArgs)
            {
                var rpcHubClientConnectionAcceptedEventArgs = new RpcHubClientConnectionAcceptedEventArgs(eventArgs);
                // Stores the wrapper on the base event args so later connection stages can
                // retrieve the same hub-level args instance.
                eventArgs.AcceptTag = new RpcHubClientAcceptTag { RpcHubClientConnectionAcceptedEventArgs = rpcHubClientConnectionAcceptedEventArgs };
                return m_rpcHubClient.OnClientConnectionAcceptedAsync(rpcHubClientConnectionAcceptedEventArgs);
            }

            protected override Task OnClientConnectingAsync(RpcClientConnectedEventArgs eventArgs)
            {
                return m_rpcHubClient.RpcClient_ClientConnectingAsync(eventArgs);
            }

            protected override Task OnClientConnectedAsync(RpcClientConnectedEventArgs eventArgs)
            {
                return m_rpcHubClient.RpcClient_ClientConnectedAsync(eventArgs);
            }

            protected override Task OnClientDisconnectedAsync(RpcClientDisconnectedEventArgs eventArgs)
            {
                return m_rpcHubClient.RpcClient_ClientDisconnectedAsync(eventArgs);
            }

            protected internal override void OnRpcRoundtrip(IRpcRoundtripArgs rpcRoundtripArgs,
                                                            TimeSpan localElapsed, TimeSpan remoteElapsed,
                                                            TimeSpan sendLatency, TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
            {
                // Casts the arguments to the hub-specific interface; round-trip args of any other
                // type throw InvalidCastException.
                m_rpcHubClient.OnRpcRoundtrip((IRpcHubRoundtripArgs)rpcRoundtripArgs, localElapsed, remoteElapsed, sendLatency, networkLatency, dispatchLatency, totalLatency);
            }

            protected internal override object ConvertExceptionToResult(RpcConnection rpcConnection, System.Exception exception)
            {
                // Exception and result conversions are delegated with the hub connection taken
                // from the connection's Tag.
                return m_rpcHubClient.ConvertExceptionToResult((RpcHubConnection)rpcConnection.Tag, exception);
            }

            protected internal override Exception ConvertResultToException(RpcConnection rpcConnection, IRpcRequestInfo requestInfo, object result)
            {
                return m_rpcHubClient.ConvertResultToException((RpcHubConnection)rpcConnection.Tag, requestInfo, result);
            }
        }

        /// <summary>
        /// Adds no behaviour to InternalRpcClient; only its type is distinct.
        /// </summary>
        private sealed class GatewayRpcClient : InternalRpcClient
        {
            public GatewayRpcClient(RpcHubClient rpcHubClient, RpcOptions rpcOptions)
                : base(rpcHubClient, rpcOptions)
            {

            }
        }

        /// <summary>
        /// Fixed-capacity ring buffer of ints that keeps a running total, so Average costs one
        /// division instead of a scan.
        /// </summary>
        private struct MovingAverage
        {
            /// <summary>
            /// Doubles as the lock object; struct copies share this array and therefore share the
            /// same lock.
            /// </summary>
            private readonly int[] m_data;
            private int m_tail;
            /// <summary>
            /// Starts at 1 rather than 0, so Average returns 0 before any value is recorded instead
            /// of dividing by zero.
            /// </summary>
            private int m_size;
            private int m_total;

            public MovingAverage(int maxSize)
            {
                m_data = new int[maxSize];
                m_tail = -1;
                m_size = 1;
                m_total = 0;
            }

            /// <summary>
            /// While filling, the slot index advances and size grows from the second value on; once
            /// full, the oldest slot is overwritten and its value is subtracted from the total
            /// first. With maxSize 3, recording 4, 6, 8 and then 10 leaves slots {10, 6, 8}: the
            /// total goes 18 - 4 + 10 = 24, and the average is 8.
            /// </summary>
            public void Record(int value)
            {
                lock (m_data)
                {
                    if (m_size < m_data.Length)
                    {
                        if (m_tail >= 0)
                        {
                            m_size++;
                        }
                        m_tail++;
                    }
                    else
                    {
                        // Once full, m_size equals the capacity, so this wraps the index back to
                        // slot 0 after the last slot.
                        m_tail = (m_tail + 1) % m_size;
                        m_total -= m_data[m_tail];
                    }
                    m_total += value;
                    m_data[m_tail] = value;
                }
            }

            public int Average
            {
                get
                {
                    lock (m_data)
                    {
                        // Integer division truncates: a total of 7 over 2 values gives 3.
                        return m_total / m_size;
                    }
                }
            }
        }

        /// <summary>
        /// Stops the client task. If the transition has already started this
        /// method does not wait but returns the original Task that was returned to the first caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<bool> StopAsync()
        {
            return StopAsync(RpcClient.DefaultStopTimeout);
        }

        /// <summary>
        /// Stops the client task. If the transition has already started this
        /// method does not wait but returns the original Task that was returned to the first caller.
        /// </summary>
        public Task<bool> StopAsync(TimeSpan timeout)
        {
            // The lock makes exactly one caller create the stop task. That caller's task yields
            // true; every later caller gets a continuation yielding false that rethrows the stop's
            // failure, so all callers observe the same outcome.
            lock (this.ThisLock)
            {
                if (m_internalStopAsyncTask == null)
                {
                    // Created unstarted so the field is assigned before InternalStopAsync begins;
                    // a stop that started first could otherwise race a second caller that still
                    // sees null.
                    var internalStopAsyncTask = new Task<Task>(() => InternalStopAsync(timeout));
                    m_internalStopAsyncTask = internalStopAsyncTask.Unwrap().ContinueWith((Task task2) =>
                    {
                        if (task2.IsFaulted || task2.IsCanceled)
                        {
                            task2.Wait();     // This line propagates the exception of the first failed call.
                        }
                        return true;
                    }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

                    // Started while the lock is held; InternalStopAsync runs on the thread pool
                    // and blocks on ThisLock only until this method releases it.
                    internalStopAsyncTask.Start();
                    return m_internalStopAsyncTask;
                }

                // Stays non-null after a stop completes, so calls made after a finished stop
                // return false without stopping again; Dispose(true) replaces it with a completed
                // false task.
                return m_internalStopAsyncTask.ContinueWith((Task<bool> task) =>
                {
                    if (task.IsFaulted || task.IsCanceled)
                    {
                        task.Wait();     // This line propagates the exception of the first failed call.
                    }
                    return false;
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }

        protected virtual async Task InternalStopAsync(TimeSpan timeout)
        {
            // Each step below runs in its own try/catch, so one failed step does not prevent the
            // rest of the teardown; failures are collected in order.
            using var et = Tracing.Log.RpcDebug.TraceEntryExit(new TC(m_tcms), $"{nameof(RpcHubClient)}.{nameof(InternalStopAsync)}");

            // The remaining-time budget is given to the RpcClient stop, with MinTimeLeft set to
            // one second.
            var tt = new TimeoutTracker(timeout)
                { MinTimeLeft = Constants.TimeSpanOneSecond };

            // Created lazily, so a clean stop allocates no list.
            List<Exception> exceptions = null;

            try
            {
                System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= this.NetworkChange_NetworkAddressChanged;
            }
            catch (Exception e)
            {
                if (exceptions == null)
                {
                    exceptions = new List<Exception>();
                }

                exceptions.Add(e);
            }

            // Checked once without the lock to skip locking when there is no timer, then again
            // under the lock because another thread may have cleared it.
            if (this.m_sequencedTimer != null)
            {
                lock (this.ThisLock)
                {
                    if (this.m_sequencedTimer != null)
                    {
                        try
                        {
                            this.m_sequencedTimer.DispatchAsync -= this.OnSequencedTimerAsync;
                        }
                        catch (Exception e)
                        {
                            if (exceptions == null)
                            {
                                exceptions = new List<Exception>();
                            }

                            exceptions.Add(e);
                        }

                        try
                        {
                            try
                            {
                                this.m_sequencedTimer.Dispose();
                            }
                            catch (Exception e)
                            {
                                if (exceptions == null)
                                {
                                    exceptions = new List<Exception>();
                                }

                                exceptions.Add(e);
                            }
                        }
                        finally
                        {
                            // Cleared even when Dispose throws, so a retry does not dispose the
                            // same timer again.
                            this.m_sequencedTimer = null;
                        }
                    }
                }
            }

            // Swaps the field to null and returns the previous value in one step; of two
            // concurrent stops, only one receives the client, and the other gets null and skips
            // these steps.
            var tempRpcClient = Interlocked.CompareExchange(ref this.m_rpcClient, null, this.m_rpcClient); // Atomic

            if (tempRpcClient != null)
            {
                try
                {
                    // The handler is unsubscribed before the client is stopped, so a restart event
                    // raised during the stop does not reach this hub client.
                    tempRpcClient.RestartedAsync -= this.RpcClient_RestartedAsync;
                }
                catch (Exception e)
                {
                    if (exceptions == null)
                    {
                        exceptions = new List<Exception>();
                    }

                    exceptions.Add(e);
                }

                try
                {
                    // The underlying client is stopped within the time left, then disposed whether
                    // or not the stop succeeded.
                    await tempRpcClient.StopAsync(tt.TimeLeft).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    if (exceptions == null)
                    {
                        exceptions = new List<Exception>();
                    }

                    exceptions.Add(e);
                }

                try
                {
                    await tempRpcClient.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    if (exceptions == null)
                    {
                        exceptions = new List<Exception>();
                    }

                    exceptions.Add(e);
                }
            }

            try
            {
                // Runs after the RpcClient is gone, so connection callbacks are no longer expected
                // to repopulate the state being cleared.
                this.ResetNonDisposables();
            }
            catch (Exception e)
            {
                if (exceptions == null)
                {
                    exceptions = new List<Exception>();
                }

                exceptions.Add(e);
            }

            // A single failure is thrown as-is; two or more are wrapped in an AggregateException
            // in the order they occurred.
            if (exceptions != null)
            {
                throw (exceptions.Count == 1)
                    ? exceptions[0]
                    : new AggregateException(exceptions);
            }
        }

        /// <summary>
        /// Returns per-run fields to their initial values under ThisLock, so a later start begins
        /// with empty connection maps, no servers list, revision counters at zero and the gateway
        /// flag off.
        /// </summary>
        private void ResetNonDisposables()
        {
            lock (this.ThisLock)
            {
                m_connectionsByHostId.Clear();
                m_connectionsRevision = 0;
                m_connections = Array.Empty<RpcHubConnection>();
                m_slot = 0;
                m_lastRunHadFailures = false;
                m_serversList = null;
                m_serversListRevision = 0;
                m_serversListRevisionToFetch = 0;
                m_isGatewayClient = false;
                // The connect sequence is reset to -1 rather than 0.
                m_connectSequence = -1;
                m_connectedClients = default;

                // Strips the gateway server and gateway client services from the shared options,
                // so a later non-gateway start does not keep exposing or calling them.
                m_rpcOptions.Outbound = m_rpcOptions.Outbound.Where(s => s.ServiceId != RpcGatewayServerServiceId).EnumerableToVector();
                m_rpcOptions.Inbound = m_rpcOptions.Inbound.Where(s => s.ServiceId != RpcGatewayClientServiceId).EnumerableToVector();

                m_clientOptions = default;
                m_suggestedServer = default;
                m_hostId = default;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="RpcHubClient"/> instance has been disposed.
        /// </summary>
        public bool IsDisposed { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_refCount == 0; } }

        /// <summary>
        /// Gets the reference count for this <see cref="RpcHubClient"/> instance.
        /// </summary>
        protected int RefCount { get { return m_refCount; } }

        /// <summary>
        /// Releases the unmanaged resources and optionally releases the managed resources.
        /// </summary>
        public void Dispose()
        {
            // Reference counted: only the call that brings the count to exactly zero tears down;
            // earlier calls only decrement.
            if (Interlocked.Decrement(ref m_refCount) == 0)
            {
                try
                {
                    lock (s_instances)
                    {
                        // Must build the same key format used for registration; the instance name
                        // is part of it, so same-type instances with different names keep separate
                        // entries.
                        var key = this.GetType().AssemblyQualifiedName + ", InstanceName=" + m_instanceName;
                        s_instances.Remove(key);
                    }
                    // Runs the full synchronous teardown, which blocks on any unfinished stop;
                    // GC.SuppressFinalize runs in the finally even if that teardown throws.
                    this.Dispose(true);
                }
                finally
                {
                    System.GC.SuppressFinalize(this);
                }
            }
        }

        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Decrement(ref m_refCount) == 0)
            {
                try
                {
                    lock (s_instances)
                    {
                        var key = this.GetType().AssemblyQualifiedName + ", InstanceName=" + m_instanceName;
                        s_instances.Remove(key);
                    }
                    try
                    {
                        // The stop is awaited here without blocking a thread; Dispose(true) then
                        // finds the stop task completed and skips its own blocking stop.
                        await StopAsync().ConfigureAwait(false);
                    }
                    finally
                    {
                        // Runs even when the stop throws, so the instance is always marked
                        // disposed; the stop's exception then propagates to the caller.
                        this.Dispose(true);
                    }
                }
                finally
                {
                    System.GC.SuppressFinalize(this);
                }
            }
        }

        /// <summary>
        /// The <see cref="RpcHubClient"/> Finalizer
        /// </summary>
        ~RpcHubClient()
        {
            // Finalizer path: with disposing false, only the disposed flag is set and no stop or
            // other managed work is attempted.
            this.Dispose(false);
        }

        /// <summary>
        /// Releases the unmanaged resources and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing"></param>
        [SuppressMessage("Microsoft.Usage", "CA1847:UseContainsCharOverload", Justification = "it's better in this case")]
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                try
                {
                    lock (ThisLock)
                    {
                        // The flag makes teardown run at most once across Dispose, DisposeAsync
                        // and the finalizer.
                        if (m_isDisposed)
                            return;
                        m_isDisposed = true;
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        Tracing.Log.Rpc.TraceError(new TC(m_tcms, 5762, "Dispose", OwnerInfo.RuntimeCodeSourceInfo), "RpcHubClient.Dispose - Error: {0}", e);
                    }
                    catch { }
                }

                if (disposing)
                {
                    try
                    {
                        Task<bool> stopClientTask = null;
                        lock (ThisLock)
                        {
                            // Status values below RanToCompletion mean the task has not finished,
                            // so a stop is started or joined only if none was ever requested or
                            // one is still in progress; a completed, faulted or cancelled stop is
                            // not retried.
                            if (m_internalStopAsyncTask == null || m_internalStopAsyncTask.Status < TaskStatus.RanToCompletion)
                            {
                                // StopAsync runs on the thread pool and is waited on
                                // synchronously, so this waits for an in-progress stop to finish
                                // as well.
                                stopClientTask = Task.Run<bool>(this.StopAsync);
                            }
                        }

                        stopClientTask?.ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            Tracing.Log.Rpc.TraceError(new TC(m_tcms, 5783, "Dispose", OwnerInfo.RuntimeCodeSourceInfo), "RpcHubClient.Dispose - Error: {0}", e);
                        }
                        catch { }
                    }

                    try
                    {
                        lock (ThisLock)
                        {
                            // Leaves a completed false task in place, so StopAsync calls made
                            // after disposal return false and never start another stop.
                            m_internalStopAsyncTask = Task.FromResult(false);

                        }
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            Tracing.Log.Rpc.TraceError(new TC(m_tcms, 5797, "Dispose", OwnerInfo.RuntimeCodeSourceInfo), "RpcHubClient.Dispose - Error: {0}", e);
                        }
                        catch { }
                    }
                }
            }
            finally { }
        }
    }
}
