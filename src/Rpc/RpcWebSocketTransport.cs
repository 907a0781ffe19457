/*
 * Sends RPC traffic and acknowledgements over a WebSocket through one send chain governed by the
 * shared counter m_queueCount. In SendAck only the increment that takes the counter from 0 to 1
 * puts the transport on a dispatch pool; Dispatch then starts one send, acks before streams, and
 * each send's continuation subtracts what it sent and calls Dispatch or DequeueStreams again while
 * the counter stays above zero. The counter drops by one per ack and by one per dequeued stream,
 * where a stream linking more streams through Next is sent whole by SendNext and counts once. The
 * explicit interface members write four-byte packet headers, and the gateway subclass copies a
 * stored GatewayHeader.
 */
using System;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Rpc
{
    internal class RpcWebSocketTransport : WebSocketTransport, IRpcWebSocketTransport
    {
        /// <summary>
        /// Not a real option flag: SendNext uses TaskContinuationOptions as a counter of inline
        /// links and compares it with this value 255 to decide when to stop running continuations
        /// synchronously.
        /// </summary>
        private const TaskContinuationOptions MaxSynchronousDepth = (TaskContinuationOptions)255;

        bool IRpcWebSocketTransport.IsVirtual
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return false; }
        }

        bool IRpcWebSocketTransport.IsGateway
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return false; }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe int IRpcWebSocketTransport.InitForRpcPacket(byte* p)
        {
            *(int*)p = unchecked((int)0xffff0000);
            return sizeof(int);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe int IRpcWebSocketTransport.InitForBlob(byte* p)
        {
            *(int*)p = unchecked((int)0xfeff0000);
            return sizeof(int);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe int IRpcWebSocketTransport.InitForStreaming(byte* p, int id)
        {
            *((short*)p) = 0;
            p[2] = (byte)((0xff00 & id) >> 8);
            p[3] = (byte)(0xff & id);
            return sizeof(int);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe void IRpcWebSocketTransport.OverwriteHeader(GatewayHeader* p)
        {
            throw new NotSupportedException();
        }

        RpcConnection IRpcWebSocketTransport.Gateway => null;

        /// <summary>
        /// Acks requested but not yet sent; each one is also counted in m_queueCount, and Dispatch
        /// takes them in batches of at most 255.
        /// </summary>
        private int m_acksToSend;
        /// <summary>
        /// True sends a batch as one single-byte message carrying the count; false sends one empty
        /// message per ack.
        /// </summary>
        private readonly bool m_sendMultipleAcks;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcWebSocketTransport(System.Net.WebSockets.WebSocket webSocket, bool sendMultipleAcks, IDispatchThreadPool sendQueueThreadPool)
            : base(webSocket, sendQueueThreadPool)
        {
            m_sendMultipleAcks = sendMultipleAcks;
        }

        public virtual void InitGatewayHeader(string connectionId) { }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void IRpcWebSocketTransport.SendAck()
        {
            Interlocked.Increment(ref m_acksToSend);
            // Only the caller that moves the counter from 0 to 1 schedules Dispatch; later callers
            // rely on the running chain, which keeps going while the counter stays above zero.
            // Without a configured pool the static CLR pool is used.
            if (Interlocked.Increment(ref m_queueCount) == 1)
                (m_sendQueueThreadPool ?? StaticClrDispatchThreadPool.Instance).Enqueue(this);
        }

        public override void Dispatch()
        {
            try
            {
                // CloseAsync clears the pool before it drains the queue; what is queued then (a
                // request, a reply or an ack) is put on the CLR pool by EnqueueStream and SendAck
                // and still sent here, or the drain waits out its timeout.
                var sendQueueThreadPool = m_sendQueueThreadPool;
                // With the pool cleared and the socket gone there is no channel left, so the turn
                // ends without touching the counter.
                if (sendQueueThreadPool == null && m_webSocket == null)
                    return;
                // Send continuations run on the pool's scheduler, or on the default scheduler once
                // the pool has been cleared.
                var taskScheduler = sendQueueThreadPool?.TaskScheduler ?? TaskScheduler.Default;

                if (m_acksToSend > 0)
                {
                    try
                    {
                        // A snapshot: acks added after this read stay in m_acksToSend for a later
                        // pass.
                        int acksToSend = m_acksToSend;
                        if (acksToSend == 1)
                        {
                            Interlocked.Decrement(ref m_acksToSend);
                            m_webSocket.SendAsync(ArraySegmentPool.EmptyArraySegment, WebSocketMessageType.Binary, true, CancellationToken.None).ContinueWith(task =>
                            {
                                try
                                {
                                    // Wait rethrows the send failure so the catch passes it to
                                    // SendQueueWorkerCatch; in that case the counter is not
                                    // decremented and this chain stops.
                                    if (task.IsFaulted || task.IsCanceled)
                                        task.Wait();
                                    // With work left a stream is tried next; when none is queued,
                                    // Dispatch runs again to handle newer acks or wait.
                                    if (Interlocked.Decrement(ref m_queueCount) > 0)
                                        if (!DequeueStreams(taskScheduler))
                                            Dispatch();
                                }
                                catch (Exception ex)
                                {
                                    SendQueueWorkerCatch(ex, null);
                                }
                            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, taskScheduler);
                        }
                        else
                        {
                            // The count travels in one byte, so e.g. 300 pending acks go out as
                            // 255 now, leaving 45 for the next pass.
                            if (acksToSend > byte.MaxValue)
                                acksToSend = byte.MaxValue;
                            // The batch leaves both counters by the same amount: m_acksToSend
                            // here, m_queueCount once the send completes.
                            Interlocked.Add(ref m_acksToSend, -acksToSend);
                            if (m_sendMultipleAcks)
                            {
                                m_webSocket.SendAsync(new ArraySegment<byte>(new[] { (byte)acksToSend }), WebSocketMessageType.Binary, true, CancellationToken.None).ContinueWith(task =>
                                {
                                    try
                                    {
                                        if (task.IsFaulted || task.IsCanceled)
                                            task.Wait();
                                        if (Interlocked.Add(ref m_queueCount, -acksToSend) > 0)
                                            if (!DequeueStreams(taskScheduler))
                                                Dispatch();
                                    }
                                    catch (Exception ex)
                                    {
                                        SendQueueWorkerCatch(ex, null);
                                    }
                                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, taskScheduler);
                            }
                            else
                            {
                                SendAcks(taskScheduler, acksToSend);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        SendQueueWorkerCatch(ex, null);
                    }
                }
                else if (!DequeueStreams(taskScheduler))
                {
                    if (m_webSocket != null)
                    {
                        // Reached when the counter showed work but neither an ack nor a stream was
                        // found; after a 1 ms pause the transport puts itself back on the pool,
                        // but only if the socket is still there and a pool is set.
                        Thread.Sleep(1);
                        if (m_webSocket != null)
                            sendQueueThreadPool?.Enqueue(this);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors after the socket is gone are dropped without logging.
                if (m_webSocket != null)
                    Log.Core.TraceError("RpcWebSocketTransport.Dispatch - Error: {0}", ex);
            }
        }

        /// <summary>
        /// Each empty message's continuation starts the next, so N acks cost N sequential sends
        /// with one counter decrement each; only the last continuation goes on to streams or
        /// Dispatch.
        /// </summary>
        private void SendAcks(TaskScheduler taskScheduler, int acksToSend)
        {
            var task = m_webSocket.SendAsync(ArraySegmentPool.EmptyArraySegment, WebSocketMessageType.Binary, true, CancellationToken.None).ContinueWith(t =>
            {
                if (t.IsFaulted || t.IsCanceled)
                    t.Wait();
                if (acksToSend > 1)
                {
                    Interlocked.Decrement(ref m_queueCount);
                    SendAcks(taskScheduler, acksToSend - 1);
                }
                else if (Interlocked.Decrement(ref m_queueCount) > 0)
                    if (!DequeueStreams(taskScheduler))
                        Dispatch();
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, taskScheduler);
            // If the continuation had already failed when ContinueWith returned, as when it ran
            // inline on a completed send, the failure is rethrown to the caller's catch; a later
            // failure stays in the returned task.
            if (task.IsFaulted || task.IsCanceled)
                task.ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Takes one stream off m_sendQueue and starts sending it; returns true when a stream was
        /// taken, even if starting the send threw, and false when the queue was empty or the
        /// dequeue failed.
        /// </summary>
        private bool DequeueStreams(TaskScheduler taskScheduler)
        {
            try
            {
                SegmentedStream segmentedStream;
                if (m_sendQueue.TryDequeue(out segmentedStream))
                {
                    try
                    {
                        if (segmentedStream.Next == null)
                        {
                            SendStreamSegmentsAsync(segmentedStream).ContinueWith(task =>
                            {
                                try
                                {
                                    if (task.IsFaulted || task.IsCanceled)
                                        task.Wait();
                                    segmentedStream.Cleanup();
                                    m_datagramHandler.AddBytesSent(segmentedStream.GetLength());
                                    // The count goes down only after the send completes, and the
                                    // follow-up Dispatch lets pending acks go before the next
                                    // stream.
                                    if (Interlocked.Decrement(ref m_queueCount) > 0)
                                        Dispatch();
                                }
                                catch (Exception ex)
                                {
                                    SendQueueWorkerCatch(ex, segmentedStream);
                                }
                            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, taskScheduler);
                        }
                        else
                        {
                            SendStreamSegmentsAsync(segmentedStream).ContinueWith(task =>
                            {
                                try
                                {
                                    if (task.IsFaulted || task.IsCanceled)
                                        task.Wait();
                                    segmentedStream.Cleanup();
                                    m_datagramHandler.AddBytesSent(segmentedStream.GetLength());
                                    // The chain's remaining links start at depth zero, so the
                                    // inline counter restarts for every chain.
                                    SendNext(TaskContinuationOptions.None, taskScheduler, segmentedStream.Next);
                                }
                                catch (Exception ex)
                                {
                                    SendQueueWorkerCatch(ex, segmentedStream);
                                }
                            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, taskScheduler);
                        }
                    }
                    catch (Exception ex)
                    {
                        SendQueueWorkerCatch(ex, segmentedStream);
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (m_webSocket != null)
                    Log.Core.TraceError("RpcWebSocketTransport.SendItems - Error: {0}", ex);
            }
            return false;
        }

        private void SendNext(TaskContinuationOptions depth, TaskScheduler taskScheduler, SegmentedStream segmentedStream)
        {
            try
            {
                // Each link bumps depth before ContinueWith is called, and the continuation sees
                // the new value because it captures the variable; links run inline until depth
                // reaches 255, when that one link runs without ExecuteSynchronously and depth
                // restarts at zero, bounding how deeply completed sends nest continuations on one
                // stack.
                SendStreamSegmentsAsync(segmentedStream).ContinueWith(task =>
                {
                    try
                    {
                        if (task.IsFaulted || task.IsCanceled)
                            task.Wait();
                        segmentedStream.Cleanup();
                        m_datagramHandler.AddBytesSent(segmentedStream.GetLength());
                        // The counter drops only after the last link, so the whole chain is one
                        // unit of m_queueCount.
                        if (segmentedStream.Next != null)
                            SendNext(depth, taskScheduler, segmentedStream.Next);
                        else if (Interlocked.Decrement(ref m_queueCount) > 0)
                            Dispatch();
                    }
                    catch (Exception ex)
                    {
                        SendQueueWorkerCatch(ex, segmentedStream);
                    }
                }, CancellationToken.None,
                    (depth = (depth + 1)) != MaxSynchronousDepth ? TaskContinuationOptions.ExecuteSynchronously : (depth = TaskContinuationOptions.None),
                    taskScheduler);
            }
            catch (Exception ex)
            {
                SendQueueWorkerCatch(ex, segmentedStream);
            }
        }
    }

    /// <summary>
    /// Same send path as its base, but it reports itself as a gateway and fills outgoing gateway
    /// headers from the stored m_gatewayHeader.
    /// </summary>
    internal sealed class RpcGatewayTransport : RpcWebSocketTransport, IRpcWebSocketTransport
    {
        bool IRpcWebSocketTransport.IsGateway
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return true; }
        }

        /// <summary>
        /// Copies the header built by InitGatewayHeader over the one at p.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe void IRpcWebSocketTransport.OverwriteHeader(GatewayHeader* p)
        {
            *p = m_gatewayHeader;
        }

        RpcConnection IRpcWebSocketTransport.Gateway => null;

        private GatewayHeader m_gatewayHeader;

        public RpcGatewayTransport(System.Net.WebSockets.WebSocket webSocket, bool sendMultipleAcks, IDispatchThreadPool sendQueueThreadPool)
            : base(webSocket, sendMultipleAcks, sendQueueThreadPool) { }

        public override void InitGatewayHeader(string connectionId)
        {
            // new Guid(string) throws FormatException when connectionId is not in a GUID format,
            // so this needs a GUID-formed id.
            m_gatewayHeader = new GatewayHeader
            {
                Subject = new Guid(connectionId),
                Flags = 1,
                Reserved1 = 0,
                Reserved2 = 0,
                Reserved3 = 0
            };
        }
    }
}
