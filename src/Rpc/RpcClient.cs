/*
 * Runs the client side of an RPC protocol over WebSockets. It starts on first connect or channel
 * request, opens a WebSocket, and then runs a handshake in which the first datagram received must
 * be a connect reply. After that, traffic goes to an RpcConnection registered under the id the
 * server assigned. Starting builds per-run state from RpcOptions (thread pools, encoders, proxy
 * factories, service dispatchers and inspectors) and makes the options read-only; stopping
 * disconnects the registered connections, cancels pending calls, hands the pools to a deferred
 * disposer and clears that state so the next start rebuilds it. The field m_internalStopAsyncTask
 * carries the lifecycle: null while started, a running task while stopping, and a completed task
 * while stopped, with ThisLock guarding its transitions. Exceptions are converted to fault results
 * and back for the wire, and async events are raised around accepting, connecting, disconnecting,
 * stopping and restarting.
 */
namespace Obrotro.Networking.WebSocket.Rpc
{
    using System;
    using System.Buffers;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using Obrotro.Diagnostics.Tracing;
    using Obrotro.Networking.WebSocket.Core;
    using Obrotro.Networking.WebSocket.Hub;
    using Obrotro.Networking.WebSocket.Tracing;

    /// <summary>
    /// Holds both caller-side state (proxy factories, pending result handlers) and dispatch-side
    /// state (services and their operation invokers). The nested ConnectHandler reads several of
    /// the internal fields directly through its owner reference instead of going through
    /// properties.
    /// </summary>
    public class RpcClient : IWebSocketClient, IDisposable, IAsyncDisposable, IRpcBytesReceiver, IHaveRpcRequestReplyInspectors, IHaveRpcInspectorsCallerSide, IHaveRpcRequestOutInspector, IHaveRpcReplyInInspector, IHaveRpcInspectorsDispatchSide, IHaveRpcRequestInInspector, IHaveRpcReplyOutInspector
    {
        /// <summary>
        /// Sub-protocol name compared with the one the server picked: AttachConnectedWebSocketAsync
        /// enables bytes for a connection only when WebSocket.SubProtocol equals this string
        /// exactly, by ordinal string equality.
        /// </summary>
        public const string RpcPlusBytesSubProtocol = "RpcPlusBytes";
        public const string RpcSubProtocol = "Rpc";
        /// <summary>
        /// All writes of m_internalStopAsyncTask and m_isDisposed happen under this lock. This
        /// keeps start, stop and dispose from interleaving their state changes.
        /// </summary>
        protected readonly object ThisLock = new object();

        /// <summary>
        /// Encoder and decoder come from the options' encoders factory in CreateEncoders at each
        /// start, and ResetNonDisposables sets both to null on stop.
        /// </summary>
        internal IRpcEncoder m_encoder;
        internal IRpcDecoder m_decoder;
        /// <summary>
        /// Reset to zero by ResetNonDisposables on every stop.
        /// </summary>
        internal int m_messageId = 0;
        /// <summary>
        /// Pending outgoing calls keyed by string with ordinal comparison. A new dictionary is
        /// created on each start and the field is set to null on stop, so readers such as
        /// EnumerateCalls and CancelCalls copy the field first and treat null as no calls.
        /// </summary>
        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        internal ConcurrentDictionary<string, ResultHandlerBase> m_resultHandlers;

        /// <summary>
        /// Proxy factories keyed ordinally by service id, built by CreateProxyFactories at start
        /// and nulled on stop. Each entry's ServiceIndex selects the slot in a connection's proxy
        /// cache used by InternalGetChannel.
        /// </summary>
        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        internal Dictionary<string, ProxyFactoryAndServiceIndex> m_proxyFactories;
        /// <summary>
        /// Services sorted by ordinal ServiceId, with each service's position stored in its
        /// m_serviceIndex. It is prepared only when null, so once per start, and nulled on stop.
        /// </summary>
        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        internal RpcService[] m_rpcServices;

        /// <summary>
        /// Each of the six pools is assigned at start, from RpcOptions when set there or from the
        /// shared default pool otherwise. Each is passed by reference to
        /// StaticDeferredDisposer.AddAndNull during InternalStopAsync.
        /// </summary>
        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        internal IDispatchThreadPool m_oneWaydispatchThreadPool;
        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        internal IDispatchThreadPool m_dispatchThreadPool;
        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        internal IDispatchThreadPool m_asyncDispatchThreadPool;
        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        internal IDispatchThreadPool m_bytesDispatchThreadPool;
        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        internal IDispatchThreadPool m_sendQueueThreadPool;
        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        internal IDispatchThreadPool m_streamingQueueThreadPool;

        /// <summary>
        /// Live connections keyed by the server-assigned connection id. An entry is added after
        /// OnClientConnectingAsync and removed in OnDisconnectedAsync. InternalStopAsync swaps in a
        /// new empty dictionary so that only the connections present at that moment are
        /// disconnected.
        /// </summary>
        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        internal ConcurrentDictionary<string, RpcConnection> m_connections;

        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        internal RpcBytesService m_bytesService;
        /// <summary>
        /// Updated with Interlocked.Add by ConnectHandler as datagrams arrive and are sent, and
        /// exposed through TransportBytesReceived.
        /// </summary>
        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        internal long m_transportBytesReceived;
        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        internal long m_transportBytesSent;

        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        internal RpcOptions m_options;
        /// <summary>
        /// Filled by CreateEncoders with those additional encoder known types that derive from
        /// Exception. It stays null when there are none, and IsSerializable handles that case
        /// separately. ResetNonDisposables does not clear it.
        /// </summary>
        private HashSet<Type> m_knownExceptionTypes;

        /// <summary>
        /// The four inspectors are copied from RpcOptions at each start. The public properties can
        /// replace them afterwards, until the next start copies the options' values again.
        /// </summary>
        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        internal IRpcRequestOutInspector m_requestOutInspector;
        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        internal IRpcRequestInInspector m_requestInInspector;
        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        internal IRpcReplyOutInspector m_replyOutInspector;
        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        internal IRpcReplyInInspector m_replyInInspector;

        /// <summary>
        /// Set by Dispose(bool) under ThisLock and cleared by MarkAsStarted, so a disposed client
        /// can be started again, as RestartAsync does.
        /// </summary>
        private bool m_isDisposed;

        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        internal Support m_support;

        /// <summary>
        /// Read each time the parameterless StopAsync runs, so changing it also affects later stops
        /// of existing clients.
        /// </summary>
        public static TimeSpan DefaultStopTimeout { get; set; } = Constants.TimeSpanTenSeconds;
        public static TimeSpan LowestSendTimeout => Constants.TimeSpanOneSecond;
        /// <summary>
        /// Int32.MaxValue milliseconds is about 24.8 days.
        /// </summary>
        public static TimeSpan HighestSendTimeout => TimeSpan.FromMilliseconds(Int32.MaxValue);
        /// <summary>
        /// Copied into m_sendTimeout by the field initializer at construction, so changing it later
        /// affects only clients created afterwards.
        /// </summary>
        public static TimeSpan DefaultSendTimeout { get; set; } = TimeSpan.FromMinutes(60);

        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        internal TimeSpan m_sendTimeout = DefaultSendTimeout;

        public TimeSpan SendTimeout
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_sendTimeout;
            }

