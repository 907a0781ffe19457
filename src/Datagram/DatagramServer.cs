using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Datagram
{
    /// <summary>
    /// A listener for datagram connections
    /// </summary>
    public class DatagramServer : DatagramClient, IWebSocketListenerHandler
    {
        /// <summary>
        /// Gets/Sets the default value for <see cref="DatagramServer.ServerKeepAliveInterval"/>.
        /// This default value is used for server initiated ping-pong keep-alive
        /// The value may only be set before creating any <see cref="DatagramServer"/> instance. Set to
        /// <see cref="TimeSpan.Zero"/> to disable ping-pong mechanism.
        /// The default value is <see cref="TimeSpan.Zero"/>.
        /// </summary>
        public static TimeSpan DefaultServerKeepAliveInterval { get; set; } = TimeSpan.Zero;

        /// <summary>
        /// The web socket listener
        /// </summary>
        private IWebSocketListener m_webSocketListener;

        /// <summary>
        /// URL prefixes that this service is listening to
        /// </summary>
        public IEnumerable<string> Prefixes
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_webSocketListener.Prefixes;
        }

        /// <summary>
        /// The idle time after which a ping is sent to the client to indicate the connection is alive.
        /// </summary>
        public TimeSpan ServerKeepAliveInterval
        {
            get
            {
                return m_serverKeepAliveInterval;
            }
            set
            {
                // Negative intervals are clamped to zero, which disables the server-initiated
                // ping, so stored values are never below zero.
                m_serverKeepAliveInterval = value < TimeSpan.Zero ? TimeSpan.Zero : value;
            }
        }

        /// <summary>
        /// Backing variable of <see cref="ServerKeepAliveInterval"/>.
        /// </summary>
        private TimeSpan m_serverKeepAliveInterval = DefaultServerKeepAliveInterval;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="datagramOptions">The datagram options.
        /// <see cref="DatagramClient.DatagramOptions.Verify"/> is ignored.
        /// If null WebSocket.DefaultOptions.Clone() is used.</param>
        public DatagramServer(DatagramOptions datagramOptions = null) 
            : base(datagramOptions)
        {
        }

        /// <summary>
        /// Starts the server using specific prefixes and invokes <see cref="AcceptConnectionAsync"/> when a new connection is about to be established.
        /// </summary>
        /// <param name="prefixes">The URL prefixes to listen on. <see cref="IWebSocketListener.Prefixes"/></param>
        /// <returns>The task object representing the asynchronous operation.</returns>
        /// <exception cref="InvalidOperationException">An error occurs with the underlying socket.</exception>
        /// <exception cref="ObjectDisposedException">The service has been stopped.</exception>
        /// <seealso cref="DatagramService"/>
        public Task StartServerAsync(params string[] prefixes)
        {
            return StartServerAsync(listenerThreads: 0, prefixes);
        }

        /// <summary>
        /// Starts the server using specific prefixes and invokes <see cref="AcceptConnectionAsync"/> when a new connection is about to be established.
        /// </summary>
        /// <param name="listenerThreads">The number of threads, zero means is to default to number of threads in system thread pool</param>
        /// <param name="prefixes">The URL prefixes to listen on. <see cref="IWebSocketListener.Prefixes"/></param>
        /// <returns>The task object representing the asynchronous operation.</returns>
        /// <exception cref="InvalidOperationException">An error occurs with the underlying socket.</exception>
        /// <exception cref="ObjectDisposedException">The service has been stopped.</exception>
        /// <seealso cref="DatagramService"/>
        public async Task StartServerAsync(int listenerThreads, params string[] prefixes)
        {
            // Base startup must complete before the listener exists, so connections never arrive
            // at a client that is not yet started.
            await EnsureStartedAsync().ConfigureAwait(false);

            // A cheap early check under the lock avoids building a listener when one is already
            // running; the check is repeated after creation because the lock is released during
            // the await.
            lock (ThisLock)
            {
                if (m_webSocketListener != null)
                {
                    throw new InvalidOperationException("Listener already started.");
                }
            }

            // The listener is created outside the lock because creation is asynchronous and a lock
            // cannot be held across an await.
            var webSocketListener = await CreateSocketListenerAsync(this, prefixes).ConfigureAwait(false);

            lock (ThisLock)
            {
                // A second start can slip in during the await above; only the first to reach this
                // point keeps its listener, and the other one is disposed here.
                if (m_webSocketListener != null)
                {
                    // Dispose if someone else started the listener while we were creating one
                    webSocketListener.Dispose();
                    throw new InvalidOperationException("Listener already started.");
                }
                m_webSocketListener = webSocketListener;
                // Starting inside the lock means a concurrent stop cannot see a published listener
                // that has not yet been started.
                m_webSocketListener.Start(listenerThreads, backlog: 0);
            }
        }

        /// <summary>
        /// Create a <see cref="WebSocketListener"/> (or derived) instance 
        /// </summary>
        /// <param name="handler">service receiver</param>
        /// <param name="prefixes">URL prefixes</param>
        /// <returns>WebSocketListener instance</returns>
        protected virtual Task<IWebSocketListener> CreateSocketListenerAsync(DatagramServer handler, string[] prefixes)
        {
            // With no custom factory in the options, the default listener is built with this
            // server as its handler.
            if (m_options.m_customCreateWebSocketListenerAsync == null)
            {
                return Task.FromResult((IWebSocketListener)new WebSocketListener(handler, prefixes));
            }

            return m_options.m_customCreateWebSocketListenerAsync(handler, prefixes);
        }

        #region IWebSocketListenerHandler
        /// <summary>
        /// This only forwards to the virtual hook, so derived classes can override accept handling
        /// without reimplementing the interface.
        /// </summary>
        async Task IWebSocketListenerHandler.ServerAcceptConnectionAsync(RpcServerAcceptConnectionEventArgs acceptConnectionEventArgs)
        {
            await OnAcceptConnectionAsync(acceptConnectionEventArgs).ConfigureAwait(false);
        }

        /// <summary>
        /// Invoked from <see cref="WebSocketListener"/> when a new websocket connection is
        /// about to be established.
        /// </summary>
        /// <param name="acceptConnectionEventArgs">the event</param>
        /// <param name="webSocketContext">the context of the accepted websocket</param>
        async Task IWebSocketListenerHandler.HandleNewConnectionAsync(RpcServerAcceptConnectionEventArgs acceptConnectionEventArgs, System.Net.WebSockets.WebSocketContext webSocketContext)
        {
            // The transport is created first so the outer catch can close the socket even if
            // creating the connection throws.
            var webSocketTransport = new DatagramWebSocketTransport(webSocketContext.WebSocket, StaticClrDispatchThreadPool.Instance);

            try
            {
                var datagramConnection = new DatagramConnection(this, isClient: false, webSocketTransport);
                try
                {
                    // The handler must be attached before the receive pump starts, or early frames
                    // would have no handler.
                    webSocketTransport.DatagramHandler = datagramConnection;

                    // The connection is announced before receiving starts, so handlers are
                    // registered before any datagram arrives.
                    await OnConnectedAsync(datagramConnection, webSocketContext).ConfigureAwait(false);

                    // Keep-alive is armed only after the pump is running, so pongs are read; a
                    // zero interval disables pings.
                    var receivePumpTask = webSocketTransport.StartAsync();
                    if (webSocketContext.WebSocket is Core.WebSocket ws)
                    {
                        ws.SetKeepAlive(m_serverKeepAliveInterval, webSocketTransport);
                    }
                    // The pump task is stored on the context so code holding the context can
                    // observe when receiving ends.
                    if (webSocketContext is Core.WebSocketContext webSocketCtx)
                    {
                        webSocketCtx.ReceivePumpTask = receivePumpTask;
                    }
                }
                catch (Exception exception)
                {
                    // The message is captured before the disconnect attempt, which could itself
                    // throw and replace the original failure.
                    var exceptionMessage = $"{exception.GetType().Name}: {exception.Message}";
                    try
                    {
                        // Disconnect errors are swallowed so the original exception is the one
                        // rethrown.
                        await datagramConnection.DisconnectAsync(DisconnectedReason.ErrorAcceptingConnection, WebSocketTransport.DefaultCloseTimeout, exceptionMessage).ConfigureAwait(false);
                    }
                    catch { }
                    Log.Datagram.TraceError("DatagramServer.HandleNewConnectionAsync - Error: {0}", exception);
                    // The rethrow also enters the outer catch below, which additionally closes the
                    // transport and logs the error a second time.
                    throw;
                }
            }
            catch (Exception exception)
            {
                try
                {
                    // Closing is best-effort; the first failure is the one reported to the
                    // listener.
                    await webSocketTransport.CloseAsync(DisconnectedReason.ErrorAcceptingConnection, exception.GetType().Name).ConfigureAwait(false);
                }
                catch { }
                Log.Datagram.TraceError("DatagramServer.HandleNewConnectionAsync - Error: {0}", exception);
                throw;
            }
        }

        /// <summary>
        /// Raises the <see cref="AcceptConnectionAsync"/> event.
        /// When completed it should have accepted (<see cref="AcceptConnectionEventArgs.Accept(object)"/> or rejected (<see cref="AcceptConnectionEventArgs.Reject(int, string)"/>> the connection.
        /// If there are no event listeners the connection will automatically be accepted.
        /// </summary>
        /// <param name="eventArgs">information about the accept event</param>
        protected virtual async Task OnAcceptConnectionAsync(AcceptConnectionEventArgs eventArgs)
        {
            using (Log.Datagram.TraceEntryExit("DatagramServer.AcceptConnectionAsyncAsync"))
            {
                // The delegate is copied to a local so a handler that unsubscribes concurrently
                // cannot null the field between the check and the call.
                var tmp = AcceptConnectionAsync;
                // With no subscribers the status stays OK, so the connection is accepted by
                // default.
                if (null != tmp)
                {
                    try
                    {
                        await tmp.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        // A throwing handler turns into a 500 rejection; if a handler already
                        // rejected, Reject keeps that first status.
                        eventArgs.Reject((int)System.Net.HttpStatusCode.InternalServerError, "Error accepting connection");
                        // Errors during disposal are expected noise and are not logged.
                        if (!IsDisposed)
                        {
                            Log.Datagram.TraceError("DatagramServer.AcceptConnectionAsyncAsync - Error: {0}", exception);
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Invoked when a new web socket connection is about to be accepted.
        /// </summary>
        public event AsyncEventHandler<AcceptConnectionEventArgs> AcceptConnectionAsync;

        /// <summary>
        /// Internal method to stop the server or the client. Closes down all the open connections
        /// and stop listening to any new connections if there is a server side.
        /// </summary>
        /// <remarks>
        /// Derived classes should override this method to do their custom tasks before/after calling this method.
        /// </remarks>
        /// <param name="timeout">Maximum time to wait for the shutdown operation to complete</param>
        /// <returns>Task object</returns>
        protected override async Task InternalStopAsync(TimeSpan timeout)
        {
            // Every step below gets at least one second, even when the overall timeout has already
            // run out.
            var timeoutTracker = new TimeoutTracker(timeout)
            {
                MinTimeLeft = Rpc.Constants.TimeSpanOneSecond
            };

            // Interlocked.Exchange lets only one concurrent stop take the listener; the others see
            // null and leave the listener alone.
            if (m_webSocketListener != null)
            {
                var webSocketListener = Interlocked.Exchange(ref m_webSocketListener, null);
                if (webSocketListener != null)
                {
                    // Set the handler to null so that no new handler will be called
                    webSocketListener.SetHandler(null);

                    List<Exception> exceptions = null;

                    try
                    {
                        // If there are no active connections then this will return instantly
                        await base.InternalStopAsync(timeoutTracker.TimeLeft).ConfigureAwait(false);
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
                        // Dispose runs on the thread pool so a blocking listener shutdown does not
                        // hold the caller's context.
                        await Task.Run(webSocketListener.Dispose).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        if (exceptions == null)
                        {
                            exceptions = new List<Exception>();
                        }
                        exceptions.Add(e);
                    }

                    if (exceptions != null)
                    {
                        // A single failure is rethrown as is; two failures are wrapped so neither
                        // is lost.
                        throw exceptions.Count == 1 ? exceptions[0] : new AggregateException(exceptions);
                    }
                }
            }
            else
            {
                await base.InternalStopAsync(timeoutTracker.TimeLeft).ConfigureAwait(false);
            }
        }
    }
}
