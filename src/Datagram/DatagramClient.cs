/*
 * Opens outbound websocket connections, wraps each in a DatagramConnection, and raises events for
 * connects, received datagrams, disconnects and shutdown. The client starts lazily on its first
 * connect. Starting freezes the options, picks the datagram service and encoding, and sets
 * m_internalStopAsyncTask to null, which is the single started flag. Every connection goes into a
 * concurrent set. StopAsync disconnects them all, clears the set, unfreezes the options and raises
 * StoppedAsync. All start, stop and dispose transitions take ThisLock, so a client can be started,
 * stopped and started again, even after Dispose.
 */
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Resources;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Datagram
{
    /// <summary>A client that opens outbound datagram connections.</summary>
    //==========================================================================================================
    public class DatagramClient : IDatagramReceiver, IWebSocketClient, IDisposable
    {
        /// <summary>
        /// Used as a concurrent set: keys are the live connections and every value is null.
        /// OnConnectedAsync adds a connection, OnDisconnectedAsync removes it, and
        /// InternalStopAsync clears the set.
        /// </summary>
        readonly ConcurrentDictionary<DatagramConnection, object> m_connections = new ConcurrentDictionary<DatagramConnection, object>();
        internal DatagramService m_datagramService;
        internal Encoding m_encoding;
        internal TimeSpan m_connectTimeout = DefaultConnectTimeout;
        protected readonly object ThisLock = new object();
        /// <summary>
        /// Tag passed to every trace call and to the default connector; the Tcms setter turns null
        /// into an empty string.
        /// </summary>
        internal protected string m_tcms = string.Empty;
        /// <summary>
        /// Holds the pending or finished stop task; IsStarted, EnsureStartedAsync, MarkAsStarted,
        /// StopAsync and Dispose all read it, and every write is made under ThisLock.
        /// </summary>
        internal Task<bool> m_internalStopAsyncTask = Task.FromResult(false); //Non-null means not started, stopped or shutting down.
        private bool m_isDisposed;
        public static TimeSpan DefaultConnectTimeout { get; set; } = TimeSpan.FromSeconds(60);
        public static TimeSpan DefaultClientKeepAliveInterval { get; set; } = TimeSpan.FromMinutes(1);
        public static TimeSpan DefaultStopTimeout { get => Constants.TimeSpanTenSeconds; }
        TimeSpan m_clientKeepAliveInterval = DefaultClientKeepAliveInterval;
        internal long m_transportBytesReceived, m_transportBytesSent;
        private object m_tag;
        protected DatagramOptions m_options;

        #region Properties
        //==========================================================================================================
        public DatagramOptions Options
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_options;
            set
            {
                // Only refused while started; between a stop and the next start the options can be
                // swapped again, because ResetNonDisposables clears IsReadOnly.
                if (IsStarted)
                    throw new InvalidOperationException("Options cannot be changed while started.");

                m_options = value;
            }
        }
        public string Tcms { get => m_tcms; set => m_tcms = value ?? string.Empty; }
        public bool IsStarted { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_internalStopAsyncTask == null; }
        public IEnumerable<DatagramConnection> Connections { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_connections.Keys; }
        public object Tag { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_tag; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => m_tag = value; }
        /// <summary>Executes when the client has connected to a server. The client should have a valid connected websocket.</summary>
        public event AsyncEventHandler<DatagramConnectedEventArgs> ConnectedAsync;
        /// <summary>Executes when an inbound websocket datagram has been received.</summary>
        public event EventHandler<DatagramConnectionEventArgs> DatagramReceived;
        /// <summary>Executes after the client has disconnected from a server (after TCP connection closed+cleaned up, after the websocket closed and all queued messages were processed).</summary>
        public event AsyncEventHandler<DatagramDisconnectedEventArgs> DisconnectedAsync;
        /// <summary>Executes when the client shutdown is complete.</summary>
        public event AsyncEventHandler<EventArgs> StoppedAsync;
        public long TransportBytesReceived { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_transportBytesReceived; }
        public long TransportBytesSent { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_transportBytesSent; }
        public TimeSpan ConnectTimeout { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_connectTimeout; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => m_connectTimeout = value; }
        public TimeSpan ClientKeepAliveInterval
        {
            get => m_clientKeepAliveInterval;
            set
            {
                // Negative intervals are clamped, so setting -5 seconds stores TimeSpan.Zero.
                if (value < TimeSpan.Zero)
                    value = TimeSpan.Zero;
                m_clientKeepAliveInterval = value;
            }
        }
        bool IWebSocketClient.IsRpc => false;
        #endregion

        ///<summary>Constructs a datagram client.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public DatagramClient(DatagramOptions datagramOptions = null) // Must not perform any non-trivial actions (such as spawning new executing threads)!
        {
            // Null gives a fresh default DatagramOptions, so m_options is never null after
            // construction.
            m_options = datagramOptions ?? new DatagramOptions();
        }
        
        #region Connect
        //==========================================================================================================
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<DatagramConnection> ConnectAsync(Uri remoteUri)
        {
            // This overload goes through the ConnectOptions overload, so ConnectTimeout applies to it.
            return ConnectAsync(remoteUri, (ConnectOptions)null);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public async Task<DatagramConnection> ConnectAsync(Uri remoteUri, ConnectOptions connectOptions)
        {
            // The token source cancels itself after ConnectTimeout, which is 60 seconds by
            // default, measured from this call.
            using (var timeoutTokenSource = new System.Threading.CancellationTokenSource(ConnectTimeout))
            {
                try
                {
                    return await ConnectAsync(remoteUri, connectOptions, timeoutTokenSource.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not WebSocketException && timeoutTokenSource.Token.IsCancellationRequested)
                {
                    // Only a cancellation of the timeout token is turned into a TimeoutException;
                    // a WebSocketException is rethrown unchanged even if the timeout has also
                    // fired.
                    throw new TimeoutException($"Timed out trying to connect to: '{remoteUri}'. ConnectTimeout={ConnectTimeout}.", ex);
                }
            }
        }

        /// <summary>
        /// This overload applies no ConnectTimeout of its own; the caller's token is the only limit
        /// on the connect.
        /// </summary>
        public async Task<DatagramConnection> ConnectAsync(Uri remoteUri, ConnectOptions connectOptions, CancellationToken timeoutToken)
        {
            //Non-null means not yet started (or stopped); null means started.
            if (m_internalStopAsyncTask != null)
                await EnsureStartedAsync().ConfigureAwait(false);

            // A custom connect delegate in the options replaces the default connector and receives
            // a non-null ConnectOptions; the default connector receives connectOptions as given,
            // possibly null.
            var webSocket = m_options.m_customConnectWebSocketAsync != null ?
                await m_options.m_customConnectWebSocketAsync(this, remoteUri, connectOptions ?? new ConnectOptions(), timeoutToken).ConfigureAwait(false)
                : await WebSocketConnector.ConnectDotNetSteAsync(this, default(Support), m_tcms, remoteUri, connectOptions, timeoutToken).ConfigureAwait(false);
            return await AttachConnectedWebSocketAsync(webSocket, remoteUri, connectOptions, timeoutToken).ConfigureAwait(false);
        }
        //----------------------------------------------------------------------------------------------------------
        private async Task<DatagramConnection> AttachConnectedWebSocketAsync(System.Net.WebSockets.WebSocket webSocket, Uri remoteUri, ConnectOptions connectOptions, CancellationToken timeoutToken)
        {
            // The transport dispatches received datagrams on the shared CLR thread pool.
            var webSocketTransport = new DatagramWebSocketTransport(webSocket, StaticClrDispatchThreadPool.Instance);
            try
            {
                var connection = new DatagramConnection(this, true, webSocketTransport);
                // The handler is wired before the transport is started, so the connection is in
                // place when the transport begins work.
                webSocketTransport.DatagramHandler = connection;

                // Registers the connection and waits for ConnectedAsync handlers before the
                // transport is started. Handler exceptions are logged inside OnConnectedAsync and
                // do not fail the connect.
                await OnConnectedAsync(connection, null).ConfigureAwait(false);

                // Fire-and-forget: the transport runs on the thread pool and this method returns
                // without awaiting it.
                _ = Task.Run(webSocketTransport.StartAsync);

                // Keepalive is set only for the library's own WebSocket type; any other websocket
                // returned by a custom connector gets none from here.
                if (webSocket is Core.WebSocket managedWebSocket)
                    managedWebSocket.SetKeepAlive(m_clientKeepAliveInterval, webSocketTransport); // Use the websocket keepalive timer for tcp.

                return connection;
            }
            catch (Exception ex)
            {
                Log.Datagram.TraceError(m_tcms, $"{nameof(DatagramClient)}.ConnectExAsync - Error: {{0}}", ex);
                try
                {
                    // Closes the transport with ErrorConnecting. Close errors are swallowed so the
                    // original exception is rethrown by the bare throw below.
                    await webSocketTransport.CloseAsync(DisconnectedReason.ErrorConnecting, null).ConfigureAwait(false);
                }
                catch
                {
                    // ignored
                }
                throw;
            }
        }
        #endregion Connect

        #region Start
        //==========================================================================================================
        protected virtual Task EnsureStartedAsync()
        {
            // Fast path: already started, nothing to do.
            lock (ThisLock)
            {
                if (m_internalStopAsyncTask == null) //If this is the case, we are started.
                    return Task.CompletedTask;
            }

            return Task.Run(() =>
            {
                try
                {
                    lock (ThisLock)
                    {
                        // Rechecked under the lock inside the task, because another caller may
                        // have started the client between the first check and this point.
                        if (m_internalStopAsyncTask == null) //If this is the case, we are started.
                            return Task.CompletedTask;

                        // A DatagramReceived subscriber and a custom service from Options.Inbound
                        // cannot both be set; the check runs only at start, so a subscription
                        // added later is not checked.
                        if (DatagramReceived?.GetInvocationList().Length > 0 && m_options.m_datagramService != null)
                            throw new InvalidOperationException($"{nameof(DatagramReceived)} event and {nameof(Options)}.{nameof(DatagramOptions.Inbound)} are mutually exclusive");

                        m_options.IsReadOnly = true;
                        MarkAsStarted();
                        // Without a custom service, the created service maps every connection back
                        // to this client as its receiver, which routes datagrams through
                        // IDatagramReceiver.DatagramReceived to OnDatagramReceived.
                        m_datagramService = m_options.m_datagramService ?? new DatagramService<DatagramClient>(c => this); // client is connection's receiver
                        m_encoding = m_options.m_encoding ?? DatagramOptions.DefaultEncoding; // Options being null never happens, since it has a ctor without arguments, where null is explicitly passed.
                    }
                    return Task.CompletedTask;
                }
                catch
                {
                    // Any start failure disposes the client, which marks it stopped, and rethrows
                    // to the caller of ConnectAsync.
                    Dispose();
                    throw;
                }
            });
        }
        //----------------------------------------------------------------------------------------------------------
        /// <summary>Marks this client as started (see <see cref="IsStarted"/> and <see cref="EnsureStartedAsync"/>).</summary>
        protected void MarkAsStarted()
        {
            lock (ThisLock)
            {
                // Started already: a second start is an error. A stop task that has not run to
                // completion means a stop is still under way, which is also refused.
                if (m_internalStopAsyncTask == null)
                    throw new InvalidOperationException(MainResources.DatagramClient_Exception_AlreadyStarted);
                if (m_internalStopAsyncTask.Status != TaskStatus.RanToCompletion)
                    throw new InvalidOperationException(MainResources.DatagramClient_Exception_StopAsyncInProgress);

                // Dispose suppressed finalization; restarting a disposed client clears the flag
                // and re-registers the finalizer, so a later dispose or finalization runs again.
                if (m_isDisposed)
                {
                    m_isDisposed = false;
                    GC.ReRegisterForFinalize(this);
                }
                m_internalStopAsyncTask = null;
            }
        }
        #endregion

        //==========================================================================================================
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void IDatagramReceiver.DatagramReceived(DatagramConnection datagramConnection, Stream stream, bool isText)
        {
            // Called for each inbound datagram; forwards to the overridable OnDatagramReceived.
            OnDatagramReceived(datagramConnection, stream, isText);
        }
        //==========================================================================================================
        protected virtual async Task OnConnectedAsync(DatagramConnection datagramConnection, System.Net.WebSockets.WebSocketContext webSocketContext)
        {
            using var logScope = Log.Datagram.TraceEntryExit(m_tcms, $"{nameof(DatagramClient)}.{nameof(OnConnectedAsync)}");

            // Local copy of the set, used for both the null check and the add.
            var connections = m_connections; // Avoids race condition.
            if (connections == null) return;
            connections.TryAdd(datagramConnection, null);

            var connectedAsyncEvent = ConnectedAsync;
            if (connectedAsyncEvent != null)
            {
                var eventArgs = new DatagramConnectedEventArgs(datagramConnection, webSocketContext);
                try
                {
                    // Awaits all ConnectedAsync handlers; an exception from any of them is logged,
                    // unless the client is already disposed, and not rethrown.
                    await connectedAsyncEvent.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                        Log.Datagram.TraceError(m_tcms, $"{nameof(DatagramClient)}.{nameof(OnConnectedAsync)} - Error: {{0}}", ex);
                }
            }
        }
        //==========================================================================================================
        protected virtual void OnDatagramReceived(DatagramConnection datagramConnection, Stream stream, bool isText)
        {
            // Copying the delegate first means a handler that unsubscribes concurrently cannot
            // cause a null call.
            var datagramReceived = DatagramReceived;
            if (datagramReceived == null) return;
            try
            {
                // Runs synchronously on the dispatching thread; exceptions are logged and not
                // rethrown, so one failing handler does not break delivery of later datagrams.
                datagramReceived(this, new DatagramConnectionEventArgs(datagramConnection, stream, isText));
            }
            catch (Exception ex)
            {
                Log.Datagram.TraceError(m_tcms, $"{nameof(DatagramClient)}.{nameof(OnDatagramReceived)} - Error: {{0}}", ex);
            }
        }

        //==========================================================================================================
        protected internal virtual async Task OnDisconnectedAsync(DatagramConnection datagramConnection, string closeStatusDescription, Exception exceptionCaught)
        {
            var connections = m_connections; // Avoids race condition.
            if (connections == null) return;
            // The connection is removed before DisconnectedAsync runs, so handlers no longer see
            // it in Connections.
            connections.TryRemove(datagramConnection, out _);

            var disconnected = DisconnectedAsync;
            if (disconnected != null)
            {
                var eventArgs = new DatagramDisconnectedEventArgs(datagramConnection, closeStatusDescription, exceptionCaught);
                try
                {
                    await disconnected.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // As in OnConnectedAsync, handler failures are logged only while the client is
                    // not disposed.
                    if (!IsDisposed)
                        Log.Datagram.TraceError(m_tcms, $"{nameof(DatagramClient)}.{nameof(OnDisconnectedAsync)} - Error: {{0}}", ex);
                }
            }
        }
        //==========================================================================================================
        protected virtual async Task OnStoppedAsync()
        {
            var stoppedAsync = StoppedAsync;
            if (stoppedAsync != null)
            {
                try
                {
                    await stoppedAsync.InvokeAsync(EventArgs.Empty).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // StoppedAsync handler exceptions are logged here, so InternalStopAsync only
                    // collects exceptions thrown by an override of this method.
                    Log.Datagram.TraceError(m_tcms, $"{nameof(DatagramClient)}.OnStopped - Error: {{0}}", ex);
                }
            }
        }

        #region Stop Async
        //==========================================================================================================
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<bool> StopAsync()
        {
            // Uses the fixed ten-second DefaultStopTimeout.
            return StopAsync(DefaultStopTimeout);
        }
        //==========================================================================================================
        /// <summary>Stops all activity for this client and all child connections.<para />
        /// Repeated calls to this method return early if there is a stop already in progress or if this client has already stopped.<para />
        /// The result of the returned <see cref="Task{TResult}"/> is true iff this call initiated the stopping process;
        /// it is false if this client was not started, or a stop was already in progress or completed.</summary>
        public Task<bool> StopAsync(TimeSpan timeout)
        {
            lock (ThisLock)
            {
                if (m_internalStopAsyncTask == null)
                {
                    // The stop is created cold and started only after m_internalStopAsyncTask has
                    // been assigned below, so concurrent callers already see a stop in progress
                    // and never start a second one.
                    var internalStopAsyncTask = new Task<Task>(() => InternalStopAsync(timeout));

                    // If the stop task faults or is cancelled, re-throw so the returned task carries the exception.
                    m_internalStopAsyncTask = internalStopAsyncTask
                        .Unwrap()
                        .ContinueWith(task2 =>
                        {
                            // Wait rethrows the failure, wrapped in an AggregateException, so the
                            // returned task faults instead of reporting true.
                            if (task2.IsFaulted || task2.IsCanceled)
                                task2.Wait(); // Re-throws exception. Will not block since task has completed.
                            return true; // This call initiated the stop.
                        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                    internalStopAsyncTask.Start();

                    return m_internalStopAsyncTask;
                }

                // Not started, or a stop is already pending or done: the result is false once the
                // existing stop finishes, and any failure of that stop is rethrown.
                return m_internalStopAsyncTask.ContinueWith(task =>
                {
                    if (task.IsFaulted || task.IsCanceled)
                        task.Wait();
                    return false;
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }

        protected virtual async Task InternalStopAsync(TimeSpan timeout)
        {
            // TimeLeft will not drop below one second, so with a ten-second budget a connection
            // disconnected after nine and a half seconds still gets one second.
            var t = new TimeoutTracker(timeout) { MinTimeLeft = Constants.TimeSpanOneSecond };

            // ConcurrentDictionary.Keys returns a snapshot, so connections removed during the
            // disconnects below do not disturb the enumeration.
            var connections = m_connections.Keys;
            List<Exception> exceptions = null;

            //Try to cleanly shut down all connections.
            try
            {
                // Begin gracefully stopping all connections
                await Task.WhenAll(connections.Select(connection => connection.DisconnectAsync(t.TimeLeft, null))).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (exceptions == null)
                    exceptions = new List<Exception>();
                exceptions.Add(ex);
            }
            // Connections that did not go through OnDisconnectedAsync are dropped here as well.
            m_connections.Clear(); // Makes sure all connections are gone.
            ResetNonDisposables();

            try
            {
                //Tell the API user that the client has stopped (all connections have disconnected).
                await OnStoppedAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (exceptions == null)
                    exceptions = new List<Exception>();
                exceptions.Add(ex);
            }

            if (exceptions != null)
                throw exceptions.Count == 1 ? exceptions[0] : new AggregateException(exceptions);
        }
        #endregion

        /// <summary>
        /// Undoes the start-time setup from EnsureStartedAsync, so the next start picks the service
        /// and encoding from the current options again.
        /// </summary>
        private void ResetNonDisposables()
        {
            m_datagramService = null;
            m_encoding = null;
            m_options.IsReadOnly = false;
        }

        #region Dispose Pattern
        //==========================================================================================================
        public bool IsDisposed { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_isDisposed; }
        //==========================================================================================================
        public void Dispose()
        {
            try
            {
                // GC.SuppressFinalize runs in the finally, so finalization is suppressed even if
                // Dispose(true) throws.
                Dispose(true);
            }
            finally
            {
                GC.SuppressFinalize(this);
            }
        }
        //==========================================================================================================
        ~DatagramClient()
        {
            // The finalizer path only sets the disposed flag; it does not stop the client or touch
            // other objects.
            Dispose(false);
        }
        //==========================================================================================================
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                lock (ThisLock)
                {
                    // Only the first call proceeds; later calls return until MarkAsStarted clears
                    // the flag on a restart.
                    if (m_isDisposed) return;
                    m_isDisposed = true;
                }
            }
            catch (Exception ex)
            {
                try { Log.Datagram.TraceError(m_tcms, $"{nameof(DatagramClient)}.{nameof(Dispose)} - Error: {{0}}", ex); }
                catch { }
            }

            if (disposing)
            {
                // Get rid of managed resources that implement IDisposable.
                try
                {
                    Task<bool> stopTask = null; // Must not be waited on with the lock, to avoid deadlocks if the task is running.
                    lock (ThisLock)
                    {
                        // Started, or a stop still running: request a stop. If a stop is already
                        // running, StopAsync returns a task that waits for it.
                        if (m_internalStopAsyncTask == null || m_internalStopAsyncTask.Status < TaskStatus.RanToCompletion) // If this is the case, either started or still shutting down.
                            stopTask = Task.Run(StopAsync); // Request shut down.
                    }
                    if (stopTask != null)
                        stopTask.GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    try { Log.Datagram.TraceError(m_tcms, $"{nameof(DatagramClient)}.{nameof(Dispose)} - Error: {{0}}", ex); }
                    catch { }
                }
                // Mark this client as stopped.
                try
                {
                    lock (ThisLock)
                    {
                        // Forces the stopped state even if the stop failed, so IsStarted is false
                        // and a later start passes MarkAsStarted's checks.
                        m_internalStopAsyncTask = Task.FromResult(false);
                    }
                }
                catch (Exception ex)
                {
                    try { Log.Datagram.TraceError(m_tcms, $"{nameof(DatagramClient)}.{nameof(Dispose)} - Error: {{0}}", ex); }
                    catch { }
                }
            }
        }
        #endregion
    }
}
