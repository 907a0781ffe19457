using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Base class for a WebSocket transport
    /// </summary>
    internal abstract class WebSocketTransport : IDispatchThreadPoolTarget
    {
        #region Protected Variables

        protected System.Net.WebSockets.WebSocket m_webSocket;

        protected IDatagramHandler m_datagramHandler;

        protected readonly ConcurrentQueue<SegmentedStream> m_sendQueue = new ConcurrentQueue<SegmentedStream>();

        protected int m_queueCount = 0;

        internal IDispatchThreadPool m_sendQueueThreadPool;
        protected string m_tcms = string.Empty;

        private Task m_receivePumpTask;
        /// <summary>
        /// The transport whose receive pump runs the current flow; CloseAsync called from there
        /// (a handler's disconnect) must not wait for the pump that is waiting for it.
        /// </summary>
        private static readonly AsyncLocal<WebSocketTransport> s_receivePumpOwner = new AsyncLocal<WebSocketTransport>();

        #endregion

        #region Public Properties

        public bool IsStarted
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_receivePumpTask != null; }
        }

        public bool IsClient
        {
            get { return m_datagramHandler.IsClient; }
        }

        /// <summary>
        /// Gets the current state of the WebSocket that was passed in during construction
        /// </summary>
        public WebSocketState State
        {
            get { return GetWebSocketState(m_webSocket); }
        }

        public bool IsClosedOrClosing
        {
            get { return m_sendQueueThreadPool == null || IsWebSocketClosedOrClosing(m_webSocket); }
        }

        public static TimeSpan DefaultCloseTimeout
        {
            get { return Constants.TimeSpanTenSeconds; }
        }

        public IDatagramHandler DatagramHandler
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_datagramHandler; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_datagramHandler = value; }
        }

        #endregion

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected WebSocketTransport(System.Net.WebSockets.WebSocket webSocket, IDispatchThreadPool sendQueueThreadPool)
        {
            m_webSocket = webSocket;
            m_sendQueueThreadPool = sendQueueThreadPool;
        }

        /// <summary>
        /// Starts the transport's receive pump
        /// </summary>
        public Task StartAsync()
        {
            m_receivePumpTask = Task.Run(ReceivePumpAsync);

            return m_receivePumpTask;
        }

        /// <summary>
        /// Enqueues a stream to send on the transport's WebSocket
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void EnqueueStream(SegmentedStream segmentedStream)
        {
            m_sendQueue.Enqueue(segmentedStream);
            // Only the 0→1 transition schedules this transport on the pool, so it is queued once
            // no matter how many streams pile up. The Dispatch worker is expected to decrement the
            // count.
            if (Interlocked.Increment(ref m_queueCount) == 1)
            {
                (m_sendQueueThreadPool ?? StaticClrDispatchThreadPool.Instance).Enqueue(this);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool EnqueueStreamIfIdle(SegmentedStream segmentedStream)
        {
            // This is a quick check that is not atomic. Another thread may enqueue right after it
            // passes, so the call is only a hint and does not guarantee the queue was empty.
            if (m_queueCount > 0)
                return false;

            var threadPool = m_sendQueueThreadPool;
            if (threadPool == null)
                return false;

            m_sendQueue.Enqueue(segmentedStream);
            if (Interlocked.Increment(ref m_queueCount) == 1)
                threadPool.Enqueue(this);

            return true;
        }

        /// <summary>
        /// Initiates a closure handshake on the transport's WebSocket.
        /// </summary>
        /// <param name="reason">The reason for initiating a closure.</param>
        /// <param name="statusDescription">Optional closure status indicator.</param>
        /// <returns>Task that can be awaited on for the closure handshake to complete.</returns>
        public Task<bool> CloseAsync(DisconnectedReason reason, string statusDescription = null)
        {
            return CloseAsync(reason, DefaultCloseTimeout, statusDescription);
        }

        /// <summary>
        /// Initiates a closure handshake on the transport's WebSocket.
        /// </summary>
        /// <param name="reason">The reason for initiating a closure.</param>
        /// <param name="timeout">Maximum time to wait for the send queue and the receive pump.</param>
        /// <param name="statusDescription">Optional closure status indicator.</param>
        /// <returns>Task that can be awaited on for the closure handshake to complete.</returns>
        public async Task<bool> CloseAsync(DisconnectedReason reason, TimeSpan timeout, string statusDescription = null)
        {
            TimeoutTracker timeoutTracker = new TimeoutTracker(timeout);
            // Sets MinTimeLeft to one second, so the receive-pump wait below still gets time even
            // after the drain has used up the budget.
            timeoutTracker.MinTimeLeft = Constants.TimeSpanOneSecond;

            var webSocketState = WebSocketTransport.GetWebSocketState(m_webSocket);
            // Draining only makes sense while sends can still go out, from Open up to but not
            // including Closed. The wait shares the overall timeout with the receive-pump wait
            // further down.
            if ((webSocketState >= WebSocketState.Open) && (webSocketState < WebSocketState.Closed))
            {
                // Wait (up to timeoutTracker.TimeLeft) for the send queue to drain
                await DrainQueueAsync(timeoutTracker.TimeLeft).ConfigureAwait(false);
            }

            // Takes the socket and sets the field to null in one atomic step. The receive pump and
            // other callers then see null and stop, and only the caller that got a non-null socket
            // closes it.
            var localWebSocket = Interlocked.CompareExchange(ref m_webSocket, null, m_webSocket);
            try
            {
                var isAlreadyClosedOrClosing = IsWebSocketClosedOrClosing(localWebSocket);

                if (!isAlreadyClosedOrClosing)
                {
                    try
                    {
                        // send our closure request to the remote side, but don't wait for an acknowledgement
                        if (statusDescription == null)
                        {
                            statusDescription = "Close sequence: Request";
                        }
                        else if( statusDescription.Length > 123 )
                        {
                            // A control frame payload is limited to 125 bytes.
                            // We need 2 bytes for the status code, and the limit for the description is 123 bytes.
                            statusDescription = statusDescription.Substring(0, 120) + "...";
                        }
                        // Uses CloseOutputAsync instead of CloseAsync, so the close frame is sent
                        // without waiting for the remote acknowledgement. Failures are ignored
                        // because the socket is cleaned up in any case.
                        await localWebSocket.CloseOutputAsync(
                            WebSocketCloseStatus.NormalClosure,
                            statusDescription,
                            CancellationToken.None
                            ).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }

                // Notify datagram handler
                if (m_datagramHandler != null)
                {
                    // The exchange makes sure DisconnectedAsync runs at most once, even when the
                    // close path, the receive pump and the send worker race to report the
                    // disconnect.
                    var datagramHandler = Interlocked.Exchange(ref m_datagramHandler, null);
                    if (datagramHandler != null)
                        await datagramHandler.DisconnectedAsync(reason, statusDescription).ConfigureAwait(false);
                }

                // Waits for the receive pump to finish, up to the time left, before Cleanup
                // disposes the socket. The delay task is always cancelled so its timer does not
                // linger.
                if (m_receivePumpTask != null && m_receivePumpTask.Status >= TaskStatus.WaitingForActivation && s_receivePumpOwner.Value != this)
                {
                    // Wait (up to timeoutTracker.TimeLeft) for the receive pump to complete
                    var delayTaskCancel = StaticThreadPoolDeferredScheduler.Instance.Delay(timeoutTracker.TimeLeft);
                    try
                    {
                        await Task.WhenAny(m_receivePumpTask, delayTaskCancel).ConfigureAwait(false);
                    }
                    finally
                    {
                        StaticThreadPoolDeferredScheduler.Instance.TryCancel(delayTaskCancel);
                    }
                    delayTaskCancel = null;
                }

                // Returns true only if this call is the one that started the close handshake.
                return !isAlreadyClosedOrClosing;
            }
            finally
            {
                Cleanup(localWebSocket);
            }
        }

        /// <summary>
        /// Block until the send queue is empty or until a timeout occurs
        /// </summary>
        /// <param name="timeout">Maximum time to wait for the send queue to drain.</param>
        /// <returns>true if the send queue is empty</returns>
        private async Task<bool> DrainQueueAsync(TimeSpan timeout)
        {
            // Clearing the thread pool here makes later EnqueueStreamIfIdle calls fail and makes
            // IsClosedOrClosing report true. Because of the exchange, only the first caller waits
            // for the drain; later callers return at once.
            var sendQueueThreadPool = Interlocked.Exchange(ref m_sendQueueThreadPool, null);
            if (sendQueueThreadPool == null)
                return true;

            if (m_queueCount == 0)
                return true;

            var delayTime = TimeSpan.FromMilliseconds(100);

            // Polls every 100 ms. Example: a 5 s timeout allows up to 50 polls before giving up
            // with false.
            while (m_queueCount > 0)
            {
                await StaticThreadPoolDeferredScheduler.Instance.Delay(delayTime).ConfigureAwait(false);
                timeout -= delayTime;

                if (timeout <= TimeSpan.Zero)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Sends a SegmentedStream's segments asynchronously, sending them in synchronously started tasks
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task SendStreamSegmentsAsync(SegmentedStream sendStream)
        {
            ArraySegment<byte>[] segments = sendStream.GetSegments();

            // A single segment is sent as one complete frame. With several segments, the first is
            // sent with endOfMessage false and the last with true.
            if (segments.Length == 1)
                return m_webSocket.SendAsync(segments[0], sendStream.GetMessageType(), true, CancellationToken.None);

            return SendStreamSegmentsAsync(sendStream, segments);
        }
        
        private Task SendStreamSegmentsAsync(SegmentedStream sendStream, ArraySegment<byte>[] segments)
        {
            // Start with the first segment
            var task = m_webSocket.SendAsync(segments[0], sendStream.GetMessageType(), false, CancellationToken.None);
            // A close in progress has cleared the pool; the rest of the message still goes out.
            var taskScheduler = m_sendQueueThreadPool?.TaskScheduler ?? TaskScheduler.Default;

            // Continue with each successive segment but <i>not</i> the last segment.
            // Note: ContinueWith() is guaranteed not to run too soon: http://msdn.microsoft.com/en-us/library/hh143135.aspx#Anchor_7
            int lastSegmentIndex = segments.Length - 1;
            for (var segmentIndex = 1; segmentIndex < lastSegmentIndex; segmentIndex++)
            {
                // Copies the loop index into a local so each continuation captures its own segment
                // number rather than the shared loop variable.
                int n = segmentIndex;
                task = task
                    .ContinueWith(_ =>
                                  {
                                      // Calling Wait on a failed antecedent rethrows its
                                      // exception. That exception then faults this continuation,
                                      // so the remaining segments are skipped and the failure
                                      // reaches the final task.
                                      if (_.IsFaulted || _.IsCanceled)
                                      {
                                          // Unwrap exceptions out of the task if it isn't successful
                                          _.Wait();
                                      }

                                      return m_webSocket.SendAsync(segments[n], sendStream.GetMessageType(), false, CancellationToken.None);
                                  },
                                  CancellationToken.None,
                                  TaskContinuationOptions.ExecuteSynchronously,
                                  taskScheduler)
                    .Unwrap();
            }

            // Last continuation send an "endOfMessage" flag in the send request
            task = task
                .ContinueWith(_ =>
                              {
                                  if (_.IsFaulted || _.IsCanceled)
                                  {
                                      // Unwrap exceptions out of the task if it isn't successful
                                      _.Wait();
                                  }

                                  return m_webSocket.SendAsync(segments[lastSegmentIndex], sendStream.GetMessageType(), true, CancellationToken.None);
                              },
                              CancellationToken.None,
                              TaskContinuationOptions.ExecuteSynchronously,
                              taskScheduler)
                .Unwrap();

            return task;
        }

        /// <summary>
        /// Receives data from the WebSocket and reports datagrams to the datagram handler.  Entered on receivePump
        /// thread (number 1 to N,) and all datagram handler events are triggered from this thread.
        /// </summary>
        private async Task ReceivePumpAsync()
        {
            // Example: MaxMessageSize 10000 with a 4096-byte segment gives Ceiling(2.44) = 3
            // segments.
            int maxSegments = (int) Math.Ceiling( ((double) m_datagramHandler.MaxMessageSize) / ArraySegmentPoolSettings.SegmentByteSize );
            // A server-side gateway grows the segment array one slot at a time. Other transports
            // grow it four slots at a time.
            int segmentsLengthIncrement = (!IsClient && (this is IRpcWebSocketTransport && (this as IRpcWebSocketTransport).IsGateway)) ? 1 : 4;
            ArraySegment<byte>[] segments = new ArraySegment<byte>[segmentsLengthIncrement];
            s_receivePumpOwner.Value = this;

            try
            {
                ArraySegmentPool.Acquire(out segments[0]);

                ReceiveStream receiveStream = new ReceiveStream();
                do
                {
                    long messageSize = 0;
                    var segmentIndex = 0;
                    try
                    {
                        while (true)
                        {
                            var receiveResult = await m_webSocket.ReceiveAsync(segments[segmentIndex], CancellationToken.None).ConfigureAwait(false);

                            // Narrows the segment to the bytes actually received, so the stream
                            // handed to the handler covers only real data. The finally block later
                            // widens slot 0 back to full size.
                            segments[segmentIndex] = new ArraySegment<byte>(segments[segmentIndex].Array, segments[segmentIndex].Offset, receiveResult.Count);
                            messageSize += receiveResult.Count;

                            // Check for close, transition to next read state
                            if (receiveResult.MessageType == WebSocketMessageType.Close)
                            {
                                var webSocketState = GetWebSocketState(m_webSocket);

                                // Only a close started by the remote side (CloseReceived) is
                                // acknowledged here. If this side started the close, the Close
                                // frame is the reply and the pump just exits.
                                if (webSocketState == WebSocketState.CloseReceived)
                                {
                                    // 1) Attempt to drain the outgoing send queue until it's either empty or 5 seconds elapses
                                    // 2) Send close acknowledgement
                                    try
                                    {
                                        // Wait (up to 5 seconds) for the send queue to drain
                                        await DrainQueueAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);

                                        await m_webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Close sequence: Reply", CancellationToken.None).ConfigureAwait(false);
                                    }
                                    catch { }

                                    if (m_datagramHandler != null)
                                    {
                                        var datagramHandler = Interlocked.Exchange(ref m_datagramHandler, null);
                                        if (datagramHandler != null)
                                            await datagramHandler.DisconnectedAsync(DisconnectedReason.RemoteClose, receiveResult.CloseStatusDescription).ConfigureAwait(false);
                                    }
                                }

                                return;
                            }

                            // Check for message end
                            if (receiveResult.EndOfMessage)
                            {
                                receiveStream.Init(segments, segmentIndex + 1, messageSize, receiveResult.MessageType);

                                try
                                {
                                    m_datagramHandler.DatagramReceived(receiveStream);
                                }
                                catch (Exception e)
                                {
                                    // A null socket means a close is already in progress. The
                                    // exception is then expected and is not logged.
                                    if (m_webSocket == null)
                                        return;

                                    // A NullReferenceException after the handler was cleared comes
                                    // from a concurrent disconnect, so the pump stops quietly.
                                    if (m_datagramHandler == null && e is NullReferenceException)
                                        return;

                                    try
                                    {
                                        Log.Core.TraceError(new TC(m_tcms, 512), "WebSocketTransport.ReceivePumpAsync - DatagramReceived failed. Error: {0}", e);
                                    }
                                    catch {
                                    }
                                }
                                break;
                            }

                            // Check next segment, resizing the segment array if needed
                            ++segmentIndex;
                            if (segmentIndex == segments.Length)
                            {
                                // Once the array is full and already holds maxSegments, the
                                // message is larger than MaxMessageSize. The handler is
                                // disconnected rather than the array being grown further.
                                if (segmentIndex >= maxSegments)
                                {
                                    if (m_datagramHandler != null)
                                    {
                                        var datagramHandler = Interlocked.Exchange(ref m_datagramHandler, null);
                                        if (datagramHandler != null)
                                            await datagramHandler.DisconnectedAsync(DisconnectedReason.ExceededMaxSizeReceiving).ConfigureAwait(false);
                                    }

                                    // No segment was acquired for this index, so the release in
                                    // finally starts at the last one.
                                    --segmentIndex;
                                    return;
                                }

                                // The new array grows by segmentsLengthIncrement. Array.Copy moves
                                // the existing segment structs into the new array.
                                var newSegments = new ArraySegment<byte>[segmentIndex + segmentsLengthIncrement];
                                Array.Copy(segments, 0, newSegments, 0, segmentIndex);
                                segments = newSegments;
                            }
                            ArraySegmentPool.Acquire(out segments[segmentIndex]);
                        }
                    }
                    catch (Exception e)
                    {
                        if (m_webSocket == null)
                            return;

                        // If the socket is no longer Open, the receive error is reported as a
                        // disconnect and the pump stops. If it is still Open, the error is only
                        // logged and the loop continues with the next message.
                        if( GetWebSocketState(m_webSocket) != WebSocketState.Open )
                        {
                            if (m_datagramHandler != null)
                            {
                                var datagramHandler = Interlocked.Exchange(ref m_datagramHandler, null);
                                if (datagramHandler != null)
                                    await datagramHandler.DisconnectedAsync(DisconnectedReason.ErrorReceiving, null, e).ConfigureAwait(false);
                            }

                            return;
                        }

                        try
                        {
                            Log.Core.TraceError(new TC(m_tcms, 583), "WebSocketTransport.ReceivePumpAsync - Error: {0}", e);
                        }
                        catch {
                        }
                    }
                    finally
                    {
                        // When the handler keeps the received segments, ownership moves to the
                        // stream. Both the stream and the segment array are replaced so that the
                        // next message never writes into buffers the handler still holds.
                        if (receiveStream.IsSegmentsOwner)
                        {
                            // Note: Do not return used segments to the pool, exchange for new segments instead
                            receiveStream = new ReceiveStream();
                            // Because they're ref fields, make a copy of the structs instead of just resizing the array:
                            segments = new ArraySegment<byte>[ segments.Length ];
                            ArraySegmentPool.Acquire(out segments[0]);
                        }
                        else
                        {
                            // Releases every segment acquired for this message except slot 0,
                            // which is reused for the next message. The loop counts down to 1 and
                            // never reaches index 0.
                            for (int i = segmentIndex; i > 0; i--)
                                ArraySegmentPool.Release(ref segments[i]);

                            var lastSegmentCount = segments[0].Count;
                            if( lastSegmentCount > 0 && segments.Length - segmentIndex > segmentsLengthIncrement )
                            {
                                var newSegments = new ArraySegment<byte>[segments.Length - segmentsLengthIncrement];
                                newSegments[0] = (lastSegmentCount < ArraySegmentPoolSettings.SegmentByteSize)
                                    ? new ArraySegment<byte>(segments[0].Array, segments[0].Offset, ArraySegmentPoolSettings.SegmentByteSize)
                                    : segments[0];
                                segments = newSegments;
                            }
                            else if (segments[0].Count < ArraySegmentPoolSettings.SegmentByteSize)
                            {
                                // A receive narrowed segments[0] to the byte count it got.
                                // Restoring the full segment size lets the next ReceiveAsync fill
                                // the whole buffer.
                                segments[0] = new ArraySegment<byte>(segments[0].Array, segments[0].Offset, ArraySegmentPoolSettings.SegmentByteSize);
                            }
                        }
                    }
                }
                while (m_webSocket != null);
            }
            catch (Exception e)
            {
                if (m_webSocket == null)
                    return;

                try
                {
                    Log.Core.TraceError(new TC(m_tcms, 668), "WebSocketTransport.ReceivePumpAsync - Error: {0}", e);
                }
                catch
                {
                }

                throw;
            }
            finally
            {
                ArraySegmentPool.Release(ref segments[0]);

                System.Net.WebSockets.WebSocket localWebSocket = null;
                if (m_webSocket != null)
                {
                    try
                    {
                        // Wait (up to 5 seconds) for the send queue to drain
                        await DrainQueueAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                    }
                    catch
                    {
                    }

                    // Takes the socket atomically, just as CloseAsync does. If CloseAsync already
                    // took it, localWebSocket stays null and Cleanup only empties the queue.
                    localWebSocket = Interlocked.CompareExchange(ref m_webSocket, null, m_webSocket);
                }

                Cleanup(localWebSocket);
            }
        }

        /// <summary>
        /// Catches exceptions trying to use a websocket in the SendQueueWorker
        /// </summary>
        protected internal void SendQueueWorkerCatch(Exception exceptionCaught, SegmentedStream segmentedStream)
        {
            try
            {
                if (segmentedStream != null)
                    segmentedStream.Cleanup();

                // When the socket is already closing, the normal close path does the cleanup, so
                // nothing more is done here.
                if (IsWebSocketClosedOrClosing(m_webSocket))
                {
                    // We've to "soft" shutdown
                    return;
                }

                // "Hard" close instead of automated WebSocket close handshake since we're in SendQueueWorker.
                var maybeAlreadyClosing = true;

                // WebSocket closure (OperationAborted from Win32 error 995) by remote side does not get propigated through the
                // ReceiveAsync call (it still holds on and blocks), so we need to check for exceptions here and
                // force a close on the socket

                // This already should have happened, so this is an extra check
                // Also, this happens when the socket is forced closed in cleanup:
                // "The WebSocket state of the instance is 'Aborted'. Trying to use an instance that is not in the `Open` state is illegal.
                if (m_datagramHandler != null)
                {
                    exceptionCaught = exceptionCaught.GetBaseException();
                    if (m_sendQueueThreadPool != null)
                        Log.Core.TraceError(new TC(m_tcms, 723), "WebSocketTransport.SendQueueThreadCatch - Caught: {0}", exceptionCaught);

                    var datagramHandler = Interlocked.Exchange(ref m_datagramHandler, null);
                    if (datagramHandler != null)
                    {
                        try
                        {
                            // This blocks on the handler because this method runs synchronously on
                            // the send worker. A successful notify means the handler owns the
                            // shutdown, so CloseAsync is skipped.
                            datagramHandler.DisconnectedAsync(DisconnectedReason.ErrorSending, null, exceptionCaught).ConfigureAwait(false).GetAwaiter().GetResult();
                            maybeAlreadyClosing = false;
                        }
                        catch (Exception e)
                        {
                            Log.Core.TraceError(new TC(m_tcms, 739), "WebSocketTransport.SendQueueWorkerCatch - Error: {0}", e);
                        }
                    }
                }
                if( maybeAlreadyClosing )
                {
                    try
                    {
                        CloseAsync(DisconnectedReason.ErrorSending).ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            Log.Core.TraceError(new TC(m_tcms, 754), "WebSocketTransport.SendQueueWorkerCatch - Error: {0}", e);
                        }
                        catch { }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Core.TraceError(new TC(m_tcms, 762), "WebSocketTransport.SendQueueThreadCatch - Error: {0}", e);
            }
        }

        #region Methods

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected static bool IsWebSocketClosedOrClosing(System.Net.WebSockets.WebSocket webSocket)
        {
            if (webSocket == null)
                return true;

            var webSocketState = webSocket.State;
            // Counts None and the closing states (CloseSent and CloseReceived) as closed or
            // closing. Closed and Aborted fall outside the range and return false. A null socket
            // counts as closed.
            return (webSocketState == WebSocketState.None) || ((webSocketState > WebSocketState.Open) && (webSocketState < WebSocketState.Aborted));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected static WebSocketState GetWebSocketState(System.Net.WebSockets.WebSocket webSocket)
        {
            if (webSocket == null)
                return WebSocketState.None;

            try
            {
                return webSocket.State;
            }
            catch (ObjectDisposedException)
            {
                return WebSocketState.None;
            }
        }

        private void Cleanup(System.Net.WebSockets.WebSocket webSocket)
        {
            try
            {
                // Disposal is deferred, presumably so that a pending receive or send can finish
                // before the socket goes away. This method passes null as well.
                StaticDeferredDisposer.Instance.Add(webSocket);
            }
            catch (Exception e)
            {
                try
                {
                    Log.Core.TraceError(new TC(m_tcms, 817), "WebSocketTransport.Cleanup - Error: {0}", e);
                }
                catch {
                }
            }

            try
            {
                while (true)
                {
                    SegmentedStream segmentedStream;
                    // Streams still in the queue are never sent, so each is cleaned up here to
                    // release its segments.
                    if (!m_sendQueue.TryDequeue(out segmentedStream))
                        break;
                    segmentedStream.Cleanup();
                }
            }
            catch (Exception e)
            {
                try
                {
                    Log.Core.TraceError(new TC(m_tcms, 837), "WebSocketTransport.Cleanup - Error: {0}", e);
                }
                catch {
                }
            }
        }

        #endregion

        #region IDispatchThreadPoolTarget of WebSocketTransport

        public abstract void Dispatch();

        #endregion
    }
}
