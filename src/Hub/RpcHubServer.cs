/*
 * Runs the server side of an RPC hub over WebSocket, built on the client hub it derives from, and
 * can also act as a gateway that forwards calls between peer servers. StartServerAsync settles
 * host id and options, builds an InternalRpcServer or a GatewayRpcServer, and starts listening.
 * That inner server calls back into the private RpcServer_* handlers on accept, connecting,
 * connected and disconnect. Those handlers keep m_connectionsByHostId, the m_connections array
 * snapshot and m_connectionsRevision in step under a lock on the dictionary, then raise the public
 * async events. RpcHubServerTarget objects answer hub calls and run a disconnect watchdog, while
 * the gateway methods spread added or removed virtual connections and rebalance gateway clients
 * among peers.
 */
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using static Obrotro.Networking.WebSocket.Core.Enumerable2;
using static Obrotro.Networking.WebSocket.Rpc.Constants;

namespace Obrotro.Networking.WebSocket.Hub
{
    //Interface<#RpcHubServer#>
    public class RpcHubServer : RpcHubClient //<#RpcHubServerStart#>
    //<#RpcHubServerEnd#>
    {
        #region Member Variables
        //<#RpcHubServerMemberVariables#>
        internal RpcHubServer.InternalRpcServer m_rpcServer;
        /// <summary>
        /// Server options. The Options setter writes the same object into the client options field
        /// as well, so the server and client sides share one instance.
        /// </summary>
        protected RpcHubServerOptions m_serverOptions;
        /// <summary>
        /// Non-null only after StartServerAsync received a gateway. While set,
        /// CreateInternalRpcServer builds GatewayRpcServer, IsGatewayServer is true and the gateway
        /// branches in the connection handlers run. InternalStopAsync sets it back to null.
        /// </summary>
        internal RpcHubInterGateway m_interGateway;
        //<#RpcHubServerMemberVariablesEnd#>
        #endregion

        #region Properties
        //<#RpcHubServerProperties#>
        public RpcHubServerOptions Options { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_serverOptions; [MethodImpl(MethodImplOptions.AggressiveInlining)] protected set => m_clientOptions = m_serverOptions = value; }

        /// <summary>
        /// Trace context string that the log entries here carry. The setter stores null as an empty
        /// string and copies the value into the inner server and client when they exist, so later
        /// traces from all three agree.
        /// </summary>
        public string Tcms
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_tcms;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_tcms = value ?? string.Empty;
                // Either inner object may be null before start or after stop, so the value can be
                // set at any time. StartServerAsync replaces m_tcms with BuildTcms() when it runs.
                if (m_rpcServer != null)
                {
                    m_rpcServer.Tcms = m_tcms;
                }
                if (m_rpcClient != null)
                {
                    m_rpcClient.Tcms = m_tcms;
                }
            }
        }

        /// <summary>
        /// Raised while the WebSocket upgrade is still pending. Handlers decide through the args
        /// whether to accept, and can supply the connection properties, accept properties and app
        /// data that go back to the client.
        /// </summary>
        public event AsyncEventHandler<RpcHubServerAcceptConnectionEventArgs> ServerAcceptConnectionAsync;

        /// <summary>
        /// Raised after the new connection has been registered by host id and the revision bumped,
        /// and before the inner server's own connecting step runs.
        /// </summary>
        public event AsyncEventHandler<RpcHubServerConnectedEventArgs> ServerConnectingAsync;

        /// <summary>
        /// Raised after the inner server finishes its connected step. For a gateway client on a
        /// gateway server, the gateway updates and the rebalance counting follow the handlers.
        /// </summary>
        public event AsyncEventHandler<RpcHubServerConnectedEventArgs> ServerConnectedAsync;

        /// <summary>
        /// Raised after the connection has been removed, or found already replaced, and its
        /// revision settled. Handler errors are logged, not rethrown.
        /// </summary>
        public event AsyncEventHandler<RpcHubServerDisconnectedEventArgs> ServerDisconnectedAsync;

        /// <summary>
        /// Shared by two paths. The awaited property exchanges turn args.Response into the reply,
        /// while the one-way sends run the handlers in the background.
        /// </summary>
        public event AsyncEventHandler<RpcHubServerPropertiesReceivedEventArgs> ServerPropertiesReceivedAsync;

        /// <summary>
        /// Raised from a client's connection check so that handlers can supply a servers list and
        /// revision numbers for the reply.
        /// </summary>
        public event AsyncEventHandler<RpcHubQueryServersListEventArgs> QueryServersListAsync;

        public bool IsGatewayServer { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_interGateway != null; }

        public RpcHubInterGateway InterGateway { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_interGateway; }
        //<#RpcHubServerPropertiesEnd#>
        #endregion

        #region Constructor, Destructor, Dispose()
        //<#RpcHubServerCreateInstance#>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RpcHubServer GetServerInstance(string instanceName = "")
        {
            // Goes through the base class's per-name instance lookup and passes it a factory that
            // builds a server for that name when one is needed.
            return RpcHubClient.GetInstance(instanceName, () => new RpcHubServer(instanceName));
        }
        //<#RpcHubServerCreateInstanceEnd#>

        //<#RpcHubServerDefaultConstructor#>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected RpcHubServer(string instanceName) : base(instanceName)
        {
            // Every server can call back into its clients through the hub client contract, and it
            // answers the hub server contract through RpcHubServerTarget. Both are registered at
            // construction, before any user services.
            m_rpcOptions.AddProxies(new RpcProxy<IRpcHubClient>() { m_serviceId = RpcHubClientServiceId });
            m_rpcOptions.AddServices(new RpcService<IRpcHubServer, RpcHubServerTarget>() { m_serviceId = RpcHubServerServiceId });
        }
        //<#RpcHubServerDefaultConstructorEnd#>
        #endregion

        #region Internal and Protected Methods
        //<#RpcHubServerRpcServer#>
        protected RpcServer RpcServer { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_rpcServer; }

        /// <summary>
        /// Valid only while m_rpcServer is set, between StartServerAsync and stop.
        /// </summary>
        protected IWebSocketListener WebSocketListener { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_rpcServer.WebSocketListener; }
        //<#RpcHubServerRpcServerEnd#>
        #endregion

        #region Public Methods
        //<#RpcHubServerAddServices#>
        public RpcHubServer AddServices(params RpcService[] services)
        {
            // Adds to the shared RPC options and returns this so calls can be chained before
            // StartServerAsync.
            m_rpcOptions.AddServices(services);
            return this;
        }
        //<#RpcHubServerAddServicesEnd#>

        //<#RpcHubServerAddProxies#>
        public RpcHubServer AddProxies(params RpcProxy[] proxies)
        {
            m_rpcOptions.AddProxies(proxies);
            return this;
        }
        //<#RpcHubServerAddProxiesEnd#>

        //<#RpcHubServerClearServices#>
        public RpcHubServer ClearServices()
        {
            // Keeps only the inbound services whose id starts with '*' and drops the rest. For
            // example, ids '*hub' and 'orders' leave only '*hub'.
            m_rpcOptions.Inbound = m_rpcOptions.Inbound.Where(s => s.ServiceId.StartsWith("*", StringComparison.Ordinal)).EnumerableToVector();
            return this;
        }
        //<#RpcHubServerClearServicesEnd#>

        //<#RpcHubServerClearProxies#>
        public RpcHubServer ClearProxies()
        {
            // Same rule for outbound proxies: only entries whose id starts with '*' remain.
            m_rpcOptions.Outbound = m_rpcOptions.Outbound.Where(s => s.ServiceId.StartsWith("*", StringComparison.Ordinal)).EnumerableToVector();
            return this;
        }
        //<#RpcHubServerClearProxiesEnd#>

        //<#RpcHubServerAddEncoderKnownTypes#>
        public RpcHubServer AddEncoderKnownTypes(params Type[] knownTypes)
        {
            // Known-type registration forwards to the shared RPC options and returns this for
            // chaining, like the decoder variant below.
            m_rpcOptions.AddEncoderKnownTypes(knownTypes);
            return this;
        }
        //<#RpcHubServerAddEncoderKnownTypesEnd#>

        //<#RpcHubServerAddDecoderKnownTypes#>
        public RpcHubServer AddDecoderKnownTypes(params Type[] knownTypes)
        {
            m_rpcOptions.AddDecoderKnownTypes(knownTypes);
            return this;
        }
        //<#RpcHubServerAddDecoderKnownTypesEnd#>

        //<#RpcHubServerStartServerAsync#>
        public Task StartServerAsync(string hostId, RpcHubServerOptions options)
        {
            // Plain start with no gateway: passes null for the gateway, its URI source and its
            // options.
            return StartServerAsync(hostId, options, null, null, null);
        }

        /// <summary>
        /// Starts listening, and with a non-null interGateway also makes this a gateway server.
        /// Steps run in this order: claim the host id, settle options, register the gateway
        /// contracts, create the inner server, normalize URL prefixes, start the base hub, start
        /// listening, then start the inter-gateway layer.
        /// </summary>
        public virtual async Task StartServerAsync(string hostId, RpcHubServerOptions options, RpcHubInterGateway interGateway, RpcHubGetUrisToConnectTo getInterGatewayUris, RpcHubInterGatewayOptions interGatewayOptions)
        {
            // A null hostId is rejected before any state changes. getInterGatewayUris is required
            // only when a gateway is given.
            if (hostId == null)
            {
                throw new ArgumentNullException(nameof(hostId));
            }
            if (interGateway != null)
            {
                if (getInterGatewayUris == null)
                {
                    throw new ArgumentNullException(nameof(getInterGatewayUris));
                }
            }

            // The check and the assignment of m_hostId happen together under ThisLock. A host id
            // that is already set is accepted only when the client side set it. Without a client,
            // a second start fails with "Already started."
            lock (ThisLock)
            {
                if (m_hostId != null)
                {
                    if (m_rpcClient != null)
                    {
                        // The server and client sides share one host id and one options object. A
                        // different id fails. Null options pass only when the client also ran on
                        // defaulted options. Otherwise the options passed in must compare equal,
                        // through !=, to the object the client holds.
                        if (m_hostId != hostId)
                        {
                            throw new InvalidOperationException("Server and Client must use the same HostId.");
                        }
                        else if (options is null ? !m_clientOptionsDefaulted : m_clientOptions != options)
                        {
                            throw new InvalidOperationException("Server and Client must use the same Options.");
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("Already started.");
                    }
                }
                m_hostId = hostId;
            }

            // Trace context is rebuilt here, replacing any value set through Tcms earlier, and is
            // copied into the inner server below.
            m_tcms = BuildTcms();
            using (Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 340), $"{nameof(RpcHubServer)}.{nameof(StartServerAsync)}"))
            {
                // Null options fall back to the defaults and are marked as defaulted, which is the
                // flag the client-side check above tests on a later start.
                if (options == null)
                {
                    m_clientOptionsDefaulted = true;
                    options = RpcHubServerOptions.DefaultRpcHubServerOptions();
                }
                // The Options setter stores this object as both server and client options.
                Options = options;

                // Gateway mode registers the gateway server service and gateway client proxy, then
                // records the gateway before CreateInternalRpcServer runs so that it builds
                // GatewayRpcServer. It also forces BytesEnabled on.
                if (interGateway != null)
                {
                    AddServices(
                        new RpcService<IRpcGatewayServer>(RpcHubServerServiceId)
                        {
                            m_serviceId = RpcGatewayServerServiceId,
                        });

                    AddProxies(
                        new RpcProxy<IRpcGatewayClient>()
                        {
                            m_serviceId = RpcGatewayClientServiceId,
                        });

                    m_interGateway = interGateway;

                    if (!options.BytesEnabled)
                    {
                        // The caller's options object is changed in place, so the caller sees
                        // BytesEnabled become true.
                        options.BytesEnabled = true;

                        Log.Hub.TraceVerbose(tc: new TC(m_tcms, 355), $"{nameof(RpcHubServer)}.{nameof(StartServerAsync)} - Coerced BytesEnabled = True because it's needed for Gateway server functionality.");
                    }
                }

                // Runs before the inner server is created from m_rpcOptions, after the gateway
                // contracts were added.
                SetRpcOptions();

                m_rpcServer = CreateInternalRpcServer();

                m_rpcServer.SendTimeout = m_serverOptions.SendTimeout;
                m_rpcServer.ServerKeepAliveInterval = m_serverOptions.ServerKeepAliveInterval;
                // Tag points back to this hub. RpcHubServerTarget.Connected reads Owner.Tag to
                // find its hub server.
                m_rpcServer.Tag = this;

                m_rpcServer.Tcms = m_tcms;
                // Support object named after this instance. The time-skew checks in the accept
                // handler send their warning, error and failure traces through it.
                m_rpcServer.m_support = new Support($"WebSocket_{m_instanceName}", null);

                string[] prefixes = m_serverOptions.Urls;
                // Walks the prefixes from last to first and appends a trailing slash where one is
                // missing, in place. A prefix ending in 'hub' becomes 'hub/', and one already
                // ending in '/' is left as is. Each final value is logged with its index.
                for (int i = prefixes.Length - 1; i >= 0; i--)
                {
                    if (!prefixes[i].EndsWith("/", StringComparison.Ordinal))
                    {
                        prefixes[i] += "/";
                    }

                    Log.Hub.TraceInformation(tc: new TC(m_tcms, 376), $"{nameof(RpcHubServer)}.{nameof(StartServerAsync)} - Url[{{0}}]='{{1}}'", i, prefixes[i]);
                }

                // Only a non-gateway server clears its connection tables on restart, so only it
                // subscribes.
                if (!IsGatewayServer)
                {
                    m_rpcServer.RestartedAsync += RpcServer_RestartedAsync;
                }

                // The base hub is started before listening begins. The inner server then starts
                // with the configured listener thread count and the normalized prefixes.
                await EnsureStartedAsync().ConfigureAwait(false);

                await m_rpcServer.StartServerAsync(options.ListenerThreads, prefixes).ConfigureAwait(false);

                // The gateway layer starts only after this server is listening, and receives the
                // host id, the URI source and its options.
                if (m_interGateway != null)
                {
                    await m_interGateway.StartInterGatewayAsync(this, hostId, getInterGatewayUris, interGatewayOptions).ConfigureAwait(false);

                    //Important: Must call Init() after StartInterGatewayAsync() because the gateway
                    //client/server connection objects are not initialized until after this completes.
                    ((GatewayRpcServer)m_rpcServer).Init();
                }
            }
        }
        //<#RpcHubServerStartServerAsyncEnd#>

        //<#RpcHubServerRefreshServersListAsync#>
        public Task<IDictionary<RpcHubConnection, object>> RefreshServersListAsync(long newRevision, bool force = false)
        {
            // Uses SequentialDisconnectInterval from the server options as the stagger between
            // clients.
            return RefreshServersListAsync(newRevision, m_serverOptions.SequentialDisconnectInterval, force);
        }

        //Note: It's imperative that not one single connection fail to have its servers list refreshed, so we deliver the results no matter what.
        public async Task<IDictionary<RpcHubConnection, object>> RefreshServersListAsync(long newRevision, TimeSpan staggerInterval, bool force = false)
        {
            // A negative or zero interval becomes zero, so every computed delay is then zero as
            // well.
            if (staggerInterval <= TimeSpan.Zero)
            {
                staggerInterval = TimeSpan.Zero;
            }

            using (Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 433), $"{nameof(RpcHubServer)}.{nameof(RefreshServersListAsync)} - Force={{0}}", force))
            {
                // One request object serves every send. Only its Delay is set again before each
                // send below.
                var request = new RpcHubRefreshServersListRequest()
                {
                    NewRevisionNumber = newRevision,
                    Force = force,
                };

                // Each connection maps either to its reported revision, as a boxed long, or to the
                // exception it raised, so callers can see every client's outcome in one result.
                var results = new ConcurrentDictionary<RpcHubConnection, object>();
                // Running total of the stagger delay, shared by all send tasks and advanced
                // atomically.
                int delay = 0;
                int interval = (int)staggerInterval.TotalMilliseconds;

                //Note: SemaphoreSlim is used to throttle the number of connections that can concurrently receive
                //      the update several batches of updates will be sent depending on the number of concurrent connections
                using (var semaphore = new SemaphoreSlim(Environment.ProcessorCount * 8))
                {
                    // Virtual connections are skipped. Every real connection gets its own task,
                    // and Task.WhenAll waits for all of them. The semaphore lets ProcessorCount
                    // times 8 sends run at once, for example 32 on a four-core machine.
                    await Task.WhenAll(m_connections.Where(item => !item.IsVirtual).Select(async (rpcHubConnection) =>
                    {
                        await semaphore.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            // Interlocked.Add advances the shared total and returns the new value.
                            // With a 200 ms interval the sends compute 200, 400 and 600 ms, and so
                            // on, in the order they pass the semaphore.
                            request.Delay = TimeSpan.FromMilliseconds(Interlocked.Add(ref delay, interval));
                            long currentRevision = 0; //Initialize in case Log.Hub.TraceInformation() faults.

                            Log.Hub.TraceInformation(tc: new TC(m_tcms, 453), $"{nameof(RpcHubServer)}.{nameof(RefreshServersListAsync)} - [HostId='{{0}}', ConnectionId='{{1}}'] Sending...", rpcHubConnection.HostId, rpcHubConnection.ConnectionId);
                            // The performance trace builds its message from a lambda when the
                            // scope ends, so it reads currentRevision after the reply has set it.
                            using (Log.Hub.TracePerformance(tc: new TC(m_tcms, 454), sw => string.Format(CultureInfo.InvariantCulture, $"{nameof(RpcHubServer)}.{nameof(RefreshServersListAsync)} - [HostId='{{0}}', ConnectionId='{{1}}', CurrentRevision={{2}}] Took: {{3}}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, currentRevision, sw.Elapsed)))
                            {
                                var reply = await rpcHubConnection.Connection.GetChannel<IRpcHubClient>(RpcHubClientServiceId).RefreshServersListAsync(request).ConfigureAwait(false);
                                currentRevision = reply.CurrentRevisionNumber;
                                results.TryAdd(rpcHubConnection, (object)currentRevision);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure is recorded in the results instead of being rethrown, so
                            // one failing client does not stop the others. The error is logged
                            // only while the hub is not disposed.
                            results.TryAdd(rpcHubConnection, ex);
                            if (!IsDisposed)
                            {
                                Log.Hub.TraceError(tc: new TC(m_tcms, 466), $"{nameof(RpcHubServer)}.{nameof(RefreshServersListAsync)} - [HostId='{{0}}', ConnectionId='{{1}}'] Error: {{2}}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, ex);
                            }
                        }
                        finally
                        {
                            // Released in finally so that a failing send still frees its slot for
                            // the next connection.
                            semaphore.Release();
                        }
                    })).ConfigureAwait(false);
                }

                return results;
            }
        }
        //<#RpcHubServerRefreshServersListAsyncEnd#>

        //<#RpcHubServerDisconnectNonGatewayClientsAsync#>
        public Task<IDictionary<RpcHubConnection, Exception>> DisconnectNonGatewayClientsAsync(DynamicProperties properties = null, string closeStatusDescription = null)
        {
            // Targets connections that are neither gateway clients nor virtual, staggered by
            // SequentialDisconnectInterval from the options.
            return DisconnectSequentiallyAsync(item => !item.IsGatewayClient && !item.IsVirtual, m_serverOptions.SequentialDisconnectInterval, properties, closeStatusDescription);
        }

        public Task<IDictionary<RpcHubConnection, Exception>> DisconnectNonGatewayClientsAsync(TimeSpan staggerInterval, DynamicProperties properties = null, string closeStatusDescription = null)
        {
            return DisconnectSequentiallyAsync(item => !item.IsGatewayClient && !item.IsVirtual, staggerInterval, properties, closeStatusDescription);
        }

        /// <summary>
        /// Selects every connection flagged as a gateway client and uses the configured stagger.
        /// </summary>
        public Task<IDictionary<RpcHubConnection, Exception>> DisconnectGatewayClientsAsync(DynamicProperties properties = null, string closeStatusDescription = null)
        {
            return DisconnectSequentiallyAsync(item => item.IsGatewayClient, m_serverOptions.SequentialDisconnectInterval, properties, closeStatusDescription);
        }

        public Task<IDictionary<RpcHubConnection, Exception>> DisconnectGatewayClientsAsync(TimeSpan staggerInterval, DynamicProperties properties = null, string closeStatusDescription = null)
        {
            return DisconnectSequentiallyAsync(item => item.IsGatewayClient, staggerInterval, properties, closeStatusDescription);
        }

        //Note: It's imperative that not one single connection fail to be disconnected, so we deliver the results no matter what.
        public async Task<IDictionary<RpcHubConnection, Exception>> DisconnectSequentiallyAsync(Func<RpcHubConnection, bool> predicate, TimeSpan staggerInterval, DynamicProperties properties = null, string closeStatusDescription = null)
        {
            // For each matching connection, starts a background task that asks the client to
            // prepare through PreDisconnectAsync and then closes the socket. It waits the stagger
            // interval, moves to the next connection, and finally waits for all the tasks it
            // started. With three matches and a 1 s interval, the three tasks start at about 0, 1
            // and 2 s.
            using (Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 566), $"{nameof(RpcHubServer)}.{nameof(DisconnectSequentiallyAsync)}"))
            {
                var results = new ConcurrentDictionary<RpcHubConnection, Exception>();

                if (staggerInterval <= TimeSpan.Zero)
                {
                    staggerInterval = TimeSpan.Zero;
                }

                // The caller's properties are wrapped once and the same wrapper is sent to every
                // client in the pre-disconnect call.
                var props = new Properties() { Dictionary = (Dictionary<string, object>)properties };
                var tasks = new List<Task>();
                foreach (var rpcHubConnection in m_connections.Where(predicate))
                {
                    try
                    {
                        tasks.Add(Task.Run(async () =>
                        {
                            try
                            {
                                // The pre-disconnect call gets a ten-second send timeout, set on
                                // the caller-side RPC context just before the call.
                                var channel = rpcHubConnection.GetChannel<IRpcHubClient>(RpcHubClientServiceId);
                                RpcContext.CallerSide.SendTimeout = TimeSpanTenSeconds;
                                await channel.PreDisconnectAsync(props).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                // A failed pre-disconnect is only logged. The finally block below
                                // still closes the connection.
                                if (!IsDisposed)
                                {
                                    Log.Hub.TraceError(tc: new TC(m_tcms, 599), $"{nameof(RpcHubServer)}.{nameof(DisconnectSequentiallyAsync)} - [HostId='{{0}}', ConnectionId='{{1}}'] Error: {{2}}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, ex);
                                }
                            }
                            finally
                            {
                                Log.Hub.TraceInformation(tc: new TC(m_tcms, 604), $"{nameof(RpcHubServer)}.{nameof(DisconnectSequentiallyAsync)} - [HostId='{{0}}', ConnectionId='{{1}}'] Disconnecting...", rpcHubConnection.HostId, rpcHubConnection.ConnectionId);
                                // The close runs in finally, whether or not the pre-disconnect
                                // succeeded.
                                await rpcHubConnection.Connection.DisconnectAsync(closeStatusDescription).ConfigureAwait(false);
                            }
                        }));
                        // The stagger is awaited after starting each task, so the loop spaces out
                        // the starts without waiting for earlier disconnects to finish.
                        await Task.Delay(staggerInterval).ConfigureAwait(false);
                        // A null entry means the connection's task was started and the stagger
                        // elapsed. It does not show how the close itself ended.
                        results.TryAdd(rpcHubConnection, null);
                    }
                    catch (Exception ex)
                    {
                        // Only failures in starting the task or in the delay land here. They are
                        // recorded against that connection and the loop continues with the next
                        // one.
                        results.TryAdd(rpcHubConnection, ex);
                        if (!IsDisposed)
                        {
                            Log.Hub.TraceError(tc: new TC(m_tcms, 621), $"{nameof(RpcHubServer)}.{nameof(DisconnectSequentiallyAsync)} - [HostId='{{0}}', ConnectionId='{{1}}'] Error: {{2}}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, ex);
                        }
                    }
                }

                // Waits for every started pre-disconnect and close before the results are
                // returned.
                await Task.WhenAll(tasks).ConfigureAwait(false);

                return results;
            }
        }
        //<#RpcHubServerDisconnectSequentiallyAsyncEnd#>

        //<#RpcHubServerInspectorsProperties#>
        public IRpcRequestOutInspector ServerRequestOutInspector { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_rpcServer.RequestOutInspector; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => m_rpcServer.RequestOutInspector = value; }

        /// <summary>
        /// Server-side inspectors pass straight through to the inner server, so they need a started
        /// server.
        /// </summary>
        public IRpcRequestInInspector ServerRequestInInspector { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_rpcServer.RequestInInspector; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => m_rpcServer.RequestInInspector = value; }

        public IRpcReplyOutInspector ServerReplyOutInspector { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_rpcServer.ReplyOutInspector; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => m_rpcServer.ReplyOutInspector = value; }

        public IRpcReplyInInspector ServerReplyInInspector { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_rpcServer.ReplyInInspector; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => m_rpcServer.ReplyInInspector = value; }

        /// <summary>
        /// Each combined inspector property reports a value only when the server and client sides
        /// hold the same inspector, and null otherwise. Setting assigns the value to both sides,
        /// server first.
        /// </summary>
        public override IRpcRequestOutInspector RequestOutInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => ServerRequestOutInspector == ClientRequestOutInspector ? ServerRequestOutInspector : null;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => ServerRequestOutInspector = ClientRequestOutInspector = value;
        }

        public override IRpcRequestInInspector RequestInInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => ServerRequestInInspector == ClientRequestInInspector ? ServerRequestInInspector : null;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => ServerRequestInInspector = ClientRequestInInspector = value;
        }

        public override IRpcReplyOutInspector ReplyOutInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => ServerReplyOutInspector == ClientReplyOutInspector ? ServerReplyOutInspector : null;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => ServerReplyOutInspector = ClientReplyOutInspector = value;
        }

        public override IRpcReplyInInspector ReplyInInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => ServerReplyInInspector == ClientReplyInInspector ? ServerReplyInInspector : null;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => ServerReplyInInspector = ClientReplyInInspector = value;
        }
        //<#RpcHubServerInspectorsPropertiesEnd#>

        //<#RpcHubServerTryGetChannelByConnectionId#>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelByConnectionId<TContract>(string connectionId) where TContract : class
        {
            // Looks in the server's own connections first, then in the client side's connections
            // when a client exists. The first hit wins, so an id present in both resolves to the
            // server connection. Returns null when neither holds the id.
            if (m_rpcServer.m_connections.TryGetValue(connectionId, out RpcConnection rpcConnection) ||
                m_rpcClient != null && m_rpcClient.m_connections.TryGetValue(connectionId, out rpcConnection))
            {
                return rpcConnection.GetChannel<TContract>();
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelByConnectionId<TContract>(string serviceId, string connectionId) where TContract : class
        {
            if (m_rpcServer.m_connections.TryGetValue(connectionId, out RpcConnection rpcConnection) ||
                m_rpcClient != null && m_rpcClient.m_connections.TryGetValue(connectionId, out rpcConnection))
            {
                // Picks the channel registered under serviceId instead of the default channel for
                // the contract.
                return rpcConnection.GetChannel<TContract>(serviceId);
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelByConnectionId<TContract>(string connectionId, out RpcHubConnection rpcHubConnection) where TContract : class
        {
            if (m_rpcServer.m_connections.TryGetValue(connectionId, out RpcConnection rpcConnection) ||
                m_rpcClient != null && m_rpcClient.m_connections.TryGetValue(connectionId, out rpcConnection))
            {
                // The hub connection is the object kept in the RPC connection's Tag.
                rpcHubConnection = (RpcHubConnection)rpcConnection.Tag;
                return rpcConnection.GetChannel<TContract>();
            }
            // Both outputs are null on a miss.
            rpcHubConnection = null;
            return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelByConnectionId<TContract>(string serviceId, string connectionId, out RpcHubConnection rpcHubConnection) where TContract : class
        {
            if (m_rpcServer.m_connections.TryGetValue(connectionId, out RpcConnection rpcConnection) ||
                m_rpcClient != null && m_rpcClient.m_connections.TryGetValue(connectionId, out rpcConnection))
            {
                rpcHubConnection = (RpcHubConnection)rpcConnection.Tag;
                return rpcConnection.GetChannel<TContract>(serviceId);
            }
            rpcHubConnection = null;
            return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcHubConnection TryGetConnectionById(string connectionId)
        {
            if (m_rpcServer.m_connections.TryGetValue(connectionId, out RpcConnection rpcConnection) ||
                m_rpcClient != null && m_rpcClient.m_connections.TryGetValue(connectionId, out rpcConnection))
            {
                return (RpcHubConnection)rpcConnection.Tag;
            }
            return null;
        }
        //<#RpcHubServerTryGetChannelByConnectionIdEnd#>
        #endregion

        #region Protected Methods
        //<#RpcHubServerOnHubAcceptConnectionAsync#>
        protected virtual async Task OnServerAcceptConnectionAsync(RpcHubServerAcceptConnectionEventArgs eventArgs)
        {
            // Copies the event delegate to a local before testing it, then awaits the handlers. A
            // handler exception is logged and swallowed, so the accept decision is read from the
            // args as they stand.
            using (Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 912), $"{nameof(RpcHubServer)}.{nameof(OnServerAcceptConnectionAsync)}"))
            {
                var serverAcceptConnectionAsync = ServerAcceptConnectionAsync;
                if (serverAcceptConnectionAsync != null)
                {
                    try
                    {
                        await serverAcceptConnectionAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                        {
                            Log.Hub.TraceError(tc: new TC(m_tcms, 926), $"{nameof(RpcHubServer)}.{nameof(OnServerAcceptConnectionAsync)} - Error: {{0}}", ex);
                        }
                    }
                }
            }
        }
        //<#RpcHubServerOnHubAcceptConnectionAsyncEnd#>

        //<#RpcHubServerOnHubConnectingAsync#>
        protected virtual async Task OnServerConnectingAsync(RpcHubServerConnectedEventArgs eventArgs)
        {
            // Same pattern for the connecting event: handler errors are logged here and do not
            // reach RpcServer_ServerConnectingAsync.
            using (Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 948), $"{nameof(RpcHubServer)}.{nameof(OnServerConnectingAsync)}"))
            {
                var serverConnectingAsync = ServerConnectingAsync;
                if (serverConnectingAsync != null)
                {
                    try
                    {
                        await serverConnectingAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                        {
                            Log.Hub.TraceError(tc: new TC(m_tcms, 962), $"{nameof(RpcHubServer)}.{nameof(OnServerConnectingAsync)} - Error: {{0}}", ex);
                        }
                    }
                }
            }
        }
        //<#RpcHubServerOnHubConnectingAsyncEnd#>

        //<#RpcHubServerOnHubConnectedAsync#>
        protected virtual async Task OnServerConnectedAsync(RpcHubServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 983), $"{nameof(RpcHubServer)}.{nameof(OnServerConnectedAsync)}"))
            {
                // With up to 100 connections, each one is listed on its own line and the new one
                // is marked with a leading '*'. Above that, only the count, the new connection and
                // the revision are logged.
                if (m_connections.Length <= 100)
                {
                    Log.Hub.TraceVerbose(tc: new TC(m_tcms, 987), $"{nameof(RpcHubServer)}.{nameof(OnServerConnectedAsync)} - {{0}} Connection(s): {{1}} \nConnectionsRevision={{2}}", m_connections.Length, m_connections.Length > 0 ? "\n{\n  " + string.Join(",\n  ", m_connections.Select(c => (eventArgs.Connection == c ? "*[" : " [") + c + "]")) + "\n}" : "{ }", eventArgs.ConnectionsRevision);
                }
                else
                {
                    Log.Hub.TraceVerbose(tc: new TC(m_tcms, 994), $"{nameof(RpcHubServer)}.{nameof(OnServerConnectedAsync)} - {{0}} Connection(s): \n{{{{\n  *[{{1}}]\n   . . .\n}}}} ConnectionsRevision={{2}}", m_connections.Length, eventArgs.Connection, eventArgs.ConnectionsRevision);
                }

                var serverConnectedAsync = ServerConnectedAsync;
                if (serverConnectedAsync != null)
                {
                    try
                    {
                        await serverConnectedAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                        {
                            Log.Hub.TraceError(tc: new TC(m_tcms, 1012), $"{nameof(RpcHubServer)}.{nameof(OnServerConnectedAsync)} - Error: {{0}}", ex);
                        }
                    }
                }
            }
        }
        //<#RpcHubServerOnHubConnectedAsyncEnd#>

        //<#RpcHubServerOnHubDisconnectedAsync#>
        protected virtual async Task OnServerDisconnectedAsync(RpcHubServerDisconnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 1029), $"{nameof(RpcHubServer)}.{nameof(OnServerDisconnectedAsync)} - [{{0}}]", eventArgs.Connection))
            {
                // Reads Connections rather than m_connections. Up to 100 values are listed, and
                // above that only the count is logged.
                if (Connections.Count <= 100)
                {
                    Log.Hub.TraceVerbose(tc: new TC(m_tcms, 1033), $"{nameof(RpcHubServer)}.{nameof(OnServerDisconnectedAsync)} - {{0}} Connection(s): {{1}}", Connections.Count, Connections.Count > 0 ? "\n{\n   " + string.Join(",\n   ", Connections.Select(c => "[" + c.Value?.ToString() + "]")) + "\n}" : "{ }");
                }
                else
                {
                    Log.Hub.TraceVerbose(tc: new TC(m_tcms, 1039), $"{nameof(RpcHubServer)}.{nameof(OnServerDisconnectedAsync)} - {{0}} Connection(s): {{{{ . . . }}}}", Connections.Count);
                }

                var serverDisconnectedAsync = ServerDisconnectedAsync;
                if (serverDisconnectedAsync != null)
                {
                    try
                    {
                        await serverDisconnectedAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                        {
                            Log.Hub.TraceError(tc: new TC(m_tcms, 1054), $"{nameof(RpcHubServer)}.{nameof(OnServerDisconnectedAsync)} - Error: {{0}}", ex);
                        }
                    }
                }
            }
        }
        //<#RpcHubServerOnHubDisconnectedAsyncEnd#>

        //<#RpcHubServerOnServerPropertiesReceivedAsync#>
        protected virtual async Task<DynamicProperties> OnServerPropertiesReceivedAsync(RpcHubConnection from, DynamicProperties properties, PropertiesReceivedScenario scenario)
        {
            // Unlike the other raisers, this one has no catch, so a handler exception faults the
            // returned task and reaches the awaiting caller. Without subscribers it returns null.
            // Otherwise it returns whatever the handlers left in args.Response.
            using (Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 1075), $"{nameof(RpcHubServer)}.{nameof(OnServerPropertiesReceivedAsync)}"))
            {
                var serverPropertiesReceivedAsync = ServerPropertiesReceivedAsync;
                if (serverPropertiesReceivedAsync != null)
                {
                    var eventArgs = new RpcHubServerPropertiesReceivedEventArgs(@from, properties, scenario, false);
                    await serverPropertiesReceivedAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
                    return eventArgs.Response;
                }
                return null;
            }
        }

        protected virtual void OnPropertiesReceivedOneWay(RpcHubConnection from, DynamicProperties properties, PropertiesReceivedScenario scenario)
        {
            // Starts the handlers on the thread pool and returns at once. The returned task is not
            // observed, so handler failures are not logged here.
            using (Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 1099), $"{nameof(RpcHubServer)}.{nameof(OnPropertiesReceivedOneWay)}"))
            {
                var serverPropertiesReceivedAsync = ServerPropertiesReceivedAsync;
                if (serverPropertiesReceivedAsync != null)
                {
                    var eventArgs = new RpcHubServerPropertiesReceivedEventArgs(@from, properties, scenario, false);
                    Task.Run(() => serverPropertiesReceivedAsync.InvokeAsync(eventArgs));

                    // Yield back to caller without waiting the invocation
                    return;
                }
            }
        }
        //<#RpcHubServerOnServerPropertiesReceivedAsyncEnd#>

        //<#RpcHubServerOnHubQueryServersListAsync#>
        protected virtual async Task OnQueryServersListAsync(RpcHubQueryServersListEventArgs eventArgs)
        {
            // The delegate copy and the call both sit inside the try, so any handler failure is
            // logged and swallowed. The connection check then continues with whatever the args
            // hold.
            using (Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 1118), $"{nameof(RpcHubServer)}.{nameof(OnQueryServersListAsync)}"))
            {
                try
                {
                    var queryServersListAsync = QueryServersListAsync;
                    if (queryServersListAsync != null)
                    {
                        await queryServersListAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(tc: new TC(m_tcms, 1133), $"{nameof(RpcHubServer)}.{nameof(OnQueryServersListAsync)} - Error: {{0}}", ex);
                    }
                }
            }
        }
        //<#RpcHubServerOnHubQueryServersListAsyncEnd#>
        #endregion

        #region RpcClient Overrides
        protected override RpcClient Owner
        {
            // Reads m_rpcServer, so it is null before start and after stop.
            get => m_rpcServer;
        }

        protected internal override void OnRpcRoundtrip(IRpcHubRoundtripArgs rpcHubRoundtripArgs, TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency, TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
        {
            // Adds the connection id to the trace context so round-trip entries can be filtered
            // per connection. All latencies are logged in milliseconds with two decimals.
            var tc = new TC(m_tcms, 1186);
            tc.Add("ConnectionId", rpcHubRoundtripArgs.Connection.ConnectionId);
            Log.Rpc.TraceInformation(tc: tc, $"{nameof(RpcHubServer)}.{nameof(OnRpcRoundtrip)} - [MessageId='{{0}}', ServiceId='{{1}}', OperationId='{{2}}', Local={{3:0.00}}, Remote={{4:0.00}}, SL={{5:0.00}}, NL={{6:0.00}}, DL={{7:0.00}}, TL={{8:0.00}}, HostId='{{9}}']",
                rpcHubRoundtripArgs.RequestInfo.MessageId,
                rpcHubRoundtripArgs.RequestInfo.ServiceId,
                rpcHubRoundtripArgs.RequestInfo.OperationId,
                localElapsed.TotalMilliseconds,
                remoteElapsed.TotalMilliseconds,
                sendLatency.TotalMilliseconds,
                networkLatency.TotalMilliseconds,
                dispatchLatency.TotalMilliseconds,
                totalLatency.TotalMilliseconds,
                rpcHubRoundtripArgs.Connection.HostId
            );
        }

        /// <summary>
        /// Chosen by whether a gateway was recorded. StartServerAsync sets m_interGateway before
        /// calling this, so gateway servers get the gateway variant.
        /// </summary>
        internal virtual RpcHubServer.InternalRpcServer CreateInternalRpcServer()
        {
            return m_interGateway == null ?
                new InternalRpcServer(this, m_rpcOptions) :
                new RpcHubServer.GatewayRpcServer(this, m_rpcOptions);
        }

        protected override object ConvertExceptionToResult(RpcHubConnection rpcHubConnection, Exception exception)
        {
            // Maps the hub connection to its RPC connection, while InternalRpcServer maps the
            // other way through Tag. A derived hub can therefore override the hub-level method and
            // still reach the inner server's conversion.
            return m_rpcServer.InternalConvertExceptionToResult(rpcHubConnection.Connection, exception);
        }

        protected override Exception ConvertResultToException(RpcHubConnection rpcHubConnection, IRpcRequestInfo requestInfo, object result)
        {
            return m_rpcServer.InternalConvertResultToException(rpcHubConnection.Connection, requestInfo, result);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// First gate for a new WebSocket. It reads the hub headers, rejects bad requests with
        /// status 417, logs clock skew, raises ServerAcceptConnectionAsync, and accepts only if a
        /// handler accepted. The hub args are always stored in AcceptTag for the connecting step.
        /// </summary>
        private async Task RpcServer_ServerAcceptConnectionAsync(RpcServerAcceptConnectionEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 1260), $"{nameof(RpcHubServer)}.{nameof(RpcServer_ServerAcceptConnectionAsync)}"))
            {
                var headers = eventArgs.Context.Request.Headers;

                var hostId = headers[HostIdHeaderKey];
                // A request without the host id header is rejected at once.
                if (hostId == null)
                {
                    eventArgs.Reject(417, $"Missing required http header: \"{HostIdHeaderKey}\".");
                    return;
                }
                else if
                (
                    m_connectionsByHostId.TryGetValue(hostId, out RpcHubConnection rpcHubConnection) &&
                    rpcHubConnection.TryGetReplacedAt(out DateTime replacedAt) &&
                    DateTime.UtcNow - replacedAt < m_serverOptions.MinConnectionReplacedInterval
                )
                {
                    // A host whose existing connection was replaced less than
                    // MinConnectionReplacedInterval ago is refused, after an optional delay. With
                    // a 5 s interval, a request arriving 2 s after the last replacement is
                    // rejected, and one arriving after 6 s goes on.
                    if (m_serverOptions.ConnectionReplaceRejectDelay > TimeSpan.Zero)
                    {
                        await Task.Delay(m_serverOptions.ConnectionReplaceRejectDelay).ConfigureAwait(false);
                    }
                    eventArgs.Reject(417, $"Connection with {HostIdHeaderKey}: \"{hostId}\" was already replaced less than {m_serverOptions.MinConnectionReplacedInterval} ago.");
                    return;
                }

                // The gateway-client header counts only on a gateway server, and only when its
                // value equals 'True' ignoring case. Any other case is a regular client.
                var isGatewayClient = m_interGateway == null ? false : string.Equals(headers[GatewayClientHeaderKey], bool.TrueString, StringComparison.OrdinalIgnoreCase);

                // A missing or unparsable sequence leaves connectSequence at 0.
                int.TryParse(headers[ConnectSequenceHeaderKey], out int connectSequence);

                var utcNow = DateTime.UtcNow;
                DateTime connectTime;
                TimeSpan timeSkew;
                var connectTimeString = headers[ConnectTimeHeaderKey];
                // The connect time must use the 'R' (RFC 1123) format and is read as UTC. If it is
                // missing or does not parse, the server's own time is used and the skew is zero.
                if (DateTimeOffset.TryParseExact(connectTimeString, "R", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var connectTimeAsDto))
                {
                    connectTime = connectTimeAsDto.UtcDateTime;
                    timeSkew = utcNow - connectTime;
                    // Duration makes the skew absolute, so a client clock 40 s ahead and one 40 s
                    // behind both give 40 s.
                    timeSkew = timeSkew.Duration();
                    // Thresholds are tested from smallest to largest. Past verbose it logs at
                    // verbose, past information at information, past warning as a support warning,
                    // past error as an error, and past failure as a failure. The nesting works
                    // only when the thresholds rise in that order.
                    if (timeSkew > m_serverOptions.m_timeSkewVerbose)
                    {
                        var rfc1123ConnectTimeString = connectTime.ToString();
                        var timeSkewString = (utcNow - connectTime).ToString(@"hh\:mm\:ss");

                        if (timeSkew > m_serverOptions.m_timeSkewInformation)
                        {
                            if (timeSkew > m_serverOptions.m_timeSkewWarning)
                            {
                                if (timeSkew > m_serverOptions.m_timeSkewError)
                                {
                                    if (timeSkew > m_serverOptions.m_timeSkewFailure)
                                    {
                                        var tc = new TC(m_tcms, 1327);
                                        // The '*Event' tag is added for the failure, error and
                                        // warning levels but not for the two lower ones.
                                        tc.Add("*Event");
                                        tc.Add("EventName", "ClientServerTimeSync300");
                                        tc.Add("ClientHostId", hostId);
                                        tc.Add("ClientConnectTime", rfc1123ConnectTimeString);
                                        tc.Add("TimeSkew", timeSkewString);
                                        m_rpcServer.m_support.TraceFailure(Log.Hub, tc, "WebSocket.ClientServerTimeSync300 : Client: '{0}' Time skew is: {1:hh\\:mm\\:ss}", hostId, timeSkew);
                                    }
                                    else
                                    {
                                        var tc = new TC(m_tcms, 1339);
                                        tc.Add("*Event");
                                        tc.Add("EventName", "ClientServerTimeSync180");
                                        tc.Add("ClientHostId", hostId);
                                        tc.Add("ClientConnectTime", rfc1123ConnectTimeString);
                                        tc.Add("TimeSkew", timeSkewString);
                                        m_rpcServer.m_support.TraceError(Log.Hub, tc, "WebSocket.ClientServerTimeSync180 : Client: '{0}' Time skew is: {1}", hostId, timeSkewString);
                                    }
                                }
                                else
                                {
                                    var tc = new TC(m_tcms, 1352);
                                    tc.Add("*Event");
                                    tc.Add("EventName", "ClientServerTimeSync60");
                                    tc.Add("ClientHostId", hostId);
                                    tc.Add("ClientConnectTime", rfc1123ConnectTimeString);
                                    tc.Add("TimeSkew", timeSkewString);
                                    m_rpcServer.m_support.TraceWarning(Log.Hub, tc, "WebSocket.ClientServerTimeSync60 : Client: '{0}' Time skew is: {1}", hostId, timeSkewString);
                                }
                            }
                            else
                            {
                                var tc = new TC(m_tcms, 1365);
                                tc.Add("EventName", "ClientServerTimeSync30");
                                tc.Add("ClientHostId", hostId);
                                tc.Add("ClientConnectTime", rfc1123ConnectTimeString);
                                tc.Add("TimeSkew", timeSkewString);
                                Log.Hub.TraceInformation(tc: tc, "WebSocket.ClientServerTimeSync30 : Client: '{0}' Time skew is: {1}", hostId, timeSkewString);
                            }
                        }
                        else
                        {
                            var tc = new TC(m_tcms, 1377);
                            tc.Add("EventName", "ClientServerTimeSync10");
                            tc.Add("ClientHostId", hostId);
                            tc.Add("ClientConnectTime", rfc1123ConnectTimeString);
                            tc.Add("TimeSkew", timeSkewString);
                            Log.Hub.TraceVerbose(tc: tc, "WebSocket.ClientServerTimeSync10 : Client: '{0}' Time skew is: {1}", hostId, timeSkewString);
                        }
                    }
                }
                else
                {
                    connectTime = utcNow;
                    timeSkew = TimeSpan.Zero;
                }

                // The version header defaults to "1.0" when absent. All parsed values go into the
                // hub args that handlers inspect.
                var rpcHubAcceptConnectionEventArgs = new RpcHubServerAcceptConnectionEventArgs(eventArgs, RpcHubVersionFromString(headers[RpcHubVersionHeaderKey] ?? "1.0"), hostId, eventArgs.Context.Request.Url, isGatewayClient, connectSequence, connectTime, timeSkew);

                await OnServerAcceptConnectionAsync(rpcHubAcceptConnectionEventArgs).ConfigureAwait(false);

                // The accept reply is built only on acceptance. It carries this server's version
                // and host id, the connection and accept properties chosen by handlers, and any
                // app data.
                if (rpcHubAcceptConnectionEventArgs.IsAccepted)
                {
                    var acceptData = new RpcHubAcceptData()
                    {
                        RpcHubVersion = RpcHubVersion.ToString(),
                        HostId = m_hostId,
                        ConnectionProperties = (Dictionary<string, object>)rpcHubAcceptConnectionEventArgs.ClientConnectionProperties,
                        Properties = (Dictionary<string, object>)rpcHubAcceptConnectionEventArgs.AcceptProperties,
                        AppData = rpcHubAcceptConnectionEventArgs.AcceptData,
                    };

                    eventArgs.Accept(acceptData);
                }

                // Set even when the connection was not accepted. The connecting handler casts it
                // back to RpcHubServerAcceptConnectionEventArgs.
                eventArgs.AcceptTag = rpcHubAcceptConnectionEventArgs;
            }
        }

        /// <summary>
        /// Creates the hub connection for an accepted socket and registers it by host id, replacing
        /// any older connection from the same host, then raises ServerConnectingAsync. Any
        /// exception is logged and rethrown. Because InternalRpcServer awaits this before its base
        /// connecting step, a throw also stops that step.
        /// </summary>
        private async Task RpcServer_ServerConnectingAsync(RpcServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 1428), $"{nameof(RpcHubServer)}.{nameof(RpcServer_ServerConnectingAsync)}"))
            {
                try
                {
                    var rpcHubServerAcceptConnectionEventArgs = (RpcHubServerAcceptConnectionEventArgs)eventArgs.AcceptTag;

                    var rpcHubConnection = new RpcHubConnection(
                        rpcHubVersion: rpcHubServerAcceptConnectionEventArgs.RpcHubVersion,
                        owner: this,
                        rpcConnection: eventArgs.Connection,
                        hostId: rpcHubServerAcceptConnectionEventArgs.HostId,
                        requestUri: rpcHubServerAcceptConnectionEventArgs.RequestUri,
                        properties: rpcHubServerAcceptConnectionEventArgs.ServerConnectionProperties,
                        connectSequence: rpcHubServerAcceptConnectionEventArgs.ConnectSequence,
                        connectTime: rpcHubServerAcceptConnectionEventArgs.ConnectTime
                    )
                    {
                        RemoteEndPointAddress = rpcHubServerAcceptConnectionEventArgs.Context.Request.RemoteEndPoint.Address.ToString(),
                    };

                    Log.Hub.TraceInformation(tc: new TC(m_tcms, 1453), $"{nameof(RpcHubServer)}.{nameof(RpcServer_ServerConnectingAsync)} - [{{0}}]", rpcHubConnection);

                    long connectionsRevision;
                    string connectionIdReplaced;
                    RpcHubServerConnectedEventArgs rpcHubServerConnectedEventArgs;
                    // Registration runs under the dictionary lock that the disconnect and restart
                    // handlers also take, so the dictionary, the m_connections snapshot and the
                    // revision change together.
                    lock (m_connectionsByHostId)
                    {
                        //Note: Under load it's possible that this connection object has already been closed prematurely
                        //      due to the connection attempt not meeting the response timeout or other edge cases.
                        if (eventArgs.Connection.IsClosedOrClosing)
                        {
                            throw new InvalidOperationException($"The incoming connection has already closed. {nameof(rpcHubConnection.HostId)}={rpcHubConnection.HostId}, {nameof(rpcHubConnection.ConnectionId)}={rpcHubConnection.ConnectionId}");
                        }

                        // Links the RPC connection to its hub connection. The disconnect handler,
                        // the lookups and the conversions all read it back from Tag.
                        eventArgs.Connection.Tag = rpcHubConnection;

                        //Note: WebSocket Connections are established in the order they are made.  We must protect our state when
                        //      they arrive out of order. The gateways established out of order connections to themselves independent
                        //      of ordering. This does not apply in cases where the Client did not supply ConnectSequence or ConnectTime,
                        //      since they represent a non-gateway client.
                        var isIncomingNewer = true;
                        // Ordering by sequence and connect time is checked only for gateway
                        // clients. A regular client always replaces an existing connection with
                        // the same host id.
                        var exists = m_connectionsByHostId.TryGetValue(rpcHubConnection.HostId, out RpcHubConnection existingRpcHubConnection);
                        if (exists && rpcHubConnection.IsGatewayClient)
                        {
                            isIncomingNewer = IncomingConnectionIsNewer(
                                hostId: rpcHubConnection.HostId,
                                existingConnectSequence: existingRpcHubConnection.ConnectSequence,
                                existingConnectTime: existingRpcHubConnection.ConnectTime,
                                incomingConnectSequence: rpcHubConnection.ConnectSequence,
                                incomingConnectTime: rpcHubConnection.ConnectTime
                            );
                        }

                        if (exists)
                        {
                            if (!isIncomingNewer)
                            {
                                throw new InvalidOperationException($"The incoming connection is not the latest connection. {nameof(rpcHubConnection.HostId)}={rpcHubConnection.HostId}, {nameof(rpcHubConnection.ConnectionId)}={rpcHubConnection.ConnectionId}");
                            }

                            // Replacing bumps the revision twice. If the revision is at 7, removal
                            // makes it 8, which MarkAsReplaced stamps on the old connection, and
                            // the add makes it 9, which the connected args carry.
                            m_connectionsByHostId.TryRemove(rpcHubConnection.HostId, out _);

                            Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                            connectionsRevision = ++m_connectionsRevision;
                            existingRpcHubConnection.MarkAsReplaced(rpcHubConnection, connectionsRevision);
                            //Note: We must MarkAsReplaced() before DisconnectAsync() below.

                            connectionIdReplaced = existingRpcHubConnection.ConnectionId;
                            Log.Hub.TraceWarning(tc: new TC(m_tcms, 1501), $"{nameof(RpcHubServer)}.{nameof(RpcServer_ServerConnectingAsync)} - Existing connection found for {nameof(RpcHubConnection.HostId)} '{{0}}': [ConnectionId='{{1}}'] being replaced by: [ConnectionId='{{2}}']", rpcHubConnection.HostId, connectionIdReplaced, rpcHubConnection.ConnectionId);
                            // The old socket is closed on the thread pool without waiting, so the
                            // lock is not held during the close. The continuation runs only on
                            // fault or cancel, and it calls Wait only to rethrow the error into
                            // the catch for logging.
                            Task.Run(() => existingRpcHubConnection.Connection.DisconnectAsync(DisconnectedReason.LocalClose, m_serverOptions.SendTimeout)).ContinueWith(task =>
                            {
                                try
                                {
                                    if (task.IsFaulted || task.IsCanceled)
                                    {
                                        task.Wait();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (!IsDisposed)
                                    {
                                        Log.Hub.TraceError(tc: new TC(m_tcms, 1517), $"{nameof(RpcHubServer)}.{nameof(RpcServer_ServerConnectingAsync)} - Error attempting to disconnect [{{0}}]:" + Environment.NewLine + "{1}", existingRpcHubConnection, ex);
                                    }
                                }
                            }, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

                            m_connectionsByHostId.TryAdd(rpcHubConnection.HostId, rpcHubConnection);

                            Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                            connectionsRevision = ++m_connectionsRevision;
                        }
                        else
                        {
                            // A host id seen for the first time gets no replaced id and a single
                            // revision bump.
                            connectionIdReplaced = null;
                            m_connectionsByHostId.TryAdd(rpcHubConnection.HostId, rpcHubConnection);

                            Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                            connectionsRevision = ++m_connectionsRevision;
                        }
                    }

                    rpcHubServerConnectedEventArgs = new RpcHubServerConnectedEventArgs(rpcHubConnection, rpcHubServerAcceptConnectionEventArgs, connectionsRevision, connectionIdReplaced);
                    // Stored in AcceptTag so that RpcServer_ServerConnectedAsync reads these same
                    // args later.
                    eventArgs.AcceptTag = rpcHubServerConnectedEventArgs;

                    //Note: Like below, OnServerConnectedAsync() can cause RpcServer_ServerConnectedAsync() or
                    //      AsyncSemaphoreSlim connection queue to deadlock if call synchronously.
                    await OnServerConnectingAsync(rpcHubServerConnectedEventArgs).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(tc: new TC(m_tcms, 1550), $"{nameof(RpcHubServer)}.{nameof(RpcServer_ServerConnectingAsync)} - Error: {{0}}", ex);
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs after the inner server's own connected step and raises ServerConnectedAsync. For a
        /// gateway client on a gateway server, it then sends the gateway initial updates at this
        /// connection's revision. It also counts the client into the first rebalance group whose
        /// predicate matches.
        /// </summary>
        private async Task RpcServer_ServerConnectedAsync(RpcServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 1563), $"{nameof(RpcHubServer)}.{nameof(RpcServer_ServerConnectedAsync)}"))
            {
                try
                {
                    var rpcHubServerConnectedEventArgs = (RpcHubServerConnectedEventArgs)eventArgs.AcceptTag;

                    //Note: OnServerConnectedAsync() can cause RpcServer_ServerConnectedAsync() to deadlock if call synchronously.
                    await OnServerConnectedAsync(rpcHubServerConnectedEventArgs).ConfigureAwait(false);

                    if (m_interGateway != null && rpcHubServerConnectedEventArgs.Connection.IsGatewayClient)
                    {
                        try
                        {
                            m_interGateway.SendUpdatesForNewGatewayClient(rpcHubServerConnectedEventArgs.Connection, rpcHubServerConnectedEventArgs.ConnectionsRevision);
                        }
                        catch (Exception ex)
                        {
                            if (!IsDisposed)
                            {
                                Log.Hub.TraceError(tc: new TC(m_tcms, 1582), $"{nameof(RpcHubServer)}.{nameof(RpcServer_ServerConnectedAsync)} - Error: {{0}}", ex);
                            }
                            // Rethrowing here skips the rebalance count. The outer catch logs the
                            // error again and rethrows it to the inner server.
                            throw;
                        }

                        //Rebalance
                        if (m_serverOptions.RebalanceGroups != null)
                        {
                            // Each gateway client is counted in at most one group, because the
                            // first match wins and the loop breaks. A group not yet in the
                            // dictionary starts at 0, so its first client makes it 1.
                            foreach (var item in m_serverOptions.RebalanceGroups)
                            {
                                if (item.Value(rpcHubServerConnectedEventArgs.Connection))
                                {
                                    // The count dictionary is locked because both the connected
                                    // and the disconnected handlers update it.
                                    lock (m_interGateway.m_connectedClientsByGroup)
                                    {
                                        m_interGateway.m_connectedClientsByGroup.TryGetValue(item.Key, out int count);
                                        m_interGateway.m_connectedClientsByGroup[item.Key] = ++count;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(tc: new TC(m_tcms, 1614), $"{nameof(RpcHubServer)}.{nameof(RpcServer_ServerConnectedAsync)} - Error: {{0}}", ex);
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Removes a closed connection from the tables unless it was already replaced, then raises
        /// ServerDisconnectedAsync. On a gateway server it also tells peers about a removed gateway
        /// client and lowers its rebalance count. Errors are logged and not rethrown, so the inner
        /// server's own disconnect step still runs.
        /// </summary>
        private async Task RpcServer_ServerDisconnectedAsync(RpcServerDisconnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 1624), $"{nameof(RpcHubServer)}.{nameof(RpcServer_ServerDisconnectedAsync)}"))
            {
                try
                {
                    var rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;

                    string connectionIdReplacedBy;
                    long connectionsRevision;
                    lock (m_connectionsByHostId)
                    {
                        // A null Tag means the connecting step never registered this connection,
                        // for example because it closed first, so there is nothing to remove.
                        if (rpcHubConnection == null)
                        {
                            return;
                        }

                        connectionIdReplacedBy = rpcHubConnection.GetReplacedBy();
                        if (connectionIdReplacedBy == null)
                        {
                            //This server normally removed this connection out of its collection.
                            if (m_connectionsByHostId.TryGetValue(rpcHubConnection.HostId, out RpcHubConnection existingRpcHubConnection))
                            {
                                // The entry is removed only if it is this very object. A different
                                // connection under the same host id is left in place and logged as
                                // unexpected, and the revision is then taken from the
                                // disconnecting connection itself.
                                if (existingRpcHubConnection == rpcHubConnection)
                                {
                                    m_connectionsByHostId.TryRemove(rpcHubConnection.HostId, out _);

                                    Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                                    connectionsRevision = ++m_connectionsRevision;
                                }
                                else
                                {
                                    connectionsRevision = rpcHubConnection.GetConnectionsRevision();
                                    var tc = new TC(m_tcms, 1653);
                                    tc.Add("*Event");
                                    tc.Add("Guid", "45DBFF1A-32E7-4919-93BB-E4BA14E1D56A");
                                    Log.Hub.TraceWarning(tc: tc, $"{nameof(RpcHubServer)}.{nameof(RpcServer_ServerDisconnectedAsync)} - UNEXPECTED: disconnected connection: [{{0}}]\nis not the same as existing connection: [{{1}}]", rpcHubConnection, existingRpcHubConnection);
                                }
                            }
                            else
                            {
                                connectionsRevision = rpcHubConnection.GetConnectionsRevision();
                                var tc = new TC(m_tcms, 1667);
                                tc.Add("*Event");
                                tc.Add("Guid", "45DBFF1A-32E7-4919-93BB-E4BA14E1D56A");
                                Log.Hub.TraceWarning(tc: tc, $"{nameof(RpcHubServer)}.{nameof(RpcServer_ServerDisconnectedAsync)} - UNEXPECTED: Failed to lookup disconnected connection: [{{0}}]", rpcHubConnection);
                            }
                        }
                        else
                        {
                            // This is an expected event - either disconnection race with a reconnection, or the server initiatethe
                            // disconnection for whatever reason. It was already removed from the collection in MarkAsReplaced(),
                            // called by RpcServer_ServerConnectingAsync() above.
                            connectionsRevision = rpcHubConnection.GetConnectionsRevision();
                        }
                    }

                    // When the close was caused by an error, the base exception message is
                    // appended to the entry.
                    Log.Hub.TraceInformation(tc: new TC(m_tcms, 1682), $"{nameof(RpcHubServer)}.{nameof(RpcServer_ServerDisconnectedAsync)} - [{{0}}] ConnectionsRevision={{1}}{{2}}", rpcHubConnection, connectionsRevision, eventArgs.ExceptionCaught != null ? " caused by: " + Environment.NewLine + eventArgs.ExceptionCaught.GetBaseException().Message : string.Empty);

                    //OnHubDisconnectedAsync() can cause RpcServer_ServerDisconnectedAsync() to deadlock if call synchronously.
                    var rpcHubServerDisconnectedEventArgs = new RpcHubServerDisconnectedEventArgs(rpcHubConnection, connectionsRevision, eventArgs.Reason, eventArgs.CloseStatusDescription, eventArgs.ExceptionCaught, connectionIdReplacedBy);
                    // A failing handler is logged here so that the gateway and rebalance steps
                    // below still run.
                    try
                    {
                        await OnServerDisconnectedAsync(rpcHubServerDisconnectedEventArgs).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                        {
                            Log.Hub.TraceError(tc: new TC(m_tcms, 1698), $"{nameof(RpcHubServer)}.{nameof(RpcServer_ServerDisconnectedAsync)} - {nameof(OnServerDisconnectedAsync)} failed: {{0}}", ex);
                        }
                    }

                    // Peers learn of the removal only when virtual connections are enabled. The
                    // one-way update carries this connection's identity and the settled revision.
                    if (m_interGateway != null && rpcHubConnection.IsGatewayClient)
                    {
                        //We pass Disconnected only if virtuals are enabled
                        if (m_interGateway.m_virtualsEnabled)
                        {
                            var request = new RpcInterGatewayUpdateConnectionsRequest()
                            {
                                Revision = connectionsRevision,
                                Removed = new RpcInterGatewayVirtualConnectionInfo[]
                                {
                                    new(rpcHubConnection.HostId, eventArgs.Connection.ConnectionId, rpcHubConnection.RpcHubVersion.ToString(), rpcHubConnection.ConnectSequence, rpcHubConnection.ConnectTime)
                                },
                            };

                            m_interGateway.ForEachConnectionOneWay(peerConnection =>
                            {
                                Log.Hub.TraceVerbose(tc: new TC(m_tcms, 1722), $"{nameof(RpcHubServer)}.{nameof(RpcServer_ServerDisconnectedAsync)} - Updating peer: [{{0}}] with {nameof(request.Removed)}: [{{1}}], ConnectionsRevision={{2}}", peerConnection, rpcHubConnection, connectionsRevision);
                                peerConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId).UpdateConnectionsOneWay(request);
                            });
                        }

                        //Rebalance

                        if (m_serverOptions.RebalanceGroups != null)
                        {
                            // Mirrors the connected handler: the first matching group is
                            // decremented by one and the loop stops.
                            foreach (var item in m_serverOptions.RebalanceGroups)
                            {
                                if (item.Value(rpcHubConnection))
                                {
                                    lock (m_interGateway.m_connectedClientsByGroup)
                                    {
                                        m_interGateway.m_connectedClientsByGroup.TryGetValue(item.Key, out int count);
                                        m_interGateway.m_connectedClientsByGroup[item.Key] = --count;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(tc: new TC(m_tcms, 1758), $"{nameof(RpcHubServer)}.{nameof(RpcServer_ServerDisconnectedAsync)} - Error: {{0}}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Clears every host-id entry and empties the snapshot so that clients must reconnect,
        /// while leaving the revision unchanged. Gateway servers never subscribe, and the check
        /// inside repeats that rule.
        /// </summary>
        private Task RpcServer_RestartedAsync(EventArgs e)
        {
            using (Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 1767), $"{nameof(RpcHubServer)}.{nameof(RpcServer_RestartedAsync)}"))
            {
                //It's important for WebSocket Clients to attempt a new connection to another server.
                if (!IsGatewayServer)
                {
                    lock (m_connectionsByHostId)
                    {
                        m_connectionsByHostId.Clear();
                        Interlocked.Exchange(ref m_connections, Array.Empty<RpcHubConnection>());
                    }
                }
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Hook that does nothing here. A derived server can override it to add data to the
        /// check-connection reply. It is called only for connections still registered by host id.
        /// </summary>
        internal virtual Task HandleCheckConnectionAsync(RpcHubConnection rpcHubConnection, RpcHubCheckConnectionRequest request, RpcHubCheckConnectionReply reply)
        {
            return Task.CompletedTask;
        }

        #region Handle Gateway Server Events
        /// <summary>
        /// Stops the inner server, then the inter-gateway layer, then the base hub with the time
        /// left. A failure in any step is collected and the next step still runs. At the end, a
        /// single failure is thrown as is, and several are wrapped in one AggregateException.
        /// </summary>
        protected override async Task InternalStopAsync(TimeSpan timeout)
        {
            using var li = Log.RpcDebug.TraceEntryExit(tc: new TC(m_tcms, 2020), $"{nameof(RpcHubServer)}.{nameof(InternalStopAsync)}");
            var timeoutTracker = new TimeoutTracker(timeout) { MinTimeLeft = TimeSpanOneSecond };

            List<Exception> exceptions = null;
            // Swapping m_rpcServer to null first means only one caller gets the server to stop and
            // dispose, and later calls skip this block.
            var rpcServer = Interlocked.Exchange(ref m_rpcServer, null);
            if (rpcServer != null)
            {
                try
                {
                    await rpcServer.StopAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    (exceptions ??= new()).Add(ex);
                }
                try
                {
                    await rpcServer.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    (exceptions ??= new()).Add(ex);
                }
                rpcServer = null;
            }

            if (m_interGateway != null)
            {
                try
                {
                    await m_interGateway.StopAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    (exceptions ??= new()).Add(ex);
                }

                try
                {
                    await m_interGateway.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    (exceptions ??= new()).Add(ex);
                }

                m_interGateway = null;
            }

            try
            {
                await base.InternalStopAsync(timeoutTracker.TimeLeft).ConfigureAwait(false);
            }
            catch (AggregateException ex)
            {
                // A base AggregateException is rethrown unchanged when nothing else failed.
                // Otherwise its inner exceptions join the list, so the result does not nest.
                if (exceptions == null)
                {
                    throw;
                }
                exceptions.AddRange(ex.InnerExceptions);
            }
            catch (Exception ex)
            {
                (exceptions ??= new()).Add(ex);
            }

            if (exceptions != null)
            {
                throw exceptions.Count == 1 ? exceptions[0] : new AggregateException(exceptions);
            }
        }

        /// <summary>
        /// Default listener creation goes back through the inner server to the base RpcServer
        /// implementation. InternalRpcServer routes its own override here, so a derived hub can
        /// replace the listener. The call uses m_rpcServer and passes the handler through.
        /// </summary>
        protected virtual Task<IWebSocketListener> CreateSocketListenerAsync(RpcServer handler, string[] prefixes)
        {
            return m_rpcServer.BaseCreateSocketListenerAsync(handler, prefixes);
        }

        /// <summary>
        /// Tells the gateway client on this connection that the destination id it asked to forward
        /// to was not found. Failures to send are only logged.
        /// </summary>
        internal virtual void HandleForwardTargetNotFound(RpcHubConnection rpcHubConnection, string destinationId)
        {
            using (Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 2287), $"{nameof(RpcHubServer)}.{nameof(HandleForwardTargetNotFound)} - For: [{{0}}]", rpcHubConnection))
            {
                try
                {
                    rpcHubConnection.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId).ForwardFailedOneWay(
                        new RpcGatewayForwardFailedRequest()
                        {
                            ConnectionId = destinationId,
                        }
                    );
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(tc: new TC(m_tcms, 2301), $"{nameof(RpcHubServer)}.{nameof(HandleForwardTargetNotFound)} - Error: {{0}}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Handles a gateway's report that it lost a forward target. FailVirtualConnection receives
        /// a factory that builds a not-found exception naming the gateway and the target. The
        /// target is described by its hub connection when known, otherwise by the bare connection
        /// id.
        /// </summary>
        internal void GatewayForwardFailed(RpcServer rpcOwner, RpcHubConnection gatewayHubConnection, RpcGatewayForwardFailedRequest request)
        {
            using (Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 2321), $"{nameof(RpcHubServer)}.{nameof(GatewayForwardFailed)} - From: [{{0}}]", gatewayHubConnection))
            {
                try
                {
                    FailVirtualConnection(rpcOwner, request.ConnectionId, rpcHubConnection => new RpcGatewayForwardTargetNotFoundException(string.Format(CultureInfo.CurrentCulture, $"Gateway [{nameof(RpcHubConnection.HostId)}=\"{{0}}\", {nameof(RpcHubConnection.ConnectionId)}=\"{{1}}\"] is no longer connected to the requested target Client for: [{{2}}]", gatewayHubConnection.HostId, gatewayHubConnection.ConnectionId, rpcHubConnection != null ? rpcHubConnection.ToShortString() : $"{nameof(rpcHubConnection.ConnectionId)}=\"{request.ConnectionId}\"")));
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(tc: new TC(m_tcms, 2336), $"{nameof(RpcHubServer)}.{nameof(GatewayForwardFailed)} - From: [{{0}}]. Error: {{1}}", gatewayHubConnection, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Called when a new peer gateway connects. It tells each local gateway client about the
        /// peer as an added virtual connection, sends the peer the list of local gateway clients,
        /// and one second later adds the peer to call balancing. Does nothing unless virtual
        /// connections are enabled.
        /// </summary>
        internal void MulticastAddedVirtualServerToAllGatewayClients(RpcHubConnection newInterGatewayConnection)
        {
            if (!m_interGateway.m_virtualsEnabled)
            {
                return;
            }

            using (Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 2351), $"{nameof(RpcHubServer)}.{nameof(MulticastAddedVirtualServerToAllGatewayClients)} - Added: [{{0}}]", newInterGatewayConnection))
            {
                try
                {
                    // Reads the connection array once. Every later step works on this snapshot,
                    // and the revision is read under ThisLock.
                    var connections = m_connections;
                    long connectionsRevision;
                    lock (ThisLock)
                    {
                        if (connections.Length == 0)
                        {
                            // This return sits inside the try, so the finally block below still
                            // schedules call balancing when there are no local connections.
                            return;
                        }

                        connectionsRevision = m_connectionsRevision;
                    }

                    var updateLocal = new RpcGatewayClientUpdateConnectionsRequest()
                    {
                        Revision = connectionsRevision,
                        Added = new RpcInterGatewayVirtualConnectionInfo[]
                        {
                            new(newInterGatewayConnection.HostId, newInterGatewayConnection.ConnectionId, newInterGatewayConnection.RpcHubVersion.ToString(), newInterGatewayConnection.ConnectSequence, newInterGatewayConnection.ConnectTime),
                        }
                    };

                    //Send the added connection to the locally connected clients (gateway clients only).
                    foreach (var c in connections)
                    {
                        // Only gateway clients receive virtual-connection updates. A failing send
                        // is logged and the loop continues.
                        if (c.IsGatewayClient)
                        {
                            Log.Hub.TraceVerbose(tc: new TC(m_tcms, 2380), $"{nameof(RpcHubServer)}.{nameof(MulticastAddedVirtualServerToAllGatewayClients)} - Updating gateway client: [{{0}}] with {nameof(updateLocal.Added)}: [{{1}}], ConnectionsRevision={{2}}", c, newInterGatewayConnection, connectionsRevision);
                            try
                            {
                                c.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId).UpdateConnectionsOneWay(updateLocal);
                            }
                            catch (Exception ex)
                            {
                                if (!IsDisposed)
                                {
                                    Log.Hub.TraceError(tc: new TC(m_tcms, 2394), $"{nameof(RpcHubServer)}.{nameof(MulticastAddedVirtualServerToAllGatewayClients)} - Error: {{0}}", ex);
                                }
                            }
                        }
                    }

                    //Send the non-local virtual connections to the new peer (full synchronization is a moot point because all connections are locally tied).
                    var localClients = connections.Where(c => c.IsGatewayClient).EnumerableToVector();

                    //Note: After this point there's no action needed if localClients.Length == 0 because.
                    //      1) The new peer will eventually get its updated connection table from ForEachGatewayClientConnectionOneWay() when clients connect to it.
                    //      2) If this thread was stalled while other connection events occurred, they in turn sent an RpcInterGatewayUpdateConnectionsRequest.Removed
                    //         so the new peer will eventually have its table cleaned, when its OnMulticast() method is eventually called.
                    if (localClients.Length != 0)
                    {
                        // Optional filter that chooses which connection properties travel to the
                        // peer. Without it, entries go with no properties.
                        var extractor = m_interGateway.Options.ConnectionPropertiesPropagationFilter;

                        var updateGlobal_Added = new RpcInterGatewayVirtualConnectionInfo[localClients.Length];
                        for (int i = 0; i < localClients.Length; i++)
                        {
                            var localClient = localClients[i];
                            var c = new RpcInterGatewayVirtualConnectionInfo(localClient.HostId, localClient.ConnectionId, localClient.RpcHubVersion.ToString(), localClient.ConnectSequence, localClient.ConnectTime);
                            updateGlobal_Added[i] = c;

                            //Note: We include observable connection properties as ConnectionProperties (except the private ones marked with * in the key).
                            if (extractor != null && localClient.HasProperties)
                            {
                                try
                                {
                                    // Keys beginning with '*' are never propagated, and an empty
                                    // filtered list is stored as null. If the filter throws, the
                                    // error is logged and the entry goes without properties.
                                    c.ConnectionProperties = localClient.Properties.Where(p => p.Key[0] != '*' && extractor(p)).EnumerableToVector();
                                    if (c.ConnectionProperties.Length == 0)
                                    {
                                        c.ConnectionProperties = null;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Hub.TraceError(tc: new TC(m_tcms, 2436), $"{nameof(RpcHubServer)}.{nameof(MulticastAddedVirtualServerToAllGatewayClients)} - {nameof(m_interGateway.Options.ConnectionPropertiesPropagationFilter)} failed. Error: {{0}}", ex);
                                }
                            }
                        }

                        var updateGlobal = new RpcInterGatewayUpdateConnectionsRequest()
                        {
                            Revision = connectionsRevision,
                            Added = updateGlobal_Added,
                        };

                        //We're using this verbose logging to workaround the auto truncation (of strings > 1100) of the trace manager.
                        if (localClients.Length <= 100)
                        {
                            Log.Hub.TraceVerbose(tc: new TC(m_tcms, 2450), $"{nameof(RpcHubServer)}.{nameof(MulticastAddedVirtualServerToAllGatewayClients)} - Updating peer: [{{0}}] with {nameof(updateGlobal.Added)}: {{1}} Connection(s): {{2}},\nConnectionsRevision={{3}}", newInterGatewayConnection, localClients.Length, "\n{\n   " + string.Join(",\n   ", localClients.Select(c => "[" + c + "]")) + "\n}", connectionsRevision);
                        }
                        else
                        {
                            Log.Hub.TraceVerbose(tc: new TC(m_tcms, 2458), $"{nameof(RpcHubServer)}.{nameof(MulticastAddedVirtualServerToAllGatewayClients)} - Updating peer: [{{0}}] with {nameof(updateGlobal.Added)}: {{1}} Connection(s), ConnectionsRevision={{2}}", newInterGatewayConnection, localClients.Length, connectionsRevision);
                        }

                        // A single one-way message carries every local gateway client to the new
                        // peer.
                        newInterGatewayConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId).UpdateConnectionsOneWay(updateGlobal);
                    }
                }
                finally
                {
                    if (m_interGateway != null)
                    {
                        // One second later, the peer's connection joins the forwarding rotation.
                        // The type check skips this when m_rpcServer is no longer a gateway
                        // server, such as after stop.
                        StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(TimeSpanOneSecond, state =>
                        {
                            if (m_rpcServer is GatewayRpcServer gatewayRpcServer)
                            {
                                gatewayRpcServer.AddCallBalancingConnection(newInterGatewayConnection.Connection);
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Called when a peer gateway goes away. It drops the peer from call balancing, removes
        /// from this server the virtual connections that came through that peer, and tells each
        /// local gateway client that the peer itself is gone.
        /// </summary>
        internal void MulticastRemovedVirtualServerToAllGatewayClients(RpcHubConnection removedInterGatewayConnection)
        {
            if (!m_interGateway.m_virtualsEnabled)
            {
                return;
            }

            using (Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 2487), $"{nameof(RpcHubServer)}.{nameof(MulticastRemovedVirtualServerToAllGatewayClients)} - Removed: [{{0}}]", removedInterGatewayConnection))
            {
                // Removal from the forwarding rotation happens before the connection-count check,
                // so forwarding stops using the peer even when there are no local connections.
                if (m_interGateway != null && m_rpcServer is GatewayRpcServer gatewayRpcServer)
                {
                    gatewayRpcServer.RemoveCallBalancingConnection(removedInterGatewayConnection.Connection);
                }

                var connections = m_connections;
                long connectionsRevision;
                RpcHubConnection[] removed;
                lock (ThisLock)
                {
                    if (connections.Length == 0)
                    {
                        return;
                    }

                    // Entries whose Connection.Gateway is the departed peer's connection are the
                    // virtual connections reached through it.
                    connectionsRevision = m_connectionsRevision;

                    //Send the removed connection to all remaining locally connected gateways.
                    removed = connections.Where(c => c.Connection.Gateway == removedInterGatewayConnection.Connection).EnumerableToVector();

                    //Note: After this point there's no action needed if removed.Length == 0 because.
                    //      1) The removed peer really has no connections to clean.
                    //      2) The remaining peers will eventually get their updated connection tables from ForEachGatewayClientConnectionOneWay()
                    //         when the removed Server reconnects to them.
                    if (removed.Length != 0)
                    {
                        var removedVirtuals = new RpcInterGatewayVirtualConnectionInfo[removed.Length];
                        for (int i = 0; i < removed.Length; i++)
                        {
                            var removedLocalClient = removed[i];
                            removedVirtuals[i] = new RpcInterGatewayVirtualConnectionInfo(removedLocalClient.HostId, removedLocalClient.ConnectionId, removedLocalClient.RpcHubVersion.ToString(), removedLocalClient.ConnectSequence, removedLocalClient.ConnectTime);
                        }

                        var updateLocal = new RpcGatewayClientUpdateConnectionsRequest()
                        {
                            Revision = connectionsRevision,
                            Removed = removedVirtuals,
                        };

                        //We're using this verbose logging to workaround the auto truncation (of strings > 1100) of the trace manager.
                        if (removed.Length <= 100)
                        {
                            Log.Hub.TraceVerbose(tc: new TC(m_tcms, 2529), $"{nameof(RpcHubServer)}.{nameof(MulticastRemovedVirtualServerToAllGatewayClients)} - Updating self: [{{0}}] with {nameof(updateLocal.Removed)}: {{1}} Connection(s): {{2}},\nConnectionsRevision={{3}}", this, removed.Length, "\n{\n   " + string.Join(",\n   ", removed.Select(c => "[" + c + "]")) + "\n}", connectionsRevision);
                        }
                        else
                        {
                            Log.Hub.TraceVerbose(tc: new TC(m_tcms, 2537), $"{nameof(RpcHubServer)}.{nameof(MulticastRemovedVirtualServerToAllGatewayClients)} - Updating self: [{{0}}] with {nameof(updateLocal.Removed)}: {{1}} Connection(s), ConnectionsRevision={{2}}", this, removed.Length, connectionsRevision);
                        }

                        // Applies the removal to this server's own tables while ThisLock is still
                        // held.
                        UpdateVirtualConnections(m_rpcServer, false, removedInterGatewayConnection, updateLocal);
                    }
                }

                // Then, outside the lock, every local gateway client in the snapshot is told that
                // the peer is gone. Send failures are logged per client.
                var updateGlobal = new RpcGatewayClientUpdateConnectionsRequest()
                {
                    Revision = connectionsRevision,
                    Removed = new RpcInterGatewayVirtualConnectionInfo[]
                    {
                        new(removedInterGatewayConnection.HostId, removedInterGatewayConnection.ConnectionId, removedInterGatewayConnection.RpcHubVersion.ToString(), removedInterGatewayConnection.ConnectSequence, removedInterGatewayConnection.ConnectTime),
                    },
                };

                //Send the virtual connection to the remaining locally connected gateway clients.
                foreach (var c in connections)
                {
                    if (c.IsGatewayClient)
                    {
                        Log.Hub.TraceVerbose(tc: new TC(m_tcms, 2557), $"{nameof(RpcHubServer)}.{nameof(MulticastRemovedVirtualServerToAllGatewayClients)} - Updating gateway client: [{{0}}] with {nameof(updateGlobal.Removed)}: [{{1}}], ConnectionsRevision={{2}}", c, removedInterGatewayConnection, connectionsRevision);
                        try
                        {
                            c.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId).UpdateConnectionsOneWay(updateGlobal);
                        }
                        catch (Exception ex)
                        {
                            if (!IsDisposed)
                            {
                                Log.Hub.TraceError(tc: new TC(m_tcms, 2571), $"{nameof(RpcHubServer)}.{nameof(MulticastRemovedVirtualServerToAllGatewayClients)} - Error: {{0}}", ex);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Relays a peer's dispatch failure to the local client with the given connection id,
        /// naming the inter-gateway connection as the failed source. An unknown id is only logged.
        /// </summary>
        internal void OnServerDispatchFailed(RpcHubConnection interGatewayConnection, string connectionId)
        {
            using (Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 2582), $"{nameof(RpcHubServer)}.PropagateGatewayDispatchFailed - From: [{{0}}]", interGatewayConnection))
            {
                try
                {
                    if (m_rpcServer.m_connections.TryGetValue(connectionId, out RpcConnection localClientConnection))
                    {
                        RpcHubConnection localClient = (RpcHubConnection)localClientConnection.Tag;
                        Log.Hub.TraceWarning(tc: new TC(m_tcms, 2590), $"{nameof(RpcHubServer)}.PropagateGatewayDispatchFailed - To: [{{0}}]", localClient);
                        localClientConnection.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId).DispatchFailedOneWay(
                            new RpcGatewayDispatchFailedRequest()
                            {
                                ConnectionId = interGatewayConnection.ConnectionId,
                            }
                        );
                    }
                    else
                    {
                        Log.Hub.TraceWarning(tc: new TC(m_tcms, 2599), $"{nameof(RpcHubServer)}.PropagateGatewayDispatchFailed - DestinationId '{{0}}' not found.", connectionId);
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(tc: new TC(m_tcms, 2607), $"{nameof(RpcHubServer)}.PropagateGatewayDispatchFailed - Error: {{0}}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Handles a gateway client's one-way dispatch-failed call by handing the failed connection
        /// id to the gateway layer to spread to peers.
        /// </summary>
        private void ClientDispatchFailed(RpcHubConnection gatewayHubConnection, RpcGatewayDispatchFailedRequest request)
        {
            using (Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 2616), $"{nameof(RpcHubServer)}.{nameof(ClientDispatchFailed)} - From: [{{0}}] ", gatewayHubConnection))
            {
                try
                {
                    m_interGateway.PropagateClientDispatchFailed(gatewayHubConnection, request.ConnectionId);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(tc: new TC(m_tcms, 2627), $"{nameof(RpcHubServer)}.{nameof(ClientDispatchFailed)} - From: [{{0}}]. Error: {{1}}", gatewayHubConnection, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Fails the local virtual connection for that id with a destination-not-found exception.
        /// The message uses the hub connection when known, or the bare id otherwise.
        /// </summary>
        internal void HandleClientDispatchFailed(RpcHubConnection interGatewayConnection, string connectionId)
        {
            using (Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 2636), $"{nameof(RpcHubServer)}.PropagateGatewayDispatchFailed - From: [{{0}}]", interGatewayConnection))
            {
                try
                {
                    FailVirtualConnection(m_rpcServer, connectionId, rpcHubConnection => new RpcGatewayDispatchDestinationNotFoundException(string.Format(CultureInfo.CurrentCulture, "Remote virtual connection for: [{0}] does not exist on the Client", rpcHubConnection != null ? rpcHubConnection.ToString() : $"{nameof(rpcHubConnection.ConnectionId)}=\"{connectionId}\"")));
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(tc: new TC(m_tcms, 2653), $"{nameof(RpcHubServer)}.PropagateGatewayDispatchFailed - Error: {{0}}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Checks whether this gateway holds more than its share of gateway clients in any
        /// rebalance group. If so, it schedules a second pass ten seconds later that asks one
        /// client per overloaded group to move to the least loaded peer. Returns true only when
        /// that pass was scheduled.
        /// </summary>
        internal bool RebalanceGatewayClients()
        {
            var timeElapsed = m_interGateway.TimeElapsedSinceLastRebalance();
            // Too soon after the last rebalance: no group is checked and false is returned.
            if (timeElapsed < m_serverOptions.RebalanceInterval)
            {
                Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 2669), $"{nameof(RpcHubServer)}.{nameof(RebalanceGatewayClients)} - Too early to rebalance [TimeElapsedSinceLastRebalance={{0}}, {nameof(m_serverOptions.RebalanceInterval)}={{1}}]", timeElapsed, m_serverOptions.RebalanceInterval);
                return false;
            }

            var groups = new Dictionary<string, IEnumerable<RpcHubConnection>>();

            // Each group is a lazy query over the m_connections array read now. That array is
            // replaced, not changed, when connections come and go, so the delayed pass counts this
            // same snapshot while running the group predicate again.
            foreach (var item in m_serverOptions.RebalanceGroups)
            {
                var group = m_connections.Where(item.Value);
                var myGatewayClients = group.Count(c => c.IsGatewayClient);
                // Groups where this server holds fewer than two gateway clients are left alone.
                if (myGatewayClients >= 2)
                {
                    var (meshClients, smallestLoad) = m_interGateway.GetTotalGatewayClients(item.Key);
                    // gatewayCount counts the inter-gateway connections plus this server. A value of 1
                    // means there are no peers.
                    int gatewayCount = m_interGateway.m_connections.Length + 1;
                    // Fair share per gateway in the group. For example, meshClients = 10 and
                    // gatewayCount = 3 (2 peers plus this server) give perServer = 3, remainder = 1
                    // and maxLoad = 4.
                    int perServer = Math.DivRem(meshClients, gatewayCount, out var remainder);
                    int maxLoad = remainder > 0 ? perServer + 1 : perServer;

                    if (gatewayCount == 1)
                    {
                        Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 2692), $"{nameof(RpcHubServer)}.{nameof(RebalanceGatewayClients)} - [Group='{{0}}'] No peers to rebalance to", item.Key);
                    }
                    else
                    {
                        // Rebalance when this server holds more than maxLoad. It also rebalances
                        // when it sits exactly at maxLoad while the division is uneven and
                        // smallestLoad is below perServer. With the numbers above, 5 clients
                        // triggers, and 4 triggers only if smallestLoad < 3.
                        if (myGatewayClients > maxLoad || (remainder > 0 && myGatewayClients == maxLoad && smallestLoad < perServer))
                        {
                            // Intent is advertised once, at the first overloaded group. If a peer
                            // id comes back, this server yields to that peer and returns false.
                            if (groups.Count == 0)
                            {
                                var peerId = m_interGateway.AdvertiseRebalanceIntent();
                                if (peerId != null)
                                {
                                    Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 2709), $"{nameof(RpcHubServer)}.{nameof(RebalanceGatewayClients)} - Yield to peer '{{0}}'", peerId);
                                    return false;
                                }
                                Log.Hub.TraceInformation(tc: new TC(m_tcms, 2713), $"{nameof(RpcHubServer)}.{nameof(RebalanceGatewayClients)} - [Group='{{0}}'] Advertised rebalance intent. [MeshClients={{1}}, MeshServers={{2}}, MyGatewayClients={{3}}] need REBALANCE.", item.Key, meshClients, gatewayCount, myGatewayClients);
                            }
                            else
                            {
                                Log.Hub.TraceInformation(tc: new TC(m_tcms, 2722), $"{nameof(RpcHubServer)}.{nameof(RebalanceGatewayClients)} - [Group='{{0}}'] [MeshClients={{1}}, MeshServers={{2}}, MyGatewayClients={{3}}] need REBALANCE.", item.Key, meshClients, gatewayCount, myGatewayClients);

                            }
                            // Overloaded groups are collected for the delayed pass.
                            groups.Add(item.Key, group);
                        }
                        else
                        {
                            Log.Hub.TraceVerbose(tc: new TC(m_tcms, 2734), $"{nameof(RpcHubServer)}.{nameof(RebalanceGatewayClients)} - [Group='{{0}}'] [MeshClients={{1}}, MeshServers={{2}}, MyGatewayClients={{3}}] rebalance not needed.", item.Key, meshClients, gatewayCount, myGatewayClients);
                        }
                    }
                }
            }

            if (groups.Count == 0)
            {
                Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 2745), $"{nameof(RpcHubServer)}.{nameof(RebalanceGatewayClients)} - Nothing to rebalance");
                return false;
            }

            // The delayed pass reads m_interGateway once into a local and returns if stop has
            // already cleared it.
            StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(TimeSpanTenSeconds, delegate
            {
                try
                {
                    var m = m_interGateway;
                    if (m == null)
                    {
                        return;
                    }

                    // Asks again whether a peer is rebalancing. The load summary is logged either
                    // way, tagged as an event only when no peer is rebalancing, and the pass
                    // yields when one is.
                    var rebalancingPeer = m.CanRebalance();
                    var sb = ThreadStaticStringBuilder.Acquire().AppendLine($"{nameof(RpcHubServer)}.{nameof(RebalanceGatewayClients)} - Load summary: \n");
                    m.GetLoadSummary(sb, out int totalGatewayServers, out int totalGatewayClients, out IDictionary<string, int> countsByGroup);
                    var loadSummaryTc = new TC(m_tcms, 2760);
                    loadSummaryTc.Add(tc =>
                    {
                        if (rebalancingPeer == null)
                        {
                            tc.Add("*Event");
                        }
                        foreach (var i in countsByGroup)
                        {
                            tc.Add(i.Key, i.Value.ToString(CultureInfo.InvariantCulture));
                        }
                    });
                    loadSummaryTc.Add("EventName", "LoadSummary");
                    loadSummaryTc.Add("TotalPeers", (object)totalGatewayServers);
                    loadSummaryTc.Add("TotalClients", (object)totalGatewayClients);
                    Log.Hub.TraceVerbose(tc: loadSummaryTc, ThreadStaticStringBuilder.ReleaseToString(sb));

                    if (rebalancingPeer != null)
                    {
                        Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 2782), $"{nameof(RpcHubServer)}.{nameof(RebalanceGatewayClients)} - Yield to peer '{{0}}'", rebalancingPeer);
                        return;
                    }

                    foreach (var item in groups)
                    {
                        try
                        {
                            // Counts and shares are recomputed with the same rule as the first
                            // pass, because the mesh load may have changed during the delay.
                            var myGatewayClients = item.Value.Count(c => c.IsGatewayClient);
                            if (myGatewayClients < 2)
                            {
                                continue;
                            }

                            var (meshClients, smallestLoad) = m.GetTotalGatewayClients(item.Key);
                            int gatewayCount = m.m_connections.Length + 1;
                            int perServer = Math.DivRem(meshClients, gatewayCount, out var remainder);
                            int maxLoad = remainder > 0 ? perServer + 1 : perServer;

                            if (gatewayCount == 1)
                            {
                                Log.Hub.TraceEntryExit(tc: new TC(m_tcms, 2802), $"{nameof(RpcHubServer)}.{nameof(RebalanceGatewayClients)} - [Group='{{0}}'] No peers to rebalance to", item.Key);
                                continue;
                            }
                            else
                            {
                                if (myGatewayClients > maxLoad || (remainder > 0 && myGatewayClients == maxLoad && smallestLoad < perServer))
                                {
                                    var leastLoadedServer = m.GetLeastLoadedServer(item.Key);
                                    // A client is moved only when the least loaded peer holds
                                    // fewer clients than this server, for example 2 there against
                                    // 4 here.
                                    if (leastLoadedServer.Value < myGatewayClients)
                                    {
                                        Log.Hub.TraceVerbose(tc: new TC(m_tcms, 2818), $"{nameof(RpcHubServer)}.{nameof(RebalanceGatewayClients)} - [Group='{{0}}'] LeastLoadedServer: [HostId='{{1}}', Load={{2}}], MyGatewayClients={{3}}", item.Key, leastLoadedServer.Key, leastLoadedServer.Value, myGatewayClients);

                                        var request = new RpcGatewayClientRebalanceRequest() { SuggestedServer = leastLoadedServer.Key };

                                        // The first gateway client in the group is the one asked
                                        // to move.
                                        var gatewayClientToMove = item.Value.First(c => c.IsGatewayClient);
                                        if (m.m_connectionsByHostId.TryGetValue(leastLoadedServer.Key, out var leastLoadedServerConnection))
                                        {
                                            // Request properties come from the options callback
                                            // when one is set. Otherwise the only property is the
                                            // target peer's request URI.
                                            if (m_serverOptions.GetRebalanceRequestProperties != null)
                                            {
                                                request.Properties = (Dictionary<string, object>)m_serverOptions.GetRebalanceRequestProperties(gatewayClientToMove, leastLoadedServerConnection);
                                            }
                                            else
                                            {
                                                request.Properties = new Dictionary<string, object>(StringComparer.Ordinal)
                                                {
                                                    ["RequestUri"] = leastLoadedServerConnection.RequestUri.ToString(),
                                                };
                                            }

                                            var rebalanceSentTc = new TC(m_tcms, 2843);
                                            rebalanceSentTc.Add("*Event");
                                            rebalanceSentTc.Add("EventName", "RebalanceSent");
                                            Log.Hub.TraceInformation(tc: rebalanceSentTc,
                                                $"{nameof(RpcHubServer)}.{nameof(RebalanceGatewayClients)} - [Group='{{0}}'] {nameof(request.SuggestedServer)}:'{{1}}', {nameof(request.Properties)}: [{{2}}], Calling RebalanceOneWay on [{{3}}]",
                                                item.Key, request.SuggestedServer, (DynamicProperties)request.Properties, gatewayClientToMove
                                            );

                                            // One-way request: the client receives the suggested
                                            // server and properties, and nothing is awaited.
                                            gatewayClientToMove.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId).RebalanceOneWay(request);
                                        }
                                        else
                                        {
                                            Log.Hub.TraceVerbose(tc: new TC(m_tcms, 2858), $"{nameof(RpcHubServer)}.{nameof(RebalanceGatewayClients)} - [Group='{{0}}'] Abort rebalance because LeastLoadedServer: [HostId='{{1}}', Load={{2}}] is no longer connected", item.Key, leastLoadedServer.Key, leastLoadedServer.Value);
                                        }
                                    }
                                    else
                                    {
                                        Log.Hub.TraceVerbose(tc: new TC(m_tcms, 2867), $"{nameof(RpcHubServer)}.{nameof(RebalanceGatewayClients)} - [Group='{{0}}'] Abort rebalance because LeastLoadedServer: [HostId='{{1}}', Load={{2}}] is not less loaded than me (MyGatewayClients={{3}})", item.Key, leastLoadedServer.Key, leastLoadedServer.Value, myGatewayClients);
                                    }
                                }
                                else
                                {
                                    Log.Hub.TraceVerbose(tc: new TC(m_tcms, 2877), $"{nameof(RpcHubServer)}.{nameof(RebalanceGatewayClients)} - [Group='{{0}}'] [MeshClients={{1}}, MeshServers={{2}}, MyGatewayClients={{3}}] rebalance not needed.", item.Key, meshClients, gatewayCount, myGatewayClients);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure in one group is logged, and the next group is still
                            // processed.
                            if (!IsDisposed)
                            {
                                Log.Hub.TraceError(tc: new TC(m_tcms, 2890), $"{nameof(RpcHubServer)}.{nameof(RebalanceGatewayClients)} - Error processing group '{{0}}': {{1}}", item.Key, ex);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(tc: new TC(m_tcms, 2901), $"{nameof(RpcHubServer)}.{nameof(RebalanceGatewayClients)} - Error: {{0}}", ex);
                    }
                }
            });

            return true;
        }
        #endregion
        #endregion

        #region Auxiliary Types
        /// <summary>
        /// Inner RPC server that passes lifecycle callbacks, round-trip logging, result conversion
        /// and listener creation to the owning hub server, turning RPC connections into hub
        /// connections through Tag.
        /// </summary>
        internal class InternalRpcServer : RpcServer
        {
            protected RpcHubServer m_rpcHubServer;

            public InternalRpcServer(RpcHubServer rpcHubServer, RpcOptions rpcOptions) : base(rpcOptions)
            {
                m_rpcHubServer = rpcHubServer;
            }

            /// <summary>
            /// The hub handler runs first and decides acceptance. The base accept step runs only
            /// for accepted connections.
            /// </summary>
            protected override async Task OnServerAcceptConnectionAsync(RpcServerAcceptConnectionEventArgs eventArgs)
            {
                await m_rpcHubServer.RpcServer_ServerAcceptConnectionAsync(eventArgs).ConfigureAwait(false);

                if (eventArgs.IsAccepted)
                {
                    await base.OnServerAcceptConnectionAsync(eventArgs).ConfigureAwait(false);
                }
            }

            /// <summary>
            /// The hub handler catches its own errors, so the base disconnect step follows even
            /// when the hub step fails.
            /// </summary>
            protected override async Task OnServerDisconnectedAsync(RpcServerDisconnectedEventArgs eventArgs)
            {
                await m_rpcHubServer.RpcServer_ServerDisconnectedAsync(eventArgs).ConfigureAwait(false);

                await base.OnServerDisconnectedAsync(eventArgs).ConfigureAwait(false);
            }

            /// <summary>
            /// Hub registration runs before the base connecting step, so a rejection thrown by the
            /// hub handler also skips the base step.
            /// </summary>
            protected override async Task OnServerConnectingAsync(RpcServerConnectedEventArgs eventArgs)
            {
                await m_rpcHubServer.RpcServer_ServerConnectingAsync(eventArgs).ConfigureAwait(false);

                await base.OnServerConnectingAsync(eventArgs).ConfigureAwait(false);
            }

            /// <summary>
            /// The order is reversed here: the base connected step completes before the hub raises
            /// its event and sends gateway updates.
            /// </summary>
            protected override async Task OnServerConnectedAsync(RpcServerConnectedEventArgs eventArgs)
            {
                await base.OnServerConnectedAsync(eventArgs).ConfigureAwait(false);

                await m_rpcHubServer.RpcServer_ServerConnectedAsync(eventArgs).ConfigureAwait(false);
            }

            protected internal override void OnRpcRoundtrip(IRpcRoundtripArgs rpcRoundtripArgs, TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency, TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
            {
                m_rpcHubServer.OnRpcRoundtrip((IRpcHubRoundtripArgs)rpcRoundtripArgs, localElapsed, remoteElapsed, sendLatency, networkLatency, dispatchLatency, totalLatency);
            }

            protected internal override object ConvertExceptionToResult(RpcConnection rpcConnection, Exception exception)
            {
                return m_rpcHubServer.ConvertExceptionToResult((RpcHubConnection)rpcConnection.Tag, exception);
            }

            protected internal override Exception ConvertResultToException(RpcConnection rpcConnection, IRpcRequestInfo requestInfo, object result)
            {
                return m_rpcHubServer.ConvertResultToException((RpcHubConnection)rpcConnection.Tag, requestInfo, result);
            }

            #region Handle Gateway Server Events
            internal override void HandleInterGatewayNotFound(RpcConnection rpcConnection, string interGatewayId)
            {
                m_rpcHubServer.HandleForwardTargetNotFound((RpcHubConnection)rpcConnection.Tag, interGatewayId);
            }
            #endregion

            /// <summary>
            /// Gives the hub a way to reach the base listener factory, which this class overrides.
            /// </summary>
            internal Task<IWebSocketListener> BaseCreateSocketListenerAsync(RpcServer handler, string[] prefixes)
            {
                return base.CreateSocketListenerAsync(handler, prefixes);
            }

            protected override Task<IWebSocketListener> CreateSocketListenerAsync(RpcServer handler, string[] prefixes)
            {
                return m_rpcHubServer.CreateSocketListenerAsync(handler, prefixes);
            }

            internal IWebSocketListener WebSocketListener { get => base.WebSocketListener; }
        }

        /// <summary>
        /// Inner server for gateway mode. It finds forward targets in the connection tables of the
        /// inter-gateway client and server, and spreads calls over a rotation of peer connections.
        /// </summary>
        private sealed class GatewayRpcServer : InternalRpcServer
        {
            /// <summary>
            /// Connection tables of the inter-gateway client and server sides. They are set in Init
            /// and fetched again when either side stops.
            /// </summary>
            private ConcurrentDictionary<string, RpcConnection> m_interGatewayClientConnections;
            private ConcurrentDictionary<string, RpcConnection> m_interGatewayServerConnections;
            /// <summary>
            /// Copy-on-write array of peer connections used for forwarding. Writers replace it
            /// under the lock, and readers take it without locking.
            /// </summary>
            private RpcConnection[] m_interGatewayConnections = Array.Empty<RpcConnection>();
            /// <summary>
            /// Starts at int.MaxValue, so the first increment wraps to int.MinValue. The uint cast
            /// in NextConnectionForForwarding keeps the modulo non-negative across that wrap.
            /// </summary>
            private int m_slot = int.MaxValue;

            public GatewayRpcServer(RpcHubServer rpcHubServer, RpcOptions rpcOptions) : base(rpcHubServer, rpcOptions)
            {
            }

            /// <summary>
            /// Must run after the inter-gateway layer has started, when its client and server
            /// exist. It subscribes to their StoppedAsync events to fetch their connection tables
            /// again, then sets each field only if a handler has not already set it.
            /// </summary>
            internal void Init()
            {
                m_rpcHubServer.m_interGateway.m_rpcClient.StoppedAsync += e =>
                {
                    if (m_rpcHubServer.m_interGateway.m_rpcClient != null)
                    {
                        Interlocked.Exchange(ref m_interGatewayClientConnections, m_rpcHubServer.m_interGateway.m_rpcClient.m_connections);
                    }
                    return Task.CompletedTask;
                };
                Interlocked.CompareExchange(ref m_interGatewayClientConnections, m_rpcHubServer.m_interGateway.m_rpcClient.m_connections, null);

                m_rpcHubServer.m_interGateway.m_rpcServer.StoppedAsync += e =>
                {
                    if (m_rpcHubServer.m_interGateway.m_rpcServer != null)
                    {
                        Interlocked.Exchange(ref m_interGatewayServerConnections, m_rpcHubServer.m_interGateway.m_rpcServer.m_connections);
                    }
                    return Task.CompletedTask;
                };
                Interlocked.CompareExchange(ref m_interGatewayServerConnections, m_rpcHubServer.m_interGateway.m_rpcServer.m_connections, null);
            }

            /// <summary>
            /// Gateway mode uses the gateway transport with the same ack and send-queue settings.
            /// </summary>
            internal override RpcWebSocketTransport CreateTransport(System.Net.WebSockets.WebSocket webSocket)
            {
                return new RpcGatewayTransport(webSocket, m_options.m_sendMultipleAcks, m_sendQueueThreadPool);
            }

            /// <summary>
            /// Looks in the inter-gateway client table first, then in the server table. Returns
            /// null when neither holds the id.
            /// </summary>
            internal override RpcConnection LookupConnectionForForwarding(string connectionId)
            {
                if (!m_interGatewayClientConnections.TryGetValue(connectionId, out RpcConnection rpcConnection))
                {
                    m_interGatewayServerConnections.TryGetValue(connectionId, out rpcConnection);
                }
                return rpcConnection;
            }

            internal override void HandleGatewayDestinationNotFound(RpcConnection rpcConnection, string destinationId)
            {
                m_rpcHubServer.HandleForwardTargetNotFound((RpcHubConnection)rpcConnection.Tag, destinationId);
            }

            /// <summary>
            /// Round robin over the peers plus one extra slot that yields null. With two peers the
            /// modulus is 3: the first call gets 2147483648 % 3 = 2 and returns null, the next
            /// calls return slots 0 and 1, and the cycle repeats. With no peers, every call returns
            /// null.
            /// </summary>
            internal override RpcConnection NextConnectionForForwarding()
            {
                var interGatewayConnections = m_interGatewayConnections;
                var n = (int)((uint)Interlocked.Increment(ref m_slot) % (interGatewayConnections.Length + 1));
                return n >= interGatewayConnections.Length ? null : interGatewayConnections[n];
            }

            /// <summary>
            /// Appends under the lock by publishing a new array, so readers never see a half-built
            /// one.
            /// </summary>
            internal void AddCallBalancingConnection(RpcConnection connection)
            {
                lock (This)
                {
                    m_interGatewayConnections = m_interGatewayConnections.Concat(new[] { connection }).ToArray();
                }
            }

            internal void RemoveCallBalancingConnection(RpcConnection connection)
            {
                lock (This)
                {
                    // Removal compares by reference and also publishes a new array.
                    m_interGatewayConnections = m_interGatewayConnections.Where(c => !object.ReferenceEquals(c, connection)).EnumerableToVector();
                }
            }

            private object This => this;
        }

        /// <summary>
        /// Service object for the hub server contracts on one connection. It answers connection
        /// checks, property exchanges and gateway dispatch failures, and keeps a watchdog work item
        /// that disconnects the connection if the next check does not arrive in time.
        /// </summary>
        private sealed class RpcHubServerTarget : IRpcServerService, IRpcHubServer, IRpcHub, IRpcGatewayServer, IDisposable
        {
            private RpcHubServer m_rpcHubOwner;
            private RpcHubConnection m_rpcHubConnection;
            private IDeferredSchedulerWorkItem m_workItem;

            /// <summary>
            /// Takes the hub server from the inner server's Tag and the hub connection from the RPC
            /// connection's Tag. The other members rely on both being set here first.
            /// </summary>
            void IRpcServerService.Connected(RpcService rpcService, RpcServerConnectedEventArgs eventArgs)
            {
                if (rpcService == null)
                {
                    throw new ArgumentNullException(nameof(rpcService));
                }
                if (eventArgs == null)
                {
                    throw new ArgumentNullException(nameof(eventArgs));
                }

                m_rpcHubOwner = (RpcHubServer)eventArgs.Connection.Owner.Tag;
                m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
            }

            /// <summary>
            /// Each check cancels the pending watchdog, optionally adds a servers list, and arms a
            /// new watchdog. If no later check cancels it in time, the connection is closed with a
            /// timeout reason.
            /// </summary>
            async Task<RpcHubCheckConnectionReply> IRpcHub.CheckConnectionAsync(RpcHubCheckConnectionRequest request)
            {
                try
                {
                    // Cancelling first keeps the previous watchdog from firing while this check is
                    // being processed.
                    StaticThreadPoolDeferredScheduler.Instance.TryCancel(m_workItem);

                    var reply = new RpcHubCheckConnectionReply();

                    if (request != null)
                    {
                        var eventArgs = new RpcHubQueryServersListEventArgs(m_rpcHubConnection, request.ServersListRevisionNumber);
                        await m_rpcHubOwner.OnQueryServersListAsync(eventArgs).ConfigureAwait(false);
                        if (eventArgs.ServersList != null)
                        {
                            // The list is sent only when the new revision is greater than the
                            // current one. Otherwise it is held back and a warning is logged.
                            if (eventArgs.NewRevision <= eventArgs.CurrentRevision)
                            {
                                Log.Hub.TraceWarning(tc: new TC(m_rpcHubOwner.m_tcms, 1840), $"{nameof(RpcHubServerTarget)}.{nameof(IRpcHub.CheckConnectionAsync)} - Unexpected: {nameof(eventArgs.NewRevision)}={{0}} {nameof(eventArgs.CurrentRevision)}={{1}}. Servers list will not be sent to the client.", eventArgs.NewRevision, eventArgs.CurrentRevision);
                            }
                            else
                            {
                                reply.ServersListRevisionNumber = eventArgs.NewRevision;
                                // The list is copied into a new dictionary with ordinal keys.
                                reply.ServersList = eventArgs.ServersList.ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
                            }
                        }
                    }

                    string message = "";
                    TimeSpan scheduleIn;
                    // A connection whose host id is no longer registered, for example after being
                    // replaced, gets a one-second watchdog and no HandleCheckConnectionAsync call.
                    if (!m_rpcHubOwner.m_connectionsByHostId.ContainsKey(m_rpcHubConnection.HostId))
                    {
                        scheduleIn = TimeSpanOneSecond;
                        Log.Hub.TraceWarning(tc: new TC(m_rpcHubOwner.m_tcms, 1855), $"{nameof(RpcHubServerTarget)}.{nameof(IRpcHub.CheckConnectionAsync)} - [{{0}}] is invalid. Disconnect the connection in {{1}}", m_rpcHubConnection, scheduleIn);
                    }
                    else if (request == null || request.NextCallIn <= TimeSpan.Zero)
                    {
                        // Without a positive NextCallIn, the default maximum interval plus 120 s
                        // of grace is used.
                        var maxCheckConnectionInterval = IntervalSequencer.DefaultMaxInterval;
                        scheduleIn = maxCheckConnectionInterval + TimeSpan.FromSeconds(120);
                        message = "Timeout: " + maxCheckConnectionInterval + " ";
                        Log.Hub.TraceInformation(tc: new TC(m_rpcHubOwner.m_tcms, 1862), $"{nameof(RpcHubServerTarget)}.{nameof(IRpcHub.CheckConnectionAsync)} - [{{0}}] is OK. Next call expected within {{1}} (default)", m_rpcHubConnection, maxCheckConnectionInterval);
                        await m_rpcHubOwner.HandleCheckConnectionAsync(m_rpcHubConnection, request, reply).ConfigureAwait(false);
                    }
                    else
                    {
                        var nextCallIn = request.NextCallIn;
                        // Uses the client's announced interval plus 120 s, so a NextCallIn of 30 s
                        // arms a 150 s watchdog. Only this branch reports the connected client
                        // count.
                        scheduleIn = nextCallIn + TimeSpan.FromSeconds(120);
                        message = "Timeout: " + nextCallIn + " ";
                        Log.Hub.TraceInformation(tc: new TC(m_rpcHubOwner.m_tcms, 1871), $"{nameof(RpcHubServerTarget)}.{nameof(IRpcHub.CheckConnectionAsync)} - [{{0}}] is OK. Next call expected within {{1}}", m_rpcHubConnection, nextCallIn);
                        reply.ConnectedClients = m_rpcHubOwner.m_connections.Length;
                        await m_rpcHubOwner.HandleCheckConnectionAsync(m_rpcHubConnection, request, reply).ConfigureAwait(false);
                    }

                    // The work item is stored so that the next check or Dispose can cancel it.
                    m_workItem = StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(scheduleIn, state =>
                    {
                        Log.Hub.TraceWarning(tc: new TC(m_rpcHubOwner.m_tcms, 1880), $"{nameof(RpcHubServerTarget)}.{nameof(IRpcHub.CheckConnectionAsync)} - {{0}}Disconnecting [{{1}}]", message, m_rpcHubConnection);
                        // Closes on the thread pool. The continuation runs only on fault or
                        // cancel, and it rethrows through Wait so that the error is logged.
                        Task.Run(() => m_rpcHubConnection.Connection.DisconnectAsync(DisconnectedReason.Timeout, RpcConnection.DefaultDisconnectTimeout)).ContinueWith(task =>
                        {
                            try
                            {
                                if (task.IsFaulted || task.IsCanceled)
                                {
                                    task.Wait();
                                }
                            }
                            catch (Exception ex)
                            {
                                if (!m_rpcHubOwner.IsDisposed)
                                {
                                    Log.Hub.TraceError(tc: new TC(m_rpcHubOwner.m_tcms, 1892), $"{nameof(RpcHubServerTarget)}.{nameof(IRpcHub.CheckConnectionAsync)} - Error attempting to disconnect [{{0}}]:" + Environment.NewLine + "{1}", m_rpcHubConnection, ex);
                                }
                            }
                        }, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                    }, m_rpcHubConnection);

                    return reply;
                }
                catch (Exception ex)
                {
                    if (!m_rpcHubOwner.IsDisposed)
                    {
                        Log.Hub.TraceError(tc: new TC(m_rpcHubOwner.m_tcms, 1908), $"{nameof(RpcHubServerTarget)}.{nameof(IRpcHub.CheckConnectionAsync)} - Error: {{0}}", ex);
                    }
                    // The error is logged and rethrown to the caller. If the failure came before
                    // ScheduleIn, the previous watchdog has been cancelled and no new one is
                    // armed.
                    throw;
                }
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            Task<Properties> IRpcHub.ExchangePropertiesAsync(Properties properties)
            {
                // Raises the properties event and wraps the handler's response, or null, in a
                // Properties reply. A handler failure makes t.Result throw inside the
                // continuation, which faults the returned task.
                return m_rpcHubOwner.OnServerPropertiesReceivedAsync(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.SingleTarget).ContinueWith(t => new Properties() { Dictionary = (Dictionary<string, object>)t.Result }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            Task<Properties> IRpcHub.MulticastPropertiesAsync(Properties properties)
            {
                // Same as the exchange above, but raised with the multicast scenario.
                return m_rpcHubOwner.OnServerPropertiesReceivedAsync(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.Multicast).ContinueWith(t => new Properties() { Dictionary = (Dictionary<string, object>)t.Result }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcHub.SendPropertiesOneWay(Properties properties)
            {
                // One-way: the handlers run in the background and nothing is returned.
                m_rpcHubOwner.OnPropertiesReceivedOneWay(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.SingleTarget);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcHub.MulticastPropertiesOneWay(Properties properties)
            {
                m_rpcHubOwner.OnPropertiesReceivedOneWay(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.Multicast);
            }

            #region Handle Gateway Server Events
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcGatewayServer.DispatchFailedOneWay(RpcGatewayDispatchFailedRequest request)
            {
                m_rpcHubOwner.ClientDispatchFailed(m_rpcHubConnection, request);
            }
            #endregion

            /// <summary>
            /// Cancels the watchdog so that a disposed target does not close its connection later.
            /// Any error from the cancel is ignored.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    StaticThreadPoolDeferredScheduler.Instance.TryCancel(m_workItem);
                }
                catch
                {
                }
            }
        }
        #endregion
    }
}
