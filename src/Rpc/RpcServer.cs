using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;
using System;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// This class represents an RPC server.
    /// </summary>
    public class RpcServer : RpcClient, IWebSocketListenerHandler
    {
        /// <summary>
        /// Splitting on both comma and space turns "a, b" into "a", "" and "b"; the empty entry
        /// never matches a sub-protocol name, so it is harmless.
        /// </summary>
        private static readonly char[] CommaSeparator = new [] { ',', ' ' };

        /// <summary>
        /// Gets or sets the default server keep-alive interval. Defaults to 0 (disabled).
        /// </summary>
        public static TimeSpan DefaultServerKeepAliveInterval { get; set; } = TimeSpan.Zero;

        /// <summary>
        /// The web socket listener.
        /// </summary>
        private IWebSocketListener m_webSocketListener;

        /// <summary>
        /// Gets the prefixes this websocket listener is listening on.
        /// </summary>
        // ReSharper disable once ConvertToAutoPropertyWhenPossible
        public IEnumerable<string>? Prefixes
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_webSocketListener?.Prefixes; }
        }

        /// <summary>
        /// Gets the number of threads we are listening on.
        /// </summary>
        public int ListenerThreads
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Returns 0 before the server is started and after a stop, because stopping clears
                // the listener field.
                if (m_webSocketListener == null)
                    return 0;
                return m_webSocketListener.ListenerThreads;
            }
        }

        /// <summary>
        /// Gets or sets the serverKeepAliveInterval.
        /// </summary>
        public TimeSpan ServerKeepAliveInterval
        {
            get { return m_serverKeepAliveInterval; }
            // Negative intervals are clamped to zero, which keeps the keep-alive disabled rather
            // than passing a negative span on to SetKeepAlive.
            set { m_serverKeepAliveInterval = value < TimeSpan.Zero ? TimeSpan.Zero : value; }
        }

        /// <summary>
        /// The server keep alive interval.
        /// </summary>
        private TimeSpan m_serverKeepAliveInterval = DefaultServerKeepAliveInterval;


        /// <summary>
        /// This event handler is invoked after we accept a new connection.
        /// It gives a chance to selectively choose sub-protocols and to
        /// reject invalid or unauthorized connections.
        /// </summary>
        // ReSharper disable once MemberCanBePrivate.Global
        public event AsyncEventHandler<RpcServerAcceptConnectionEventArgs>? ServerAcceptConnectionAsync;

        /// <summary>
        /// This event handler is invoked before the connection is added
        /// to the list of connections.
        /// </summary>
        // ReSharper disable once MemberCanBePrivate.Global
        public event AsyncEventHandler<RpcServerConnectedEventArgs>? ServerConnectingAsync;

        /// <summary>
        /// This event handler is invoked after the connection is added
        /// to the list of connections and started.
        /// </summary>
        // ReSharper disable once MemberCanBePrivate.Global
        public event AsyncEventHandler<RpcServerConnectedEventArgs>? ServerConnectedAsync;

        /// <summary>
        /// This event handler is invoked before the connection is
        /// removed from the list of connections.
        /// </summary>
        // ReSharper disable once MemberCanBePrivate.Global
        public event AsyncEventHandler<RpcServerDisconnectedEventArgs>? ServerDisconnectingAsync;

        /// <summary>
        /// This event handler is invoked after the connection is
        /// removed from the list of connections.
        /// </summary>
        // ReSharper disable once MemberCanBePrivate.Global
        public event AsyncEventHandler<RpcServerDisconnectedEventArgs>? ServerDisconnectedAsync;

        /// <summary>
        /// Initializes a new instance of the <see cref="RpcServer"/> class.
        /// </summary>
        /// <param name="rpcOptions">The rpcOptions.</param>
        public RpcServer(RpcOptions? rpcOptions = null)
            : base(rpcOptions)
        {
        }

        /// <summary>
        /// Starts listening for incoming connections using the specified URL prefixes.
        /// </summary>
        /// <param name="prefixes">The URL prefixes this instance will listen to.</param>
        public Task StartServerAsync(params string[] prefixes)
        {
            // Zero listener threads is passed through unchanged; its meaning is left to the
            // listener's Start.
            return StartServerAsync(0, prefixes);
        }

        /// <summary>
        /// Starts listening for incoming connections using the specified number of
        /// threads and URL prefixes.
        /// </summary>
        /// <param name="listenerThreads">The number of listener threads.</param>
        /// <param name="prefixes">The URL prefixes this instance will listen to.</param>
        public async Task StartServerAsync(int listenerThreads, params string[] prefixes)
        {
            // A stop that is still in flight is awaited first so the new listener is not raced by
            // the old stop sequence clearing m_webSocketListener.
            if (m_internalStopAsyncTask != null)
                await EnsureStartedAsync().ConfigureAwait(false);

            // Early check under the lock avoids building a listener when one is already running.
            lock (ThisLock)
            {
                if (m_webSocketListener != null)
                    throw new InvalidOperationException("Listener already started.");
            }

            // The listener is created outside the lock because creation is asynchronous, so a
            // second caller can pass the first check meanwhile; the check under the second lock
            // catches that race and disposes the losing listener.
            var webSocketListener = await CreateSocketListenerAsync(this, prefixes).ConfigureAwait(false);

            lock (ThisLock)
            {
                if (m_webSocketListener != null)
                {
                    webSocketListener.Dispose();
                    throw new InvalidOperationException("Listener already started.");
                }
                // Assignment and Start happen under the same lock so no other caller can observe a
                // stored listener that has not been started.
                m_webSocketListener = webSocketListener;
                m_webSocketListener.Start(listenerThreads);
            }
        }

        /// <summary>
        /// Restart after stopping.
        /// </summary>
        public override async Task RestartAsync()
        {
            using (Log.Rpc.TraceEntryExit(new TC(m_tcms), "RpcServer.RestartAsync"))
            {
                if (IsDisposed)
                {
                    Log.Rpc.TraceWarning(new TC(m_tcms), "RpcServer.RestartAsync - Already disposed. Restart cancelled.");
                    return;
                }

                // Remember the prefixes, stop and dispose everything, then listen again on the same prefixes.
                var prefixes = m_webSocketListener!.Prefixes.EnumerableToVector();
                // Stop errors are swallowed so the restart still disposes and listens again; the
                // prefixes were captured beforehand because stopping clears the listener.
                try
                {
                    await StopAsync().ConfigureAwait(false);
                }
                catch
                {
                    //ignored
                }
                // Disposal must complete before the deferred disposer is flushed, so that objects
                // it queues are released before the new listener binds the same prefixes.
                await DisposeAsync().ConfigureAwait(false);

                // Flush pending deferred disposals before the server is started again.
                StaticDeferredDisposer.Instance.Stop(true);
                StaticDeferredDisposer.Instance.Resume();
                // Restart always uses the default listener thread count, not the count of the
                // earlier start.
                await StartServerAsync(prefixes).ConfigureAwait(false);
                await OnRestartedAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// This method creates the web socket listener for this RPC client. Derived classes can overwrite this method and return
        /// their own listener instance if they have a need to change the way the listener works.
        /// </summary>
        /// <param name="handler">The web socket listener event handler.</param>
        /// <param name="prefixes">The URL prefixes.</param>
        protected virtual Task<IWebSocketListener> CreateSocketListenerAsync(RpcServer handler, string[] prefixes)
        {
            // A custom factory in the options takes precedence; otherwise the built-in listener is
            // used.
            if (m_options.m_customCreateWebSocketListenerAsync == null)
                return Task.FromResult((IWebSocketListener)new WebSocketListener(handler, prefixes));
            return m_options.m_customCreateWebSocketListenerAsync.Invoke(handler, prefixes);
        }

        /// <summary>
        /// Gets the web socket listener.
        /// </summary>
        // ReSharper disable once InconsistentNaming
        protected IWebSocketListener? WebSocketListener
        {
            get { return m_webSocketListener; }
        }

        /// <summary>
        /// This method is called by the WebSocket listener when a new connection is requested.
        /// </summary>
        /// <param name="acceptConnectionEventArgs">The start connection event.</param>
        // ReSharper disable once InconsistentNaming
        async Task IWebSocketListenerHandler.ServerAcceptConnectionAsync(
            RpcServerAcceptConnectionEventArgs acceptConnectionEventArgs)
        {
            // if this is RPC+Bytes we need to check if the sub-protocols contains RpcPlusBytesSubProtocol and select it if found
            // first get the sub-protocols requested
            var subProtocolsValue = acceptConnectionEventArgs.Context.Request.Headers["Sec-WebSocket-Protocol"];

            // A request without the sub-protocol header is refused by throwing, so no connection
            // is accepted for it.
            if (subProtocolsValue == null)
                throw new InvalidOperationException("No sub-protocols specified.");

            // The bytes sub-protocol is chosen only when enabled and requested by exact ordinal
            // match; in every other case the plain RPC sub-protocol is selected, even if the
            // client did not ask for it.
            var requestedSubProtocols = subProtocolsValue.Split(CommaSeparator);

            // then we check if we allow RPC+Bytes and it's in the sub-protocols
            if (m_options.m_bytesEnabled && requestedSubProtocols.Contains(RpcPlusBytesSubProtocol, StringComparer.Ordinal))
                acceptConnectionEventArgs.SelectedSubProtocol = RpcPlusBytesSubProtocol;
            else
                acceptConnectionEventArgs.SelectedSubProtocol = RpcSubProtocol;

            // The accept handlers run after the default selection, so they can override the
            // sub-protocol or reject the connection.
            await OnServerAcceptConnectionAsync(acceptConnectionEventArgs).ConfigureAwait(false);
        }

        /// <summary>
        /// Handles the new connection.
        /// </summary>
        /// <param name="acceptConnectionEventArgs">The start connection event arguments.</param>
        /// <param name="webSocketContext">The web socket context.</param>
        /// <exception cref="ObjectDisposedException">RpcServer</exception>
        async Task IWebSocketListenerHandler.HandleNewConnectionAsync(
            RpcServerAcceptConnectionEventArgs acceptConnectionEventArgs,
            System.Net.WebSockets.WebSocketContext webSocketContext)
        {
            var webSocketTransport = CreateTransport(webSocketContext.WebSocket);
            try
            {
                var isRpcPlusBytes = (RpcPlusBytesSubProtocol == acceptConnectionEventArgs.SelectedSubProtocol);
                var connectionId = Guid.NewGuid().ToString();
                // The same connection id goes into the gateway header, the connection object and
                // the connect reply, so all three must stay in agreement.
                webSocketTransport.InitGatewayHeader(connectionId);
                var rpcConnection = new RpcConnection(this, isRpcPlusBytes, false, connectionId, webSocketTransport);

                var sendStream = new SendStream();

                try
                {
                    var packet = new RpcPacket
                    {
                        ConnectReply = new RpcConnectReply
                        {
                            ConnectionId = connectionId,
                            AcceptData = acceptConnectionEventArgs.AcceptData
                        }
                    };
                    // The connect reply is encoded and sealed before any handler runs, so it is
                    // ready to be queued the moment the connection is registered.
                    m_encoder.Encode(sendStream, packet);
                    sendStream.Seal();

                    if (m_options.m_dumpSerialization)
                    {
                        var text = m_encoder.ToText(packet);
                        Log.Rpc.TraceVerbose(new TC(m_tcms), "RpcServer.HandleNewConnectionAsync - Sending connect reply:\n{0}", text);
                    }

                    // The datagram handler is set before the receive pump starts so that no
                    // incoming datagram arrives without a handler.
                    webSocketTransport.DatagramHandler = rpcConnection;
                    var rpcServerConnectedEventArgs = new RpcServerConnectedEventArgs(rpcConnection, acceptConnectionEventArgs, webSocketContext);
                    await OnServerConnectingAsync(rpcServerConnectedEventArgs).ConfigureAwait(false);
                    // The connection is registered before the connect reply is queued and the pump
                    // starts, so a disconnect raised by the pump can find and remove it.
                    AddConnection(rpcServerConnectedEventArgs);
                    ((IRpcWebSocketTransport)webSocketTransport).EnqueueStream(sendStream);
                    // The receive pump task is not awaited here; it is handed to the context
                    // further down so its owner can observe it.
                    var receivePumpTask = webSocketTransport.StartAsync();
                    // Connected handlers run after the pump has started, so the client may already
                    // be sending requests while they run.
                    await OnServerConnectedAsync(rpcServerConnectedEventArgs).ConfigureAwait(false);
                    if (webSocketContext.WebSocket is Core.WebSocket obrotroWebSocket)
                        obrotroWebSocket.SetKeepAlive(m_serverKeepAliveInterval, webSocketTransport);
                    if (webSocketContext is Core.WebSocketContext obrotroWebSocketContext)
                        obrotroWebSocketContext.ReceivePumpTask = receivePumpTask;
                }
                catch (Exception exception)
                {
                    // A NullReferenceException on a transport that is already closed or closing means
                    // the connection was torn down while the handshake was still in progress.
                    var gotDisconnected = webSocketTransport.IsClosedOrClosing && exception is NullReferenceException;

                    // attempt to cleanup the sendStream before disconnecting
                    sendStream.Cleanup();

                    // ok, something went wrong, we're going to disconnect everything
                    var closeStatus = $"{exception.GetType().Name}: {exception.Message}";
                    // On any failure the connection is disconnected, which also removes it if it
                    // was added above.
                    await rpcConnection.DisconnectAsync(DisconnectedReason.ErrorAcceptingConnection, WebSocketTransport.DefaultCloseTimeout, closeStatus).ConfigureAwait(false);

                    // A wrapped exception marks a connection that closed during the handshake, so
                    // callers can tell it apart from other accept errors.
                    if (gotDisconnected)
                        throw new Exception("Got disconnected", exception);
                    throw;
                }
            }
            catch (Exception exception)
            {
                // After disposal the transport is closed on a best-effort basis and the original
                // error is replaced by ObjectDisposedException.
                if (IsDisposed)
                {
                    try
                    {
                        // close the transport in case the exception was caused by some transport issue (kind of long close, but OK for now)
                        await webSocketTransport.CloseAsync(DisconnectedReason.ErrorAcceptingConnection, exception.GetType().Name).ConfigureAwait(false);
                    }
                    catch
                    {
                        // Do not sweat over error here we're already failing
                    }
                    throw new ObjectDisposedException(GetType().FullName);
                }
                Log.Rpc.TraceError(new TC(m_tcms), "RpcServer.HandleNewConnectionAsync - Error: {0}", exception);
                throw;
            }
        }

        /// <summary>
        /// Adds the connection to the list of connections and
        /// invokes OnConnected.
        /// </summary>
        /// <param name="eventArgs">The event arguments.</param>
        private void AddConnection(RpcServerConnectedEventArgs eventArgs)
        {
            var connection = eventArgs.Connection;
            // OnConnected runs before the connection becomes visible in the list; TryAdd ignores a
            // duplicate id.
            connection.OnConnected(eventArgs);
            m_connections.TryAdd(connection.ConnectionId, connection);
        }

        /// <summary>
        /// Invokes the AcceptConnectionAsync event handler.
        /// </summary>
        /// <param name="eventArgs">The event arguments.</param>
        protected virtual async Task OnServerAcceptConnectionAsync(RpcServerAcceptConnectionEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit(new TC(m_tcms), "RpcServer.OnServerAcceptConnectionAsync"))
            {
                var handler = ServerAcceptConnectionAsync;
                if (handler != null)
                {
                    try
                    {
                        await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        if (!IsDisposed)
                            Log.Rpc.TraceError(new TC(m_tcms), "RpcServer.OnServerAcceptConnectionAsync - Error: {0}", exception);
                        // Unlike the other event wrappers, accept handler errors are rethrown so
                        // that a handler can reject the connection by throwing.
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Invokes the ConnectingAsync event handler.
        /// </summary>
        /// <param name="eventArgs">The event arguments.</param>
        protected virtual async Task OnServerConnectingAsync(RpcServerConnectedEventArgs eventArgs)
        {
            var handler = ServerConnectingAsync;
            if (handler != null)
            {
                try
                {
                    await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // Connecting handler errors are logged and swallowed, so they never prevent
                    // the connection from being added.
                    if (!IsDisposed)
                        Log.Rpc.TraceError(new TC(m_tcms), "RpcServer.OnServerConnectingAsync - Error: {0}", exception);
                }
            }
        }

        /// <summary>
        /// Invokes the ConnectedAsync event handler.
        /// </summary>
        /// <param name="eventArgs">The event arguments.</param>
        protected virtual async Task OnServerConnectedAsync(RpcServerConnectedEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit(new TC(m_tcms), "RpcServer.OnServerConnectedAsync"))
            {
                var handler = ServerConnectedAsync;
                if (handler != null)
                {
                    try
                    {
                        await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        if (!IsDisposed)
                            Log.Rpc.TraceError(new TC(m_tcms), "RpcServer.OnServerConnectedAsync - Error: {0}", exception);
                    }
                }
            }
        }

        /// <summary>
        /// Invokes the DisconnectingAsync event handler. This method is
        /// called by the Connection when its Disconnect event is received.
        /// </summary>
        /// <param name="rpcConnection">The rpcConnection.</param>
        /// <param name="reason">The reason.</param>
        /// <param name="closeStatusDescription">The closeStatusDescription.</param>
        /// <param name="exceptionCaught">The exceptionCaught.</param>
        internal override async Task OnDisconnectingAsync(
            RpcConnection rpcConnection,
            DisconnectedReason reason,
            string closeStatusDescription,
            Exception? exceptionCaught)
        {
            using (Log.Rpc.TraceEntryExit(new TC(m_tcms), "RpcServer.OnDisconnectingAsync"))
            {
                // Client connections owned by this instance go to the client events; only accepted
                // connections raise the server events.
                if (rpcConnection.IsClient)
                {
                    await OnClientDisconnectingAsync(new RpcClientDisconnectedEventArgs(rpcConnection, reason, closeStatusDescription, exceptionCaught)).ConfigureAwait(false);
                }
                else
                {
                    await OnServerDisconnectingAsync(new RpcServerDisconnectedEventArgs(rpcConnection, reason, closeStatusDescription, exceptionCaught)).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Invokes the DisconnectingAsync event handler.
        /// </summary>
        /// <param name="eventArgs">The event arguments.</param>
        protected virtual async Task OnServerDisconnectingAsync(RpcServerDisconnectedEventArgs eventArgs)
        {
            var handler = ServerDisconnectingAsync;
            if (handler != null)
            {
                try
                {
                    await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    if (!IsDisposed)
                        Log.Rpc.TraceError(new TC(m_tcms), "RpcServer.ServerDisconnectingAsync - Error: {0}", exception);
                }
            }
        }

        /// <summary>
        /// Invokes the DisconnectedAsync event handler. This method is
        /// called by the Connection when its Disconnected event is received.
        /// </summary>
        /// <param name="rpcConnection">The rpcConnection.</param>
        /// <param name="reason">The reason.</param>
        /// <param name="closeStatusDescription">The closeStatusDescription.</param>
        /// <param name="exceptionCaught">The exceptionCaught.</param>
        internal override async Task OnDisconnectedAsync(
            RpcConnection rpcConnection,
            DisconnectedReason reason,
            string closeStatusDescription,
            Exception? exceptionCaught)
        {
            // remove from list of connections and fire the event
            m_connections.TryRemove(rpcConnection.ConnectionId, out var _);
            if (rpcConnection.IsClient)
            {
                await OnClientDisconnectedAsync(new RpcClientDisconnectedEventArgs(rpcConnection, reason, closeStatusDescription, exceptionCaught)).ConfigureAwait(false);
            }
            else
            {
                await OnServerDisconnectedAsync(new RpcServerDisconnectedEventArgs(rpcConnection, reason, closeStatusDescription, exceptionCaught)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Invokes the DisconnectedAsync event handler.
        /// </summary>
        /// <param name="eventArgs">The event arguments.</param>
        protected virtual async Task OnServerDisconnectedAsync(RpcServerDisconnectedEventArgs eventArgs)
        {
            var handler = ServerDisconnectedAsync;
            if (handler != null)
            {
                try
                {
                    await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    if (!IsDisposed)
                        Log.Rpc.TraceError(new TC(m_tcms), "RpcServer.OnServerDisconnectedAsync - Error: {0}", exception);
                }
            }
        }

        /// <summary>
        /// Performs an asynchronous process of the actual Stop. It stops and disposes of the web socket listener.
        /// </summary>
        /// <param name="timeout">The timeout for the overall stop sequence.</param>
        [SuppressMessage ("ReSharper", "AccessToDisposedClosure")]
        protected override async Task InternalStopAsync(TimeSpan timeout)
        {
            // Every later step gets at least one second, even once the overall timeout has run
            // out.
            var timeoutTracker = new TimeoutTracker(timeout) {MinTimeLeft = Constants.TimeSpanOneSecond};

            using (Log.Rpc.TracePerformance(new TC(m_tcms), "Stop listener"))
            {
                // Atomically takes and clears the listener so that only one stop disposes it and a
                // new start can store a fresh one.
                var webSocketListener = Interlocked.CompareExchange(ref m_webSocketListener, null, m_webSocketListener);
                if (webSocketListener != null)
                {
                    List<Exception>? exceptions = null;

                    // first part of Dispose() stops the listener now. It should be instant.
                    try
                    {
                        // The listener is disposed twice: this first call stops accepting new
                        // connections, and the second one after the connection shutdown waits for
                        // the listener thread.
                        webSocketListener.Dispose();
                    }
                    catch (Exception exception)
                    {
                        // collected and reported after the remaining steps
                        (exceptions ??= new List<Exception>()).Add(exception);
                    }

                    // then stop all connections. This may take some time, we need to asynchronously wait for it to finish
                    try
                    {
                        // Each step is attempted even if an earlier one failed; errors are
                        // collected and rethrown at the end, a single error as itself and several
                        // as an AggregateException.
                        await base.InternalStopAsync(timeoutTracker.TimeLeft).ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        (exceptions ??= new List<Exception>()).Add(exception);
                    }

                    // wait some more time
                    try
                    {
                        // Waits a fixed 250 ms before the final dispose, which is run on the
                        // thread pool because it can block.
                        await StaticThreadPoolDeferredScheduler.Instance.Delay(TimeSpan.FromMilliseconds(250)).ConfigureAwait(false);

                        // make sure the listener thread is really stopped before we return
                        await Task.Run(webSocketListener.Dispose).ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        (exceptions ??= new List<Exception>()).Add(exception);
                    }

                    // let the caller know in case of error
                    if (exceptions != null)
                        throw (exceptions.Count == 1) ? exceptions[0] : new AggregateException(exceptions);
                }
                else
                {
                    await base.InternalStopAsync(timeoutTracker.TimeLeft).ConfigureAwait(false);
                }
            }
        }
    }
}