            set
            {
                // Clamps the value into [LowestSendTimeout, HighestSendTimeout]: for example, 500
                // ms becomes one second and 30 days becomes about 24.8 days.
                if (value < LowestSendTimeout)
                    value = LowestSendTimeout;

                if (value > HighestSendTimeout)
                    value = HighestSendTimeout;

                m_sendTimeout = value;
            }
        }

        /// <summary>
        /// Lifecycle marker. The initial completed task with result false means stopped and never
        /// started; MarkAsStarted sets it to null; StopAsync replaces null with the running stop;
        /// Dispose puts back a completed false task.
        /// </summary>
        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        internal Task<bool> m_internalStopAsyncTask = Task.FromResult<bool>(false);

        public bool IsStarted
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // A stop that is still running and a finished stop both read as not started.
                return m_internalStopAsyncTask == null;
            }
        }

        public RpcOptions Options
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_options; }

            set
            {
                // The check reads IsStarted, so Options can be replaced while a stop is running or
                // after it. The RpcOptions instance itself is also made read-only by
                // InternalEnsureStartedAsync at each start.
                if (IsStarted)
                    throw new InvalidOperationException("Options cannot be changed while started.");

                m_options = value;
            }
        }

        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        protected internal string m_tcms = string.Empty;

        public string Tcms
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_tcms;
            }

            set
            {
                // Null becomes empty, so m_tcms, which is passed to every trace call, is never
                // null.
                m_tcms = value ?? String.Empty;
            }
        }

        public IReadOnlyDictionary<string, RpcConnection> Connections
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // A new view each read: a ReadOnlyDictionary keeps the first Keys and Values it
                // gets, and those of a ConcurrentDictionary are snapshots.
                return new ReadOnlyDictionary<string, RpcConnection>(m_connections);
            }
        }

        public event EventHandler<RpcCallCancelledEventArgs> CallCancelled;
        public event EventHandler<RpcCallFailedEventArgs> CallFailed;
        public event EventHandler<RpcBytesReceivedEventArgs> BytesReceived;

        public event AsyncEventHandler<EventArgs> RestartedAsync;
        public event AsyncEventHandler<EventArgs> StoppedAsync;

        private object m_tag;

        public object Tag
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_tag; }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_tag = value; }
        }

        public long TransportBytesReceived
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_transportBytesReceived; }
        }

        public long TransportBytesSent
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_transportBytesSent; }
        }

        /// <summary>
        /// Copied into m_connectTimeout by the field initializer at construction, so only clients
        /// created later see a change.
        /// </summary>
        public static TimeSpan DefaultConnectTimeout { get; set; } = TimeSpan.FromSeconds(60);
        public static TimeSpan LowestConnectTimeout => Constants.TimeSpanOneSecond;
        public static TimeSpan HighestConnectTimeout => TimeSpan.FromMilliseconds(Int32.MaxValue);

        [SuppressMessage("Global Code Analysis", "SA1401:FieldsMustBePrivate", Justification = "Optimization. Keeping close to bare metal.")]
        internal TimeSpan m_connectTimeout = DefaultConnectTimeout;

        public TimeSpan ConnectTimeout
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_connectTimeout;
            }

            set
            {
                // Same clamping as SendTimeout. The upper bound keeps the value within what the
                // CancellationTokenSource(TimeSpan) constructor in ConnectExAsync accepts.
                if (value < LowestConnectTimeout)
                    value = LowestConnectTimeout;

                if (value > HighestConnectTimeout)
                    value = HighestConnectTimeout;

                m_connectTimeout = value;
            }
        }

        public static TimeSpan DefaultClientKeepAliveInterval { get; set; } = TimeSpan.FromMinutes(1);
        private TimeSpan m_clientKeepAliveInterval = DefaultClientKeepAliveInterval;

        public TimeSpan ClientKeepAliveInterval
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_clientKeepAliveInterval;
            }

            set
            {
                // Negative values become zero. The value is read when a handshake completes, so a
                // change affects only connections made afterwards.
                m_clientKeepAliveInterval = value < TimeSpan.Zero ? TimeSpan.Zero : value;
            }
        }

        public event AsyncEventHandler<RpcClientConnectionAcceptedEventArgs> ClientConnectionAcceptedAsync;
        public event AsyncEventHandler<RpcClientConnectedEventArgs> ClientConnectingAsync;
        public event AsyncEventHandler<RpcClientConnectedEventArgs> ClientConnectedAsync;
        public event AsyncEventHandler<RpcClientDisconnectedEventArgs> ClientDisconnectingAsync;
        public event AsyncEventHandler<RpcClientDisconnectedEventArgs> ClientDisconnectedAsync;

        bool IWebSocketClient.IsRpc
        {
            get { return true; }
        }

        public RpcClient(RpcOptions rpcOptions = null)
        {
            // Created at construction rather than at start, so Connections and
            // LookupConnectionForForwarding work before the first start.
            m_connections = new ConcurrentDictionary<string, RpcConnection>();

            // A null argument gives a default RpcOptions.
            m_options = rpcOptions ?? new RpcOptions();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<RpcConnection> ConnectAsync(Uri remoteUri, object connectTag = null)
        {
            // Overloads without a timeout use the instance ConnectTimeout as it stands at call
            // time.
            return ConnectAsync(remoteUri, connectOptions: null, ConnectTimeout, connectTag);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<RpcConnection> ConnectAsync(Uri remoteUri, ConnectOptions connectOptions, object connectTag = null)
        {
            return ConnectAsync(remoteUri, connectOptions, ConnectTimeout, connectTag);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<RpcConnection> ConnectAsync(Uri remoteUri, TimeSpan connectTimeout, object connectTag = null)
        {
            return ConnectAsync(remoteUri, connectOptions: null, connectTimeout, connectTag);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<RpcConnection> ConnectAsync(Uri remoteUri, CancellationToken timeoutToken, object connectTag = null)
        {
            return ConnectAsync(remoteUri, connectOptions: null, timeoutToken, connectTag);
        }

        public async Task<RpcConnection> ConnectAsync(Uri remoteUri, ConnectOptions connectOptions, TimeSpan connectTimeout, object connectTag = null)
        {
            var conn = await ConnectExAsync(remoteUri, connectOptions, connectTimeout, connectTag).ConfigureAwait(continueOnCapturedContext: false);
            // Item1 is the connection; the accepted event args in Item2 are dropped.
            return conn.Item1;
        }

        public async Task<RpcConnection> ConnectAsync(Uri remoteUri, ConnectOptions connectOptions, CancellationToken timeoutToken, object connectTag = null)
        {
            var conn = await ConnectExAsync(remoteUri, connectOptions, timeoutToken, connectTag).ConfigureAwait(continueOnCapturedContext: false);
            return conn.Item1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<(RpcConnection, RpcClientConnectionAcceptedEventArgs)> ConnectExAsync(Uri remoteUri, object connectTag = null)
        {
            return ConnectExAsync(remoteUri, connectOptions: null, ConnectTimeout, connectTag);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<(RpcConnection, RpcClientConnectionAcceptedEventArgs)> ConnectExAsync(Uri remoteUri, ConnectOptions connectOptions, object connectTag = null)
        {
            return ConnectExAsync(remoteUri, connectOptions, ConnectTimeout, connectTag);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<(RpcConnection, RpcClientConnectionAcceptedEventArgs)> ConnectExAsync(Uri remoteUri, TimeSpan connectTimeout, object connectTag = null)
        {
            return ConnectExAsync(remoteUri, connectOptions: null, connectTimeout, connectTag);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<(RpcConnection, RpcClientConnectionAcceptedEventArgs)> ConnectExAsync(Uri remoteUri, CancellationToken timeoutToken, object connectTag = null)
        {
            return ConnectExAsync(remoteUri, connectOptions: null, timeoutToken, connectTag);
        }

        public Task<(RpcConnection, RpcClientConnectionAcceptedEventArgs)> ConnectExAsync(Uri remoteUri, ConnectOptions connectOptions, TimeSpan connectTimeout, object connectTag = null)
        {
            // TimeSpan overloads go through the internal ConnectExAsync, which owns a
            // CancellationTokenSource and turns timeouts into TimeoutException. The
            // CancellationToken overloads pass the token straight through, so cancellation
            // surfaces without that conversion.
            return ConnectExAsync(remoteUri, connectOptions, connectTimeout, connectTag, rpcConnectionOnDemand: null);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<(RpcConnection, RpcClientConnectionAcceptedEventArgs)> ConnectExAsync(Uri remoteUri, ConnectOptions connectOptions, CancellationToken timeoutToken, object connectTag = null)
        {
            return ConnectExAsync(remoteUri, connectOptions, timeoutToken, connectTag, rpcConnectionOnDemand: null);
        }

        private async Task<(RpcConnection, RpcClientConnectionAcceptedEventArgs)> ConnectExAsync(Uri remoteUri, ConnectOptions connectOptions, CancellationToken timeoutToken, object connectTag, RpcConnectionOnDemand rpcConnectionOnDemand)
        {
            // Unlocked check on the fast path; EnsureStartedAsync repeats it under ThisLock.
            if (m_internalStopAsyncTask != null)
            {
                await EnsureStartedAsync().ConfigureAwait(continueOnCapturedContext: false);
            }

            // The WebSocket is opened first and the RPC handshake then runs over it. Both steps
            // share one token, so a single timeout bounds them together.
            var webSocket = await ConnectWebSocketAsync(remoteUri, connectOptions, timeoutToken).ConfigureAwait(continueOnCapturedContext: false);
            return await AttachConnectedWebSocketAsync(webSocket, remoteUri, connectOptions, timeoutToken, connectTag, rpcConnectionOnDemand).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Chooses between the custom connect delegate from the options and the default
        /// WebSocketConnector. In both cases the client's bytes setting decides which sub-protocols
        /// are offered.
        /// </summary>
        protected virtual async Task<System.Net.WebSockets.WebSocket> ConnectWebSocketAsync(Uri remoteUri, ConnectOptions connectOptions, CancellationToken timeoutToken)
        {
            // A custom connect delegate always receives ConnectOptions carrying the client's bytes
            // setting. Caller options are sealed with it, otherwise new ones are built and sealed.
            if (m_options.m_customConnectWebSocketAsync != null)
            {
                if (connectOptions != null)
                {
                    connectOptions.SealSubProtocols(m_options.m_bytesEnabled);
                }
                else
                {
                    connectOptions = new ConnectOptions();
                    connectOptions.SealSubProtocols(m_options.m_bytesEnabled);
                }

                return await m_options.m_customConnectWebSocketAsync(this, remoteUri, connectOptions, timeoutToken).ConfigureAwait(continueOnCapturedContext: false);
            }

            // The default connector gets the support info, tcms string and bytes flag directly,
            // with the caller's ConnectOptions, which may be null.
            return await WebSocketConnector.ConnectDotNetRpcSteAsync(this, m_support, m_tcms, remoteUri, connectOptions, m_options.m_bytesEnabled, timeoutToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        private async Task<(RpcConnection, RpcClientConnectionAcceptedEventArgs)> AttachConnectedWebSocketAsync(System.Net.WebSockets.WebSocket webSocket, Uri remoteUri, ConnectOptions connectOptions, CancellationToken timeoutToken, object connectTag, RpcConnectionOnDemand rpcConnectionOnDemand)
        {
            // CreateTransport uses m_sendQueueThreadPool, which exists because start has already
            // run. The transport is created outside the try block.
            var webSocketTransport = CreateTransport(webSocket);

            // ConnectHandler is a TaskCompletionSource for the connect reply and also the
            // transport's first datagram handler.
            var connectHandler = new ConnectHandler(this);

            RpcConnectReply reply;
            try
            {
                // Decided by the sub-protocol the server accepted, not by the options: when the
                // server negotiated plain Rpc, bytes stay off for this connection even if the
                // client offered them.
                bool bytesEnabled = RpcPlusBytesSubProtocol == webSocket.SubProtocol;

                // When the token fires, for a timeout or by the caller, the awaited handshake task
                // is cancelled.
                timeoutToken.Register(() => connectHandler.TrySetCanceled());

                // An already-cancelled token fails here, before the receive loop is started.
                timeoutToken.ThrowIfCancellationRequested();

                // Set before StartAsync so the first datagram, which must be the accept packet,
                // reaches ConnectHandler.
                webSocketTransport.DatagramHandler = connectHandler;

                // The receive loop runs on the thread pool and is not awaited; the handshake waits
                // only on connectHandler.Task.
                Task.Run(webSocketTransport.StartAsync);

                // Completes when the first datagram decodes to a packet with a ConnectReply. It
                // faults if decoding fails or DisconnectedAsync runs first, and cancels when the
                // token fires.
                reply = await connectHandler.Task.ConfigureAwait(continueOnCapturedContext: false);

                string connectionId = reply.ConnectionId;
                if (String.IsNullOrEmpty(connectionId))
                {
                    throw new ConnectionRejectedException("UNEXPECTED: ConnectionId received from the server is empty.");
                }

                // The server-assigned id is installed in the transport's gateway header before any
                // application callback runs.
                webSocketTransport.InitGatewayHeader(connectionId);

                var rpcConnectionAcceptedEventArgs = new RpcClientConnectionAcceptedEventArgs(remoteUri, connectOptions, connectTag, connectionId, reply.AcceptData, timeoutToken);

                // A disconnect that arrives after the reply was set cannot fault the already
                // completed task, so the stored disconnect exception is checked explicitly here
                // and between the later steps.
                connectHandler.ThrowIfDisconnected();

                timeoutToken.ThrowIfCancellationRequested();

                await OnClientConnectionAcceptedAsync(rpcConnectionAcceptedEventArgs).ConfigureAwait(continueOnCapturedContext: false);

                // A handler refuses the connection by setting RejectReason. Exceptions thrown by
                // the handler are only logged by OnClientConnectionAcceptedAsync, so a throwing
                // handler does not reject.
                if (rpcConnectionAcceptedEventArgs.RejectReason != null)
                {
                    throw new ConnectionRejectedException(rpcConnectionAcceptedEventArgs.RejectReason);
                }

                // - Ideally we shouldn't have to create the RpcConnection before firing the
                //   ClientConnectingAsync and ClientConnectedAsync events (async events that
                //   could block for a long time or wait indefinitely for their AsyncEventResult.Done),
                //   but we need to do it because before even calling
                //   ClientConnectingAsync/ClientConnectedAsync the application might want to perform
                //   outgoing calls on that connection.
                RpcConnection rpcConnection = rpcConnectionOnDemand == null
                    ? new RpcConnection(rpcClient: this, bytesEnabled, isClient: true, connectionId, webSocketTransport)
                    : rpcConnectionOnDemand;

                // An on-demand connection is reused with the new id and transport. It keeps its
                // object identity, so proxies cached in its m_proxies stay attached to it.
                if (rpcConnectionOnDemand != null)
                {
                    rpcConnection.SetIdAndTransport(bytesEnabled, connectionId, webSocketTransport);
                }

                var rpcClientConnectedEventArgs = new RpcClientConnectedEventArgs(rpcConnection, rpcConnectionAcceptedEventArgs);

                // Runs before the connection is registered and before OnConnected, while incoming
                // datagrams are still held by ConnectHandler.
                await OnClientConnectingAsync(rpcClientConnectedEventArgs).ConfigureAwait(continueOnCapturedContext: false);

                // TryAdd does nothing when the id is already present, so a duplicate id leaves the
                // earlier entry registered and raises no error.
                m_connections.TryAdd(connectionId, rpcConnection);

                // At this point the EnsureStartedAsync has already been called and
                // therefore OnConnected accesses to client.OneWayDispatchThreadPool
                // won't throw a NullReferenceException.
                rpcConnection.OnConnected(rpcClientConnectedEventArgs);

                // From here on, received datagrams are forwarded to the connection.
                webSocketTransport.DatagramHandler = connectHandler.SetConnection(rpcConnection);

                connectHandler.ThrowIfDisconnected();
                timeoutToken.ThrowIfCancellationRequested();

                // Runs after the handler switch, so datagrams may reach the connection while
                // ClientConnectedAsync handlers are still running.
                await OnClientConnectedAsync(rpcClientConnectedEventArgs).ConfigureAwait(continueOnCapturedContext: false);

                connectHandler.ThrowIfDisconnected();
                timeoutToken.ThrowIfCancellationRequested();

                // The keep alive is set up after the handshake.
                if (webSocket is Core.WebSocket coreWebSocket)
                {
                    coreWebSocket.SetKeepAlive(m_clientKeepAliveInterval, webSocketTransport);
                }

                // Item2 carries the accepted event args, including any data the server sent with
                // the connect reply.
                return (rpcConnection, rpcConnectionAcceptedEventArgs);
            }
            catch (Exception exception)
            {
                // Datagrams held after the accept packet are released and dropped, since no
                // connection will be installed.
                connectHandler.AbandonConnection();

                // On a disposed client the transport is closed with ClientDisposed and the failure
                // is replaced by ObjectDisposedException, so callers see the disposal rather than
                // a side effect of it.
                if (IsDisposed)
                {
                    try { await webSocketTransport.CloseAsync(DisconnectedReason.ClientDisposed).ConfigureAwait(continueOnCapturedContext: false); } catch { /*Eat it*/ }

                    throw new ObjectDisposedException(GetType().FullName);
                }

                // Tracing of connect failures is opt-in per call through
                // ConnectOptions.TraceExceptions.
                if (null != connectOptions && connectOptions.TraceExceptions)
                {
                    Log.Rpc.TraceError("RpcClient.ConnectExAsync - Error: {0}", exception, thisModuleTcms: m_tcms);
                }

                var baseException = exception.GetBaseException();
                // Built from the innermost exception; for example, a timeout gives
                // "TimeoutException: " followed by its message as the close description sent to
                // the server.
                string closeStatusDescription = baseException.GetType().Name + ": " + baseException.Message;

                try { await webSocketTransport.CloseAsync(DisconnectedReason.ErrorConnecting, closeStatusDescription).ConfigureAwait(continueOnCapturedContext: false); } catch { /*Eat it*/ }

                // Errors while closing are swallowed so the rethrow keeps the original failure and
                // its stack.
                throw;
            }
        }

        internal async Task<(RpcConnection, RpcClientConnectionAcceptedEventArgs)> ConnectExAsync(Uri remoteUri, ConnectOptions connectOptions, TimeSpan connectTimeout, object connectTag, RpcConnectionOnDemand rpcConnectionOnDemand = null)
        {
            // The timer starts here, so the timeout covers the start of the client, the WebSocket
            // connect and the handshake. The source is disposed when the attempt ends.
            using (var timeoutTokenSource = new CancellationTokenSource(connectTimeout))
            {
                try
                {
                    return await ConnectExAsync(remoteUri, connectOptions, timeoutTokenSource.Token, connectTag, rpcConnectionOnDemand).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception e) when (!(e is System.Net.WebSockets.WebSocketException) && timeoutTokenSource.Token.IsCancellationRequested)
                {
                    throw new TimeoutException($"Timed out trying to connect to: '{remoteUri}'. ConnectTimeout={connectTimeout}.", e);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal Task<(RpcConnection, RpcClientConnectionAcceptedEventArgs)> ConnectExAsync(RpcConnectionOnDemand rpcConnectionOnDemand)
        {
            // Reconnects an on-demand connection with the URI, options, timeout and tag stored on
            // it, passing the connection itself so AttachConnectedWebSocketAsync reuses it.
            return ConnectExAsync(rpcConnectionOnDemand.RemoteUri, rpcConnectionOnDemand.ConnectOptions, rpcConnectionOnDemand.ConnectTimeout, rpcConnectionOnDemand.ConnectTag, rpcConnectionOnDemand);
        }

        /// <summary>
        /// Probes whether the endpoint of <paramref name="uri"/> accepts a TCP connection within
        /// <see cref="ConnectTimeout"/>. It never throws: a failed probe or a disposed client gives false.
        /// </summary>
        public async Task<bool> CheckConnectionAsync(Uri uri)
        {
            if (IsDisposed)
            {
                return false;
            }

            try
            {
                using (var timeoutTokenSource = new CancellationTokenSource(ConnectTimeout))
                using (var socket = new System.Net.Sockets.Socket(System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp))
                {
                    // Only a TCP connect is attempted, with no WebSocket or RPC handshake, so true
                    // means the port accepted a socket and nothing more. DnsSafeHost gives the
                    // host without IPv6 brackets.
                    await socket.ConnectAsync(uri.DnsSafeHost, uri.Port, timeoutTokenSource.Token).ConfigureAwait(continueOnCapturedContext: false);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Rpc.TraceVerbose("RpcClient.CheckConnectionAsync - [Uri='{0}'] Unreachable: {1}", uri, ex.Message, thisModuleTcms: m_tcms);
                return false;
            }
        }

        /// <summary>
        /// Connects to <paramref name="uri"/> in a single attempt, with no retry. When the connection
        /// belongs to a hub and <paramref name="hostId"/> is given, a host answering with another HostId
        /// is rejected with a <see cref="ConnectionRejectedException"/>.
        /// </summary>
        public async Task<RpcConnection> ConnectOnceAsync(Uri uri, string hostId, ConnectOptions connectOptions, object connectTag = null)
        {
            // Uses the instance ConnectTimeout; the caller's ConnectOptions and tag pass through
            // unchanged.
            var rpcConnection = await ConnectAsync(uri, connectOptions, connectTag).ConfigureAwait(continueOnCapturedContext: false);
            var rpcHubConnection = RpcHubConnection.FromRpc(rpcConnection);
            // When FromRpc gives null, or hostId is null, the HostId check is skipped.
            if (hostId != null && rpcHubConnection != null && rpcHubConnection.HostId != hostId)
            {
                throw new ConnectionRejectedException($"Connection [{rpcHubConnection}] has an unexpected HostId. Expected: '{hostId}'");
            }

            return rpcConnection;
        }

        public virtual async Task RestartAsync()
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.RestartAsync", thisModuleTcms: m_tcms))
            {
                if (IsDisposed)
                {
                    Log.Rpc.TraceWarning("RpcClient.RestartAsync - Already disposed. Restart cancelled.", thisModuleTcms: m_tcms);
                    return;
                }

                // Saved because the stop below may run ResetNonDisposables, which sets
                // RestartedAsync to null.
                var savedRestartedAsync = RestartedAsync;

                // Call StopAsync() in a try/catch block because we don't care if it gets an exception.
                try { await StopAsync().ConfigureAwait(continueOnCapturedContext: false); } catch { /* Eat it */ }

                // When we get here:
                // -The close packet may not have been received,
                //  or could be dropped in the last attempt of transmission.
                // -The server may not be aware that the client had closed the connection.
                await DisposeAsync().ConfigureAwait(continueOnCapturedContext: false);

                // Stop deferred disposer
                StaticDeferredDisposer.Instance.Stop(lazy: true);
                StaticDeferredDisposer.Instance.Resume();

                // Starts again from the current options, since ResetNonDisposables cleared the
                // per-run state.
                await EnsureStartedAsync().ConfigureAwait(continueOnCapturedContext: false);

                // Save and assign RestartedAsync after calling EnsureStartedAsync() because
                // StopAsync() may or may not have called ResetNonDisposables() which resets RestartedAsync.
                RestartedAsync = savedRestartedAsync;

                // Subscribers receive the event only after the client has started again.
                await OnRestartedAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        protected virtual async Task OnClientConnectionAcceptedAsync(RpcClientConnectionAcceptedEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.OnClientConnectionAcceptedAsync", thisModuleTcms: m_tcms))
            {
                // The delegate is copied to a local so that an unsubscribe between the null check
                // and the call cannot null it. Handler exceptions are logged, and not even logged
                // once disposed, but never propagated, so a failing handler does not abort the
                // connect.
                var eventHandler = this.ClientConnectionAcceptedAsync;
                if (eventHandler != null)
                {
                    try
                    {
                        await eventHandler.InvokeAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch (Exception exception)
                    {
                        if (!IsDisposed)
                        {
                            Log.Rpc.TraceError("RpcClient.OnClientConnectionAcceptedAsync - Error: {0}", exception, thisModuleTcms: m_tcms);
                        }
                    }
                }
            }
        }

        protected virtual async Task OnClientConnectingAsync(RpcClientConnectedEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.OnClientConnectingAsync", thisModuleTcms: m_tcms))
            {
                // Same pattern: handler exceptions are logged and swallowed, so the connect
                // continues to registration.
                var eventHandler = this.ClientConnectingAsync;
                if (eventHandler != null)
                {
                    try
                    {
                        await eventHandler.InvokeAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch (Exception exception)
                    {
                        if (!IsDisposed)
                        {
                            Log.Rpc.TraceError("RpcClient.OnClientConnectingAsync - Error: {0}", exception, thisModuleTcms: m_tcms);
                        }
                    }
                }
            }
        }

        protected virtual async Task OnClientConnectedAsync(RpcClientConnectedEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.OnClientConnectedAsync", thisModuleTcms: m_tcms))
            {
                // Same pattern: handler exceptions are logged and swallowed, and the connect
                // continues to the keep-alive setup.
                var eventHandler = this.ClientConnectedAsync;
                if (eventHandler != null)
                {
                    try
                    {
                        await eventHandler.InvokeAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch (Exception exception)
                    {
                        if (!IsDisposed)
                        {
                            Log.Rpc.TraceError("RpcClient.OnClientConnectedAsync - Error: {0}", exception, thisModuleTcms: m_tcms);
                        }
                    }
                }
            }
        }

        internal virtual async Task OnDisconnectingAsync(RpcConnection rpcConnection, DisconnectedReason reason, string closeStatusDescription, Exception exceptionCaught)
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.OnDisconnectingAsync", thisModuleTcms: m_tcms))
            {
                // Builds the disconnect event args from the connection's reason, close description
                // and caught exception, and raises ClientDisconnectingAsync.
                await OnClientDisconnectingAsync(new RpcClientDisconnectedEventArgs(rpcConnection, reason, closeStatusDescription, exceptionCaught)).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        protected virtual async Task OnClientDisconnectingAsync(RpcClientDisconnectedEventArgs eventArgs)
        {
            // Exceptions from ClientDisconnectingAsync handlers are logged unless disposed and
            // then swallowed, so the disconnect sequence is not interrupted.
            var eventHandler = this.ClientDisconnectingAsync;
            if (eventHandler != null)
            {
                try
                {
                    await eventHandler.InvokeAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception exception)
                {
                    if (!IsDisposed)
                    {
                        Log.Rpc.TraceError("RpcClient.ClientDisconnectingAsync - Error: {0}", exception, thisModuleTcms: m_tcms);
                    }
                }
            }
        }

        internal virtual async Task OnDisconnectedAsync(RpcConnection rpcConnection, DisconnectedReason reason, string closeStatusDescription, Exception exceptionCaught)
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.OnDisconnectedAsync", thisModuleTcms: m_tcms))
            {
                // Removed before the event is raised, so handlers already find the connection gone
                // from Connections.
                m_connections.TryRemove(rpcConnection.ConnectionId, out var _);

                await OnClientDisconnectedAsync(new RpcClientDisconnectedEventArgs(rpcConnection, reason, closeStatusDescription, exceptionCaught)).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        protected virtual async Task OnClientDisconnectedAsync(RpcClientDisconnectedEventArgs eventArgs)
        {
            // Exceptions from ClientDisconnectedAsync handlers are logged unless disposed and then
            // swallowed.
            var eventHandler = this.ClientDisconnectedAsync;
            if (eventHandler != null)
            {
                try
                {
                    await eventHandler.InvokeAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception exception)
                {
                    if (!IsDisposed)
                    {
                        Log.Rpc.TraceError("RpcClient.ClientDisconnectedAsync - Error: {0}", exception, thisModuleTcms: m_tcms);
                    }
                }
            }
        }

        public IRpcRequestOutInspector RequestOutInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Replaces only this client's inspector until the next start copies
                // RpcOptions.RequestOutInspector over it again.
                return m_requestOutInspector;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_requestOutInspector = value;
            }
        }

        public IRpcRequestInInspector RequestInInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_requestInInspector;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_requestInInspector = value;
            }
        }

        public IRpcReplyOutInspector ReplyOutInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_replyOutInspector;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_replyOutInspector = value;
            }
        }

        public IRpcReplyInInspector ReplyInInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_replyInInspector;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_replyInInspector = value;
            }
        }

        protected virtual Task EnsureStartedAsync()
        {
            // Fast path: when already started, no task is scheduled.
            lock (ThisLock)
            {
                if (m_internalStopAsyncTask == null)
                {
                    return Task.CompletedTask;
                }
            }

            // The start work can block, because it waits for a running stop and starts pools, so
            // it runs on the thread pool. The lambda returns a Task, so Task.Run unwraps it.
            return Task.Run(() =>
            {
                try
                {
                    lock (ThisLock)
                    {
                        // Checked again because another caller may have started the client between
                        // the first check and this lock.
                        if (m_internalStopAsyncTask == null)
                        {
                            return Task.CompletedTask;
                        }

                        InternalEnsureStartedAsync();
                    }

                    return Task.CompletedTask;
                }
                catch
                {
                    // A failure after MarkAsStarted leaves the client marked started; Dispose
                    // stops it and resets the lifecycle field to stopped before the exception is
                    // rethrown.
                    Dispose(); // taskdispatchthreadpool ref counting disposal

                    throw;
                }
            });
        }

        /// <summary>
        /// Both callers hold ThisLock while this runs, so two starts cannot build state at the same
        /// time.
        /// </summary>
        private void InternalEnsureStartedAsync()
        {
            if (m_support.ModuleGuid == null)
            {
                m_support = new Support("WebSocket", null);
            }

            // Blocks until a running stop finishes, so MarkAsStarted then sees a completed task,
            // and rethrows that stop's failure. The result is true after a StopAsync that started
            // a stop and false after construction or Dispose; it is only used in a trace message.
            bool wasStopped = m_internalStopAsyncTask.ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().GetResult();

            // Checked before MarkAsStarted, so this failure leaves the client stopped.
            if (BytesReceived != null && BytesReceived.GetInvocationList().Length > 0 && m_options.m_bytesService != null)
            {
                throw new InvalidOperationException("BytesReceived event and Options.BytesService are mutually exclusive");
            }

            // True only when the options are still read-only from a previous start, since
            // ResetNonDisposables clears the flag when a stop completes. In that case the pools
            // below are not started again.
            bool isRestarting = m_options.IsReadOnly;

            // make the options readonly
            m_options.IsReadOnly = true;
            // From here the client counts as started, so any later exception in this method
            // reaches the callers' catch blocks, which dispose the client.
            MarkAsStarted();

            // Must run before CreateProxyFactories, which keys the factories by the ServiceId
            // values this fills in.
            ValidateProxyContracts();

            // Prepared only when null, which is on the first start and after a stop has cleared
            // it.
            if (m_rpcServices == null && m_options.m_rpcServices != null)
            {
                m_rpcServices = ValidateAndPrepareServiceContracts(m_options.m_rpcServices);
            }

            // Ordinal comparison, matching how the other id-keyed dictionaries in this class
            // compare.
            m_resultHandlers = new ConcurrentDictionary<string, ResultHandlerBase>(StringComparer.Ordinal);

            if (m_options.m_oneWayDispatchThreadPool != null)
            {
                m_oneWaydispatchThreadPool = m_options.m_oneWayDispatchThreadPool;

                // A pool from the options is started unless restarting. A pool that implements
                // IRefCountedDisposable gets AddRef only when restarting or when Start returned
                // true; when Start returns false, no reference is added. The five blocks below
                // follow the same rule.
                if (isRestarting || m_oneWaydispatchThreadPool.Start())
                {
                    var refCountedDisposable = m_options.m_oneWayDispatchThreadPool as IRefCountedDisposable;
                    if (refCountedDisposable != null)
                    {
                        refCountedDisposable.AddRef();
                    }
                }
            }
            else
            {
                // The shared default pool is used as is, with no Start or AddRef.
                m_oneWaydispatchThreadPool = GetDefaultDispatchThreadPool();
            }

            Log.Rpc.TraceVerbose("RpcClient.EnsureStartedAsync - OneWaydispatchThreadPool.Type = {0}", m_oneWaydispatchThreadPool.GetType().FullName, thisModuleTcms: m_tcms);

            if (m_options.m_dispatchThreadPool != null)
            {
                m_dispatchThreadPool = m_options.m_dispatchThreadPool;

                if (isRestarting || m_dispatchThreadPool.Start())
                {
                    var refCountedDisposable = m_options.m_dispatchThreadPool as IRefCountedDisposable;
                    if (refCountedDisposable != null)
                    {
                        refCountedDisposable.AddRef();
                    }
                }
            }
            else
            {
                m_dispatchThreadPool = GetDefaultDispatchThreadPool();
            }

            Log.Rpc.TraceVerbose("RpcClient.EnsureStartedAsync - DispatchThreadPool.Type = {0}", m_dispatchThreadPool.GetType().FullName, thisModuleTcms: m_tcms);

            if (m_options.m_asyncDispatchThreadPool != null)
            {
                m_asyncDispatchThreadPool = m_options.m_asyncDispatchThreadPool;

                if (isRestarting || m_asyncDispatchThreadPool.Start())
                {
                    var refCountedDisposable = m_options.m_asyncDispatchThreadPool as IRefCountedDisposable;
                    if (refCountedDisposable != null)
                    {
                        refCountedDisposable.AddRef();
                    }
                }
            }
            else
            {
                m_asyncDispatchThreadPool = GetDefaultDispatchThreadPool();
            }

            Log.Rpc.TraceVerbose("RpcClient.EnsureStartedAsync - AsyncDispatchThreadPool.Type = {0}", m_asyncDispatchThreadPool.GetType().FullName, thisModuleTcms: m_tcms);

            if (m_options.m_bytesDispatchThreadPool != null)
            {
                m_bytesDispatchThreadPool = m_options.m_bytesDispatchThreadPool;

                if (isRestarting || m_bytesDispatchThreadPool.Start())
                {
                    var refCountedDisposable = m_options.m_bytesDispatchThreadPool as IRefCountedDisposable;
                    if (refCountedDisposable != null)
                    {
                        refCountedDisposable.AddRef();
                    }
                }
            }
            else
            {
                m_bytesDispatchThreadPool = GetDefaultDispatchThreadPool();
            }

            Log.Rpc.TraceVerbose("RpcClient.EnsureStartedAsync - BytesDispatchThreadPool.Type = {0}", m_bytesDispatchThreadPool.GetType().FullName, thisModuleTcms: m_tcms);

            if (m_options.m_sendQueueThreadPool != null)
            {
                m_sendQueueThreadPool = m_options.m_sendQueueThreadPool;

                if (isRestarting || m_sendQueueThreadPool.Start())
                {
                    var refCountedDisposable = m_options.m_sendQueueThreadPool as IRefCountedDisposable;
                    if (refCountedDisposable != null)
                    {
                        refCountedDisposable.AddRef();
                    }
                }
            }
            else
            {
                m_sendQueueThreadPool = GetDefaultDispatchThreadPool();
            }

            Log.Rpc.TraceVerbose("RpcClient.EnsureStartedAsync - SendQueueThreadPool.Type = {0}", m_sendQueueThreadPool.GetType().FullName, thisModuleTcms: m_tcms);

            if (m_options.m_streamingQueueThreadPool != null)
            {
                m_streamingQueueThreadPool = m_options.m_streamingQueueThreadPool;

                if (isRestarting || m_streamingQueueThreadPool.Start())
                {
                    var refCountedDisposable = m_options.m_streamingQueueThreadPool as IRefCountedDisposable;
                    if (refCountedDisposable != null)
                    {
                        refCountedDisposable.AddRef();
                    }
                }
            }
            else
            {
                m_streamingQueueThreadPool = GetDefaultDispatchThreadPool();
            }

            Log.Rpc.TraceVerbose("RpcClient.EnsureStartedAsync - StreamingQueueThreadPool.Type = {0}", m_streamingQueueThreadPool.GetType().FullName, thisModuleTcms: m_tcms);

            if (m_options.m_encodersFactory == null)
            {
                // A default encoders factory is created only when the options have none.
                // InitEncodersFactory below runs on every start either way.
                using (Log.Rpc.TraceEntryExit("RpcClient.EnsureStartedAsync - Calling CreateDefaultEncodersFactory... [EncodersFactory {0} null] [isRestarting={1}]", m_options.m_encodersFactory == null ? "==" : "!=", wasStopped, thisModuleTcms: m_tcms))
                {
                    m_options.CreateDefaultEncodersFactory();
                }
            }
            else
            {
                Log.Rpc.TraceVerbose("RpcClient.EnsureStartedAsync - CreateDefaultEncodersFactory skipped. [Options.EncodersFactory != null && isRestarting == false]", thisModuleTcms: m_tcms);
            }

            m_options.InitEncodersFactory();

            // Must follow InitEncodersFactory, since it calls the factory's Create.
            CreateEncoders();

            CreateProxyFactories();

            // With no bytes service in the options, a default one bound to this client is created
            // on each start.
            m_bytesService = m_options.m_bytesService ?? new RpcBytesService<RpcClient>(c => this);

            // The inspectors are refreshed from the options on every start, overwriting any set
            // through the properties since.
            m_requestOutInspector = m_options.RequestOutInspector;
            m_requestInInspector = m_options.RequestInInspector;
            m_replyOutInspector = m_options.ReplyOutInspector;
            m_replyInInspector = m_options.ReplyInInspector;

            if (m_options.m_rpcServices != null)
            {
                // CreateDispatchers reads m_rpcServices, prepared above from the same option.
                CreateDispatchers();
            }
        }

        private static IDispatchThreadPool GetDefaultDispatchThreadPool()
        {
            // The instance is a singleton
            return StaticClrDispatchThreadPool.Instance;
        }

        /// <summary>
        /// Moves the lifecycle from stopped to started. It throws when already started, and also
        /// when the stop task did not run to completion, which includes a stop that faulted or was
        /// cancelled. It returns whether a disposed client was revived.
        /// </summary>
        protected bool MarkAsStarted()
        {
            bool isRestarting = false;

            lock (ThisLock)
            {
                if (m_internalStopAsyncTask == null)
                {
                    throw new InvalidOperationException(Resources.MainResources.DatagramClient_Exception_AlreadyStarted);
                }

                if (m_internalStopAsyncTask.Status != TaskStatus.RanToCompletion)
                {
                    throw new InvalidOperationException(Resources.MainResources.DatagramClient_Exception_StopAsyncInProgress);
                }

                if (m_isDisposed)
                {
                    isRestarting = true;
                    m_isDisposed = false;
                    // Dispose called GC.SuppressFinalize, so the finalizer is registered again for
                    // the revived instance.
                    GC.ReRegisterForFinalize(this);
                }

                m_internalStopAsyncTask = null;
            }

            return isRestarting;
        }

        protected internal virtual void OnRpcRoundtrip(IRpcRoundtripArgs rpcRoundtripArgs, TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency, TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
        {
            // Logs the message, service and operation ids and the six timings in milliseconds with
            // two decimals, for example 12.50. The connection id is attached to the entry.
            Log.Rpc.TraceInformation("RpcClient.OnRpcRoundtrip - [MessageId='{0}', ServiceId='{1}', OperationId='{2}', Local={3:0.00}, Remote={4:0.00}, SL={5:0.00}, NL={6:0.00}, DL={7:0.00}, TL={8:0.00}]",
                rpcRoundtripArgs.RequestInfo.MessageId,
                rpcRoundtripArgs.RequestInfo.ServiceId,
                rpcRoundtripArgs.RequestInfo.OperationId,
                localElapsed.TotalMilliseconds,
                remoteElapsed.TotalMilliseconds,
                sendLatency.TotalMilliseconds,
                networkLatency.TotalMilliseconds,
                dispatchLatency.TotalMilliseconds,
                totalLatency.TotalMilliseconds,
                thisModuleTcms: m_tcms)
                .Add(nameof(rpcRoundtripArgs.Connection.ConnectionId), rpcRoundtripArgs.Connection.ConnectionId);
        }

        protected internal virtual async Task OnRestartedAsync()
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.OnRestartedAsync", thisModuleTcms: m_tcms))
            {
                var eventHandler = this.RestartedAsync;
                if (eventHandler != null)
                {
                    try
                    {
                        // Exceptions from RestartedAsync handlers are logged unless disposed and
                        // swallowed, so RestartAsync itself succeeds.
                        await eventHandler.InvokeAsync().ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch (Exception exception)
                    {
                        if (!IsDisposed)
                        {
                            Log.Rpc.TraceError("RpcClient.OnRestartedAsync - Error: {0}", exception, thisModuleTcms: m_tcms);
                        }
                    }
                }
            }
        }

        protected virtual async Task OnStoppedAsync()
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.OnStoppedAsync", thisModuleTcms: m_tcms))
            {
                var eventHandler = this.StoppedAsync;
                if (eventHandler != null)
                {
                    try
                    {
                        // Exceptions from StoppedAsync handlers are logged unless disposed and
                        // swallowed here. That means InternalStopAsync's own catch around this
                        // call sees only failures of the logging itself.
                        await eventHandler.InvokeAsync().ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch (Exception exception)
                    {
                        if (!IsDisposed)
                        {
                            Log.Rpc.TraceError("RpcClient.OnStoppedAsync - Error: {0}", exception, thisModuleTcms: m_tcms);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raised synchronously on the calling thread. A handler exception is logged and does not
        /// reach the code that cancelled the call.
        /// </summary>
        protected internal virtual void OnCallCancelled(RpcConnection rpcConnection, RpcCallCancellationSource cancellationSource, IRpcRequestInfo rpcRequestInfo, string message, Exception exception)
        {
            var eventHandler = this.CallCancelled;
            if (eventHandler != null)
            {
                try
                {
                    var eventArgs = new RpcCallCancelledEventArgs(rpcConnection, cancellationSource, rpcRequestInfo, message, exception);

                    // The event args are built inside the try, so a failure constructing them is
                    // logged the same way as a handler failure.
                    eventHandler(this, eventArgs);
                }
                catch (Exception exception2)
                {
                    if (!IsDisposed)
                    {
                        Log.Rpc.TraceError("RpcClient.OnCallCancelled - Error: {0}", exception2, thisModuleTcms: m_tcms);
                    }
                }
            }
        }

        protected internal virtual void OnCallFailed(RpcConnection rpcConnection, IRpcRequestInfo rpcRequestInfo, Exception exception)
        {
            var eventHandler = this.CallFailed;

            if (eventHandler != null)
            {
                try
                {
                    var eventArgs = new RpcCallFailedEventArgs(rpcConnection, rpcRequestInfo, exception);

                    eventHandler(this, eventArgs);

                    // A handler asks for the connection to be closed by setting CloseConnection.
                    // The disconnect is queued on the thread pool and not awaited, using the
                    // failure's message as close description.
                    if (eventArgs.CloseConnection)
                    {
                        Task.Run(() => rpcConnection.DisconnectAsync(DisconnectedReason.CallFailed, RpcConnection.DefaultDisconnectTimeout, exception.Message));
                    }
                }
                catch (Exception e)
                {
                    if (!IsDisposed)
                    {
                        Log.Rpc.TraceError("{0}", e, thisModuleTcms: m_tcms);
                    }
                }
            }
        }

        internal virtual RpcWebSocketTransport CreateTransport(System.Net.WebSockets.WebSocket webSocket)
        {
            // Each transport shares the client's send queue pool, so the pool must exist, which it
            // does once start has run.
            return new RpcWebSocketTransport(webSocket, m_options.m_sendMultipleAcks, m_sendQueueThreadPool);
        }

        internal virtual RpcConnection LookupConnectionForForwarding(string connectionId)
        {
            // Gives null when no connection has the id.
            m_connections.TryGetValue(connectionId, out RpcConnection connection);
            return connection;
        }

        internal virtual RpcConnection NextConnectionForForwarding()
        {
            // The base client has no forwarding target and gives null.
            return null;
        }

        internal virtual void HandleInterGatewayNotFound(RpcConnection rpcConnection, string interGatewayId)
        {
            // The base client always throws here.
            throw new NotSupportedException("An RpcHubInterGateway instance must be configured and passed in to StartServerAsync in order to support gateway functionality.");
        }

        internal virtual void HandleGatewayDestinationNotFound(RpcConnection rpcConnection, string destinationId)
        {
            // Delegates to the hub connection's owner.
            var connection = RpcHubConnection.FromRpc(rpcConnection);
            connection.Owner.HandleGatewayDestinationNotFound(connection, destinationId);
        }

        // - Channels

        public IEnumerable<IRpcProxyFactory<object>> GetProxyFactories()
        {
            // The field is copied once because a stop can set it to null at any time; before the
            // first start or after a stop the result is empty.
            var proxyFactories = m_proxyFactories;

            if (proxyFactories == null)
            {
                return Enumerable.Empty<IRpcProxyFactory<object>>();
            }

            // Lazy: the dictionary values are read when the caller enumerates.
            return proxyFactories.Values.Select(factoryAndIndex => factoryAndIndex.Factory);
        }

        public IRpcProxyFactory<object> GetProxyFactory(string serviceId)
        {
            var proxyFactories = m_proxyFactories;

            if (proxyFactories != null && proxyFactories.TryGetValue(serviceId, out ProxyFactoryAndServiceIndex proxyFactoryAndServiceIndex))
            {
                return proxyFactoryAndServiceIndex.Factory;
            }
            throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "Proxy '{0}' not found. Are you missing a 'new RpcProxy<...>{{ ServiceId='{0}' }}' in RpcOptions.Outbound?", serviceId), nameof(serviceId));
        }

        public IRpcProxyFactory<TContract> GetProxyFactory<TContract>(string serviceId)
        {
            var proxyFactories = m_proxyFactories;

            if (proxyFactories != null && proxyFactories.TryGetValue(serviceId, out ProxyFactoryAndServiceIndex proxyFactoryAndServiceIndex))
            {
                // The cast throws InvalidCastException when the factory registered under serviceId
                // is for a different contract type.
                return (IRpcProxyFactory<TContract>)proxyFactoryAndServiceIndex.Factory;
            }
            throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "Proxy '{1}' not found. Are you missing a 'new RpcProxy<{0}>{{ ServiceId='{1}' }}' in RpcOptions.Outbound?", typeof(TContract).Name, serviceId), nameof(serviceId));
        }

        public IRpcProxyFactory<TContract> GetProxyFactory<TContract>()
        {
            var proxyFactories = m_proxyFactories;

            // The key is the contract's simple type name, so a proxy registered with a custom
            // ServiceId is not found by this overload.
            if (proxyFactories != null && proxyFactories.TryGetValue(typeof(TContract).Name, out ProxyFactoryAndServiceIndex proxyFactoryAndServiceIndex))
            {
                return (IRpcProxyFactory<TContract>)proxyFactoryAndServiceIndex.Factory;
            }
            throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Proxy '{0}' not found. Are you missing a 'new RpcProxy<{0}>()' in RpcOptions.Outbound?", typeof(TContract).Name));
        }

        // - GetChannel

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract GetChannel<TContract>(Uri remoteUri, ConnectOptions connectOptions = null, TimeSpan connectTimeout = default(TimeSpan), object connectTag = null, OnDemandOptions onDemandOptions = null)
        {
            // Returns a proxy without connecting. The first call may start the client
            // synchronously on the caller's thread, and a default connectTimeout of zero means the
            // instance ConnectTimeout.
            return InternalGetChannel<TContract>(connection: null, typeof(TContract).Name, remoteUri, connectOptions, connectTimeout, connectTag, onDemandOptions).Item1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract GetChannel<TContract>(string serviceId, Uri remoteUri, ConnectOptions connectOptions = null, TimeSpan connectTimeout = default(TimeSpan), object connectTag = null, OnDemandOptions onDemandOptions = null)
        {
            return InternalGetChannel<TContract>(connection: null, serviceId, remoteUri, connectOptions, connectTimeout, connectTag, onDemandOptions).Item1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract GetChannel<TContract>(RpcConnection connection, Uri remoteUri, ConnectOptions connectOptions = null, TimeSpan connectTimeout = default(TimeSpan), object connectTag = null, OnDemandOptions onDemandOptions = null)
        {
            return InternalGetChannel<TContract>(connection, typeof(TContract).Name, remoteUri, connectOptions, connectTimeout, connectTag, onDemandOptions).Item1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract GetChannel<TContract>(RpcConnection connection, string serviceId, Uri remoteUri, ConnectOptions connectOptions = null, TimeSpan connectTimeout = default(TimeSpan), object connectTag = null, OnDemandOptions onDemandOptions = null)
        {
            return InternalGetChannel<TContract>(connection, serviceId, remoteUri, connectOptions, connectTimeout, connectTag, onDemandOptions).Item1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract GetChannel<TContract>(out RpcConnection connection, Uri remoteUri, ConnectOptions connectOptions = null, TimeSpan connectTimeout = default(TimeSpan), object connectTag = null, OnDemandOptions onDemandOptions = null)
        {
            var tuple = InternalGetChannel<TContract>(connection: null, typeof(TContract).Name, remoteUri, connectOptions, connectTimeout, connectTag, onDemandOptions);
            connection = tuple.Item2;
            return tuple.Item1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract GetChannel<TContract>(out RpcConnection connection, string serviceId, Uri remoteUri, ConnectOptions connectOptions = null, TimeSpan connectTimeout = default(TimeSpan), object connectTag = null, OnDemandOptions onDemandOptions = null)
        {
            var tuple = InternalGetChannel<TContract>(connection: null, serviceId, remoteUri, connectOptions, connectTimeout, connectTag, onDemandOptions);
            connection = tuple.Item2;
            return tuple.Item1;
        }

        // - InternalGetChannel
        private (TContract, RpcConnection) InternalGetChannel<TContract>(RpcConnection connection, string serviceId, Uri remoteUri, ConnectOptions connectOptions = null, TimeSpan connectTimeout = default(TimeSpan), object connectTag = null, OnDemandOptions onDemandOptions = null)
        {
            RpcConnectionOnDemand rpcConnectionOnDemand;

            try
            {
                // Unlike EnsureStartedAsync, the start here runs synchronously under ThisLock on
                // the caller's thread, because GetChannel is not async.
                lock (ThisLock)
                {
                    if (m_internalStopAsyncTask != null)
                    {
                        InternalEnsureStartedAsync();
                    }
                }
            }
            catch
            {
                Dispose(); // taskdispatchthreadpool ref counting disposal

                throw;
            }

            // Zero or negative, which includes default(TimeSpan), means the instance
            // ConnectTimeout.
            if (connectTimeout <= TimeSpan.Zero)
            {
                connectTimeout = ConnectTimeout;
            }

            if (connection != null)
            {
                // A connection passed in must be an RpcConnectionOnDemand; a plain RpcConnection
                // makes this cast throw InvalidCastException.
                rpcConnectionOnDemand = (RpcConnectionOnDemand) connection;
            }
            else
            {
                // A new on-demand connection stores the parameters it will connect with later. No
                // connection is made here unless StartConnected asks for one.
                rpcConnectionOnDemand = new RpcConnectionOnDemand(this)
                {
                    RemoteUri = remoteUri,
                    ConnectOptions = connectOptions,
                    ConnectTimeout = connectTimeout,
                    ConnectTag = connectTag,
                    Options = onDemandOptions ?? new OnDemandOptions()
                };
            }

            // The connect is started in the background and not awaited, so GetChannel stays
            // synchronous; its outcome is not observed here.
            if (onDemandOptions?.StartConnected == true && rpcConnectionOnDemand.IsClosedOrClosing)
            {
                Task.Run(() => rpcConnectionOnDemand.ConnectOnDemandAsync());
            }

            if (serviceId == null)
            {
                serviceId = typeof(TContract).Name;
            }

            // A proxy cached in the connection's slot for this service index is returned as is, so
            // repeated calls for the same service and connection give the same proxy.
            if (m_proxyFactories.TryGetValue(serviceId, out ProxyFactoryAndServiceIndex proxyFactoryAndServiceIndex))
            {
                var proxy = rpcConnectionOnDemand.m_proxies[proxyFactoryAndServiceIndex.ServiceIndex];
                if (proxy != null)
                {
                    return ((TContract)proxy, rpcConnectionOnDemand);
                }
            }
            // With no cached proxy, the factory creates one for this connection. GetProxyFactory
            // throws ArgumentException when the service id is not registered.
            return (GetProxyFactory<TContract>(serviceId).GetProxy(rpcConnectionOnDemand), rpcConnectionOnDemand);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void IRpcBytesReceiver.BytesReceived(RpcConnection rpcConnection, Stream stream)
        {
            OnBytesReceived(rpcConnection, stream);
        }

        protected virtual void OnBytesReceived(RpcConnection rpcConnection, Stream stream)
        {
            // Raised synchronously; with no subscribers the stream is not handed anywhere.
            BytesReceived?.Invoke(this, new RpcBytesReceivedEventArgs(rpcConnection, stream));
        }

        private void ValidateProxyContracts()
        {
            var outboundContracts = m_options.m_rpcProxies;

            if (outboundContracts == null)
                return;

            // Duplicates are detected case-insensitively: "Calc" and "calc" are rejected even
            // though the factory dictionary built later compares ordinally.
            var serviceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var proxyContract in outboundContracts)
            {
                if (proxyContract.ServiceId == null)
                {
                    // A proxy without ServiceId takes its contract's simple type name, and this
                    // writes the value back into the options' RpcProxy object.
                    proxyContract.ServiceId = proxyContract.ContractType.Name;
                }

                if (serviceIds.Contains(proxyContract.ServiceId))
                {
                    throw new InvalidOperationException("Outbound contracts' service ids must be distinct.");
                }

                serviceIds.Add(proxyContract.ServiceId);
            }
        }

        private void CreateProxyFactories()
        {
            var proxies = m_options.m_rpcProxies;

            if (proxies == null)
                return;

            var proxyFactoryGenericType = typeof(RpcProxyFactory<>);
            var interceptorProxyFactory = typeof(RpcInterceptorProxyFactory<>);

            // Proxies are sorted ordinally by ServiceId and numbered by position, and that number
            // is each factory's ServiceIndex. For example, ids "B" and "A" give A index 0 and B
            // index 1. The factory type depends on whether an interceptor type is set, and both
            // constructors get this client, the index and the proxy spec.
            m_proxyFactories = proxies
                .OrderBy(proxyContract => proxyContract.ServiceId, StringComparer.Ordinal)
                .Select((RpcProxy proxyContract, int index) => new ProxyFactoryAndServiceIndex(
                    proxyContract.InterceptorType == null ?
                        (IRpcProxyFactory<object>)Activator.CreateInstance(proxyFactoryGenericType.MakeGenericType(proxyContract.ContractType), this, index, proxyContract)
                        :
                        (IRpcProxyFactory<object>)Activator.CreateInstance(interceptorProxyFactory.MakeGenericType(proxyContract.ContractType), this, index, proxyContract),
                    index
                ))
                .ToDictionary(factoryAndIndex => factoryAndIndex.Factory.ServiceId, StringComparer.Ordinal);
        }

        // - Server

        private static RpcService[] ValidateAndPrepareServiceContracts(IEnumerable<RpcService> rpcServices)
        {
            // Ids are sorted ordinally and each service's index is its position in the sorted
            // array.
            var rpcServicesVector = Enumerable2.ToVector(rpcServices);

            Array.Sort(rpcServicesVector, (left, right) => String.Compare(left.ServiceId, right.ServiceId, StringComparison.Ordinal));

            var nameToService = new Dictionary<string, RpcService>(StringComparer.Ordinal);

            for (int i = rpcServicesVector.Length - 1; i >= 0; --i)
            {
                var rpcService = rpcServicesVector[i];

                rpcService.m_serviceIndex = i;

                if (rpcService.m_shareTargetFrom == null)
                {
                    // Only services that own their target go into the map. Dictionary.Add throws
                    // ArgumentException when two such services share an id.
                    nameToService.Add(rpcService.ServiceId, rpcService);
                }
            }

            for (int i = rpcServicesVector.Length - 1; i >= 0; --i)
            {
                var rpcService = rpcServicesVector[i];

                // A sharing service can only point at a service that owns its target: services
                // that themselves share are not in the map, so chains fail with "not found".
                if (rpcService.m_shareTargetFrom != null)
                {
                    if (!nameToService.TryGetValue(rpcService.m_shareTargetFrom, out RpcService sharedTargetService))
                    {
                        throw new InvalidOperationException(
                            String.Format(
                                CultureInfo.CurrentCulture,
                                "Service spec with id '{0}' specifies that it shared the target from service id '{1}' but the latter is not found.",
                                rpcService.ServiceId,
                                rpcService.m_shareTargetFrom)
                            );
                    }

                    // The contract of the sharing service must be implemented by the owner's
                    // service type. For example, sharing from a service of type Calculator under
                    // contract IAdd passes only when Calculator implements IAdd.
                    if (!rpcService.ContractType.IsAssignableFrom(sharedTargetService.ServiceType))
                    {
                        throw new InvalidOperationException(
                            String.Format(
                                CultureInfo.CurrentCulture,
                                "Service spec with id '{0}' specifies that it shared the target from service id '{1}' but the latter does not implement '{2}'.",
                                rpcService.ServiceId,
                                rpcService.m_shareTargetFrom,
                                rpcService.ContractType)
                            );
                    }

                    rpcService.m_sharedTargetService = sharedTargetService;
                    // The sharing service dispatches to the owner's type, and
                    // m_sharedTargetService keeps the link to the owner.
                    rpcService.ServiceType = sharedTargetService.ServiceType;
                }
            }

            return rpcServicesVector;
        }

        private void CreateDispatchers()
        {
            if (m_rpcServices == null)
                return;

            var dispatcherInvokersCache = DispatcherInvokersCache.Instance;

            for (int i = m_rpcServices.Length - 1; i >= 0; --i)
            {
                var rpcService = m_rpcServices[i];

                // Operation invokers come from a process-wide cache keyed on the contract, service
                // type and id, and each service keeps a reference to its dictionary.
                dispatcherInvokersCache.GetOrCreateOperationInvokers(
                    this,
                    rpcService.ContractType,
                    rpcService.ServiceType,
                    rpcService.ServiceId,
                    out Dictionary<string, OperationInvoker> operationInvokers);

                rpcService.m_operationInvokers = operationInvokers;
            }
        }

        private void CreateEncoders()
        {
            // The factory gives the encoder and decoder as a pair.
            var encoders = m_options.m_encodersFactory.Create();

            m_encoder = encoders.Encoder;
            m_decoder = encoders.Decoder;

            if (m_options.m_additionalEncoderKnownTypes != null)
            {
                foreach (var type in m_options.m_additionalEncoderKnownTypes)
                {
                    // Only exception types are kept; other known types are for the encoders alone.
                    if (typeof(Exception).IsAssignableFrom(type))
                    {
                        if (m_knownExceptionTypes == null)
                        {
                            m_knownExceptionTypes = new HashSet<Type>();
                        }

                        m_knownExceptionTypes.Add(type);
                    }
                }
            }
        }

        // - Conversions

        protected internal virtual object ConvertExceptionToResult(RpcConnection rpcConnection, Exception exception)
        {
            return InternalConvertExceptionToResult(rpcConnection, exception);
        }

        internal object InternalConvertExceptionToResult(RpcConnection rpcConnection, Exception exception)
        {
            // Only FaultException and its subclasses take the detail path below. Any other
            // exception either passes through whole or is flattened to its ToString text.
            var faultException = exception as System.ServiceModel.FaultException;
            if (null == faultException)
            {
                // Only if passThroughKnownExceptions is set and m_knownExceptionTypes is not empty, pass through known exception
                if (m_options.m_passThroughKnownExceptions && IsSerializable(exception))
                {
                    exception.InternalPreserveStackTrace();
                    return new RpcFault { Code = RpcFaultCode.Exception, Exception = exception };
                }

                return new RpcFault { Code = RpcFaultCode.Other, Message = exception.ToString() };
            }

            try
            {
                var faultExceptionType = faultException.GetType();

                // For FaultException<T>, the detail object itself becomes the result. Reflection
                // failures are swallowed and fall through to ApplicationFault with the fault
                // message.
                if (faultExceptionType.IsGenericType && typeof(System.ServiceModel.FaultException<>) == faultExceptionType.GetGenericTypeDefinition())
                {
                    return faultExceptionType.GetMethod("get_Detail", BindingFlags.Public | BindingFlags.Instance).Invoke(faultException, null);
                }
            }
            catch { }

            return new RpcFault { Code = RpcFaultCode.ApplicationFault, Message = faultException.Message };
        }

        /// <summary>
        /// Without extra known types only System.Exception itself qualifies, and then only when
        /// every type from GetInnerExceptionTypes is also System.Exception. For example, an
        /// InvalidOperationException gives false. With known types, each of these may also be a
        /// known type. An empty inner list satisfies All, so a lone System.Exception passes.
        /// </summary>
        private bool IsSerializable(Exception exception)
        {
            var exceptionType = exception.GetType();

            if (m_knownExceptionTypes == null)
            {
                if (typeof(Exception) == exceptionType)
                {
                    return exception.GetInnerExceptionTypes().All(t => typeof(Exception) == t);
                }
            }
            else
            {
                // If exceptionType is known, then all its innermost exceptions must be Exception or known to pass through
                if (typeof(Exception) == exceptionType || m_knownExceptionTypes.Contains(exceptionType))
                {
                    return exception.GetInnerExceptionTypes().All(t => typeof(Exception) == t || m_knownExceptionTypes.Contains(t));
                }
            }

            return false;
        }

        protected internal virtual Exception ConvertResultToException(RpcConnection rpcConnection, IRpcRequestInfo requestInfo, object result)
        {
            return InternalConvertResultToException(rpcConnection, requestInfo, result);
        }

        internal Exception InternalConvertResultToException(RpcConnection rpcConnection, IRpcRequestInfo requestInfo, object result)
        {
            if (result == null)
            {
                // A null result still becomes an exception, so the caller always has something to
                // throw.
                return new RpcForwardedException("Null fault received.");
            }

            var rpcFault = result as RpcFault;
            if (null == rpcFault)
            {
                try
                {
                    // A result that is not an RpcFault is treated as a fault detail and wrapped in
                    // FaultException<T> of its runtime type. This mirrors how
                    // InternalConvertExceptionToResult unwraps Detail; any failure gives
                    // RpcForwardedException instead.
                    var faultExceptionType = typeof(System.ServiceModel.FaultException<>).MakeGenericType(result.GetType());
                    return (Exception)Activator.CreateInstance(faultExceptionType, result);
                }
                catch { return new RpcForwardedException("Unable to recreate the application fault received."); }
            }

            if (rpcFault.Code == RpcFaultCode.InvalidOperationId)
            {
                // A missing message falls back to the code's enum name, and the request info is
                // attached to the exception.
                return new RpcOperationIdNotFoundException(rpcFault.Message ?? RpcFaultCode.InvalidOperationId.ToString()).SetRequestInfo(requestInfo);
            }

            if (rpcFault.Code == RpcFaultCode.InvalidServiceId)
            {
                return new RpcServiceIdNotFoundException(rpcFault.Message ?? RpcFaultCode.InvalidServiceId.ToString()).SetRequestInfo(requestInfo);
            }

            if (rpcFault.Code == RpcFaultCode.ApplicationFault)
            {
                // Rebuilt as a non-generic FaultException with a "Sender" fault code. An empty or
                // whitespace message is replaced with a fixed text.
                return new System.ServiceModel.FaultException(
                    new System.ServiceModel.FaultReason(String.IsNullOrWhiteSpace(rpcFault.Message) ? "Fault reply of type FaultResultType.ApplicationFault has no message." : rpcFault.Message),
                    new System.ServiceModel.FaultCode("Sender"),
                    null);
            }

            if (rpcFault.Code == RpcFaultCode.Exception && rpcFault.Exception != null)
            {
                return rpcFault.Exception;
            }

            // Every remaining case, including code Exception with no exception object, becomes
            // RpcForwardedException with the fault message.
            return new RpcForwardedException(rpcFault.Message);
        }

        // - StopAsync
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<bool> StopAsync()
        {
            return StopAsync(DefaultStopTimeout);
        }

        /// <summary>
        /// The call that starts a stop gets a task whose result is true; calls made while it runs,
        /// or after it, get a continuation of the same stop whose result is false. Both kinds
        /// rethrow its failure.
        /// </summary>
        public Task<bool> StopAsync(TimeSpan timeout)
        {
            lock (ThisLock)
            {
                if (m_internalStopAsyncTask == null)
                {
                    // The task is created unstarted so that m_internalStopAsyncTask is assigned
                    // inside the lock before InternalStopAsync can run.
                    var task = new Task<Task>(() => InternalStopAsync(timeout));
                    m_internalStopAsyncTask = task.Unwrap().ContinueWith((task2) =>
                    {
                        // Wait rethrows a failure as AggregateException, so the stored task
                        // faults. MarkAsStarted then refuses to start until Dispose replaces the
                        // field.
                        if (task2.IsFaulted || task2.IsCanceled)
                            task2.Wait();

                        return true;
                    }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

                    task.Start();

                    return m_internalStopAsyncTask;
                }

                // ExecuteSynchronously with TaskScheduler.Default runs the continuation inline
                // when the stop completes, without using any captured scheduler.
                return m_internalStopAsyncTask.ContinueWith((task) =>
                {
                    if (task.IsFaulted || task.IsCanceled)
                        task.Wait();

                    return false;
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }

        protected virtual async Task InternalStopAsync(TimeSpan timeout)
        {
            using (Log.RpcDebug.TraceEntryExit("RpcClient.InternalStopAsync", thisModuleTcms: m_tcms))
            {
                // One tracker is shared by all disconnects, so each connection gets the time left
                // of the single overall budget rather than a full timeout of its own.
                var timeoutTracker = new TimeoutTracker(timeout) { MinTimeLeft = Constants.TimeSpanOneSecond };

                var connections = m_connections.Values;
                // New connections made from here on go into the new dictionary and are not part of
                // this stop.
                m_connections = new ConcurrentDictionary<string, RpcConnection>();

                // Each step runs inside its own try, so a failure in one step does not skip the
                // later ones. The failures are collected and thrown at the end.
                List<Exception> exceptions = null;

                try
                {
                    // Pending calls are cancelled before disconnecting, so callers waiting on
                    // replies are released first.
                    CancelCalls();
                }
                catch (Exception exception)
                {
                    if (exceptions == null)
                    {
                        exceptions = new List<Exception>();
                    }

                    exceptions.Add(exception);
                }

                try
                {
                    // All registered connections disconnect in parallel with reason OwnerStop.
                    await Task.WhenAll(connections.Select(rpcConnection => rpcConnection.DisconnectAsync(DisconnectedReason.OwnerStop, timeoutTracker.TimeLeft))).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception exception)
                {
                    if (exceptions == null)
                    {
                        exceptions = new List<Exception>();
                    }

                    exceptions.Add(exception);
                }
                // Cancel calls to eliminate dependency on the stopping of dispatch thread pools.
                try
                {
                    CancelCalls();
                }
                catch (Exception exception)
                {
                    if (exceptions == null)
                    {
                        exceptions = new List<Exception>();
                    }

                    exceptions.Add(exception);
                }

                try
                {
                    // Hand over the objects of thread pools to the static deferred disposer
                    // and stop their execution asynchronously.

                    StaticDeferredDisposer.Instance.AddAndNull(ref m_oneWaydispatchThreadPool);
                    // The pools are handed over after the second cancellation, so no call handled
                    // here still needs them.
                    StaticDeferredDisposer.Instance.AddAndNull(ref m_dispatchThreadPool);
                    StaticDeferredDisposer.Instance.AddAndNull(ref m_asyncDispatchThreadPool);
                    StaticDeferredDisposer.Instance.AddAndNull(ref m_bytesDispatchThreadPool);
                    StaticDeferredDisposer.Instance.AddAndNull(ref m_sendQueueThreadPool);
                    StaticDeferredDisposer.Instance.AddAndNull(ref m_streamingQueueThreadPool);
                }
                catch (Exception exception)
                {
                    if (exceptions == null)
                    {
                        exceptions = new List<Exception>();
                    }

                    exceptions.Add(exception);
                }

                // Use ResetNonDisposables() to reset what's being reset in Dispose(true)
                // before clients get a chance to call any transport methods on those
                // wrapped IRpcClient interfaces which were sealed in the server hub
                try
                {
                    ResetNonDisposables();
                }
                catch (Exception exception)
                {
                    if (exceptions == null)
                    {
                        exceptions = new List<Exception>();
                    }

                    exceptions.Add(exception);
                }

                try
                {
                    await OnStoppedAsync().ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception exception)
                {
                    if (exceptions == null)
                    {
                        exceptions = new List<Exception>();
                    }

                    exceptions.Add(exception);
                }

                if (exceptions != null)
                {
                    // A single failure is rethrown as is; two or more are wrapped in an
                    // AggregateException.
                    throw exceptions.Count == 1 ? exceptions[0] : new AggregateException(exceptions);
                }
            }
        }

        /// <summary>
        /// Clears the per-run state built at start, so the next start rebuilds it from the options.
        /// Errors are only logged.
        /// </summary>
        private void ResetNonDisposables()
        {
            try
            {
                m_encoder = null;
                m_decoder = null;
                m_messageId = 0;
                m_resultHandlers = null;
                m_proxyFactories = null;
                m_rpcServices = null;
                // Makes the options writable again; because of this, the next start does not take
                // the restarting path for the pools.
                m_options.IsReadOnly = false;

                // Drops the RestartedAsync subscribers; RestartAsync saves and restores them
                // around its own stop.
                RestartedAsync = null;
            }
            catch (Exception e)
            {
                try { Log.Rpc.TraceError("RpcClient.ResetNonDisposables - Error: {0}", e, thisModuleTcms: m_tcms); } catch { /*Eat it*/ }
            }
        }


        public IEnumerable<IRpcCall> EnumerateCalls(Func<IRpcCall, bool> predicate = null)
        {
            // Copied once because a stop can set the field to null at any time.
            var resultHandlers = m_resultHandlers;

            if (resultHandlers == null || resultHandlers.Count == 0)
            {
                return Enumerable.Empty<IRpcCall>();
            }

            IEnumerable<ResultHandlerBase> calls =
                predicate == null
                ? resultHandlers.Values
                : resultHandlers.Values.Where(rpcCall => predicate(rpcCall));

            // Lazy: handlers are read when the caller enumerates, and each item wraps a live
            // handler, not a copy of its state.
            return calls.Select(rpcCall => (IRpcCall)(new EnumerateCallsItem(rpcCall)));
        }

        /// <summary>
        /// Removes the matching handlers and cancels them, and returns how many cancellations took
        /// effect. For example, with three pending calls of which one has just completed,
        /// TrySetCanceled fails for that one and the result is 2.
        /// </summary>
        public int CancelCalls(string message = "Cancelling all calls", Func<IRpcCall, bool> predicate = null)
        {
            var resultHandlers = m_resultHandlers;

            if (resultHandlers == null || resultHandlers.Count == 0)
            {
                return 0;
            }

            IEnumerable<KeyValuePair<string, ResultHandlerBase>> calls =
                predicate == null
                ? resultHandlers
                : resultHandlers.Where(rpcCall => predicate(rpcCall.Value));

            int numCancelled = 0;

            // A ConcurrentDictionary can be enumerated while TryRemove changes it, so removing
            // during this loop does not throw.
            foreach (var call in calls)
            {
                resultHandlers.TryRemove(call.Key, out var _);

                if (call.Value.TrySetCanceled(message, RpcCallCancellationSource.OwnerCancelCalls))
                {
                    numCancelled++;
                }
            }

            return numCancelled;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void PrettyPrintThreadPools(StringBuilder sb)
        {
            // Each pool that prints something adds a labelled part, for example "  [TP: S=x,
            // B=y]". When the sync pool prints nothing, the first part starts with "[TP: " without
            // the leading spaces, as in "[TP: A=z]". Nothing is appended when no pool prints
            // anything.
            int originalLength = sb.Length;

            string pp = m_dispatchThreadPool.PrettyPrintThreads();

            if (pp != null)
            {
                sb.Append("  [TP: ");
                sb.Append("S=");
                sb.Append(pp);
            }

            pp = m_asyncDispatchThreadPool.PrettyPrintThreads();

            if (pp != null)
            {
                if (sb.Length > originalLength)
                    sb.Append(", ");
                else
                    sb.Append("[TP: ");

                sb.Append("A=");
                sb.Append(pp);
            }

            pp = m_oneWaydispatchThreadPool.PrettyPrintThreads();

            if (pp != null)
            {
                if (sb.Length > originalLength)
                    sb.Append(", ");
                else
                    sb.Append("[TP: ");

                sb.Append("O=");
                sb.Append(pp);
            }

            pp = m_bytesDispatchThreadPool.PrettyPrintThreads();

            if (pp != null)
            {
                if (sb.Length > originalLength)
                    sb.Append(", ");
                else
                    sb.Append("[TP: ");

                sb.Append("B=");
                sb.Append(pp);
            }

            if (sb.Length > originalLength)
                sb.Append(']');
        }

        // - Dispose

        public bool IsDisposed
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_isDisposed; }
        }

        public void Dispose()
        {
            try
            {
                // GC.SuppressFinalize runs in the finally block, so it happens even when
                // Dispose(true) throws.
                Dispose(true);
            }
            finally
            {
                GC.SuppressFinalize(this);
            }
        }

        public ValueTask DisposeAsync()
        {
            // Dispose runs whatever way the stop ends, since the continuation has no condition. A
            // failed stop is therefore logged by Dispose and not rethrown.
            return new ValueTask(StopAsync().ContinueWith(task => Dispose(), TaskScheduler.Default));
        }

        ~RpcClient()
        {
            // The finalizer only marks the client disposed. It does not stop anything, because
            // Dispose(false) returns before the stop.
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            try
            {
                lock (ThisLock)
                {
                    // Idempotent: only the first call gets past this check.
                    if (m_isDisposed)
                        return;

                    m_isDisposed = true;
                }
            }
            catch (Exception e)
            {
                try { Log.Rpc.TraceError("RpcClient.Dispose - Error: {0}", e, thisModuleTcms: m_tcms); } catch { /*Eat it*/ }
            }

            if (!disposing)
                return;

            try
            {
                Task<bool> stopTask = null;

                lock (ThisLock)
                {
                    // Stops when started or when a stop is still running. A stop that ended
                    // faulted or cancelled has a status past RanToCompletion and is not repeated.
                    if (m_internalStopAsyncTask == null || m_internalStopAsyncTask.Status < TaskStatus.RanToCompletion)
                    {
                        // StopAsync runs on the thread pool and this thread blocks on its result.
                        // A stop that is already running gives the false-result continuation,
                        // which is waited on as well.
                        stopTask = Task.Run(() => StopAsync());
                    }
                }

                if (stopTask != null)
                {
                    stopTask.ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().GetResult();
                }
            }
            catch (Exception e)
            {
                try { Log.Rpc.TraceError("RpcClient.Dispose - Error: {0}", e, thisModuleTcms: m_tcms); } catch { /*Eat it*/ }
            }

            try
            {
                lock (ThisLock)
                {
                    // Resets the lifecycle to stopped even after a failed stop, so a later start
                    // is not refused by MarkAsStarted.
                    m_internalStopAsyncTask = Task.FromResult<bool>(false);
                }
            }
            catch (Exception e)
            {
                try { Log.Rpc.TraceError("RpcClient.Dispose - Error: {0}", e, thisModuleTcms: m_tcms); } catch { /*Eat it*/ }
            }
        }

        /// <summary>
        /// Enumerate calls item.
        /// </summary>
        private sealed class EnumerateCallsItem : IRpcCall
        {
            /// <summary>
            /// Live handler behind this view; the properties below read it each time and are not
            /// snapshots.
            /// </summary>
            private ResultHandlerBase m_resultHandler;

            /// <summary>
            /// Constructor.
            /// </summary>
            public EnumerateCallsItem(ResultHandlerBase rpcCall)
            {
                m_resultHandler = rpcCall;
            }

            public RpcConnection Connection => ((IRpcCall)m_resultHandler).Connection;

            public IRpcRequestInfo RequestInfo => ((IRpcCall)m_resultHandler).RequestInfo;

            public IRpcReplyInfo ReplyInfo => ((IRpcCall)m_resultHandler).ReplyInfo;

            public IRpcTimesCallerSide TimesCallerSide => ((IRpcCall)m_resultHandler).TimesCallerSide;

            public IRpcTimesDispatchSide TimesDispatchSide => ((IRpcCall)m_resultHandler).TimesDispatchSide;

            bool IRpcCall.TrySetCanceled(string message)
            {
                // Cancellation through this view is recorded with source OwnerEnumerateCalls,
                // unlike CancelCalls, which uses OwnerCancelCalls.
                return m_resultHandler.TrySetCanceled(message, RpcCallCancellationSource.OwnerEnumerateCalls);
            }
        }

        /// <summary>
        /// The class implements the Obrotro.Networking.WebSocket.Core.IDatagramHandler interface.
        /// </summary>
        internal sealed class ConnectHandler : TaskCompletionSource<RpcConnectReply>, IDatagramHandler
        {
            private readonly RpcClient m_owner;
            private RpcPacket m_acceptPacket;
            /// <summary>
            /// Set by DisconnectedAsync and thrown by ThrowIfDisconnected. It lets the connect
            /// steps see a disconnect even after the reply task has already completed.
            /// </summary>
            private Exception m_disconnectedException;
            /// <summary>
            /// Completed once by SetConnection, or with null by AbandonConnection when the
            /// handshake fails. Until then datagrams that follow the accept packet are held on the
            /// receive thread.
            /// </summary>
            private readonly TaskCompletionSource<IDatagramHandler> m_connectionTcs = new TaskCompletionSource<IDatagramHandler>();

            /// <summary>
            /// RunContinuationsAsynchronously keeps the code awaiting this task in
            /// AttachConnectedWebSocketAsync from running on the receive thread that calls
            /// TrySetResult. Without it, that thread would run the connect steps and could not
            /// deliver later datagrams.
            /// </summary>
            public ConnectHandler(RpcClient owner) : base(TaskCreationOptions.RunContinuationsAsynchronously)
            {
                m_owner = owner;
            }

            public IDatagramHandler SetConnection(IDatagramHandler connection)
            {
                // SetResult throws when called a second time or after AbandonConnection, so it
                // must run once, on a handshake that has not failed.
                m_connectionTcs.SetResult(connection);
                return connection;
            }

            internal void AbandonConnection()
            {
                m_connectionTcs.TrySetResult(null);
            }

            public void ThrowIfDisconnected()
            {
                if (m_disconnectedException != null)
                    throw m_disconnectedException;
            }

            #region IDatagramHandler implementation

            bool IDatagramHandler.IsClient
            {
                get { return true; }
            }

            int IDatagramHandler.MaxMessageSize
            {
                // Read from the owner's options each time, not copied at construction.
                get { return m_owner.Options.MaxMessageSize; }
            }

            void IDatagramHandler.DatagramReceived(ReceiveStream receiveStream)
            {
                // Only the first datagram is treated as the accept packet. If decoding it fails,
                // the field stays null and the next datagram is tried as an accept packet too, but
                // the task has already faulted and the later TrySet calls have no effect.
                if (m_acceptPacket == null)
                {
                    try
                    {
                        // Bytes are counted before decoding, so a malformed accept packet is still
                        // counted.
                        Interlocked.Add(ref m_owner.m_transportBytesReceived, receiveStream.GetLength());

                        if (m_owner.m_options.m_dumpSerialization)
                        {
                            var text = m_owner.m_decoder.ToText<RpcPacket>(receiveStream);
                            // The dump reads the stream to its end, so the position is reset to
                            // zero before the real decode.
                            receiveStream.Position = 0;
                            Log.Rpc.TraceVerbose("RpcClient.ConnectHandler.DatagramReceived - Received AcceptPacket:\n{0}", text, thisModuleTcms: m_owner.m_tcms);
                        }

                        m_acceptPacket = m_owner.m_decoder.Decode<RpcPacket>(receiveStream);

                        // A packet that decodes but carries no ConnectReply faults the handshake
                        // with InvalidOperationException.
                        if (m_acceptPacket.ConnectReply == null)
                        {
                            throw new InvalidOperationException("The reply received from the server is not a ConnectReply as expected.");
                        }

                        TrySetResult(m_acceptPacket.ConnectReply);
                    }
                    catch (Exception ex)
                    {
                        TrySetException(ex);
                    }
                }
                else
                {
                    // Every datagram after the accept packet is routed here. This blocks the
                    // transport's receive thread until SetConnection or AbandonConnection has run,
                    // so nothing reaches the connection before it is registered and marked
                    // connected.
                    m_connectionTcs.Task.ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().GetResult()?.DatagramReceived(receiveStream);
                }
            }

            Task IDatagramHandler.DisconnectedAsync(DisconnectedReason reason, string closeStatusDescription, Exception exceptionCaught)
            {
                // A transport error is rethrown as is by the awaiting code and by
                // ThrowIfDisconnected.
                if (exceptionCaught != null)
                {
                    m_disconnectedException = exceptionCaught;
                    TrySetException(exceptionCaught);
                }
                else
                {
                    // Without a transport error the close is reported as a rejection. For example,
                    // a close description "busy" gives "The server closed the connection with
                    // 'busy'.", and an empty one gives the plain text.
                    if (String.IsNullOrEmpty(closeStatusDescription))
                    {
                        closeStatusDescription = "The server closed the connection.";
                    }
                    else
                    {
                        closeStatusDescription = "The server closed the connection with '" + closeStatusDescription + "'.";
                    }

                    m_disconnectedException = new ConnectionRejectedException(closeStatusDescription);
                    TrySetException(m_disconnectedException);
                }

                return System.Threading.Tasks.Task.CompletedTask;
            }

            void IDatagramHandler.AddBytesSent(long count)
            {
                // Atomic add, since sends and receives can update the owner's counters from
                // different threads.
                Interlocked.Add(ref m_owner.m_transportBytesSent, count);
            }


            /// <summary>
            /// Logging on the connect path uses the owner's current tcms string.
            /// </summary>
            string IDatagramHandler.Tcms { get { return m_owner.m_tcms; } }

            #endregion
        }
    }
}
