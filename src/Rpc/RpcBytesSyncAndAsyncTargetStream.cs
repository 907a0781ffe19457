using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// This target stream will detach the ownership of the incoming stream, and dispatch them to a sync thread-pool
    /// An 'await' of the target stream's result allows to await for breaking out the sync thread-pool dispatching loop
    /// </summary>
    internal sealed class RpcBytesSyncTargetStream : RpcBytesTargetStream, IDispatchThreadPoolTarget
    {
        /// <summary>
        /// Create a new target stream associated with a bounded stream and a single-consumer thread-pool
        /// </summary>
        /// <param name="connection">the RPC connection this bytes stream was created in</param>
        /// <param name="id">the bytes stream ID</param>
        /// <param name="stream">the destination bytes stream, which can be get from <see cref="ReceiveStream.CopySegmentsTo(Stream)"/></param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal RpcBytesSyncTargetStream(RpcConnection connection, byte id, Stream stream)
            : base(connection, id, stream, false)
        {
            m_bytesDispatchThreadPool = connection.Owner.m_bytesDispatchThreadPool;
        }
        /// <inheritdoc/>
        internal override void BytesReceived(ReceiveStream receiveStream)
        {
            m_queue.Enqueue(receiveStream);
            // Only the call that raises the count from 0 to 1 schedules this target, so at most
            // one Dispatch for it is pending or running and chunks are copied in arrival order.
            if (1 == Interlocked.Increment(ref m_queueCount)) m_bytesDispatchThreadPool.Enqueue(this);
        }
        void IDispatchThreadPoolTarget.Dispatch()
        {
            ReceiveStream receiveStream;
            if (m_queue.TryDequeue(out receiveStream))
            {
                int decrement = 0;
                try
                {
                    do
                    {
                        // Counted as a negative number so the finally block can subtract every
                        // chunk taken in one Interlocked.Add.
                        decrement--;
                        try
                        {
                            // A false return completes the transfer; later chunks are still copied
                            // and cleaned up, but the result is already set.
                            if (!receiveStream.CopySegmentsTo(m_stream)) TrySetResult(null);
                        }
                        catch (Exception e)
                        {
                            try
                            {
                                Tracing.Log.Rpc.TraceError("RpcBytesTargetStream.Dispatch - Error: {0}", e);
                            }
                            catch { }
                            // An error faults the transfer, but the loop goes on so every dequeued
                            // chunk is still cleaned up.
                            TrySetException(new[] { e });
                        }
                        finally
                        {
                            // Runs whether the copy succeeded or failed, so each chunk's buffers
                            // are always released.
                            receiveStream.Cleanup();
                        }
                    }
                    while (m_queue.TryDequeue(out receiveStream));
                }
                finally
                {
                    // The count is lowered only by the number of chunks copied here; if chunks
                    // were enqueued meanwhile it stays positive and this target is queued again
                    // rather than dropped.
                    if (0 < Interlocked.Add(ref m_queueCount, decrement)) m_bytesDispatchThreadPool.Enqueue(this);
                }
            }
            else if (m_tcs.Task.Status < TaskStatus.RanToCompletion)
            {
                // Yields briefly so the retry does not spin hot on a pool thread.
                Thread.Sleep(1);
                m_bytesDispatchThreadPool.Enqueue(this);
            }
        }
        private int m_queueCount;
        private readonly ConcurrentQueue<ReceiveStream> m_queue = new ConcurrentQueue<ReceiveStream>();
        private readonly IDispatchThreadPool m_bytesDispatchThreadPool;
    }
    /// <summary>
    /// This target stream will await the incoming stream to be copied into a given target stream
    /// An 'await' of the target stream's result allows to await the async copied completed
    /// </summary>
    internal sealed class RpcBytesAsyncTargetStream : RpcBytesTargetStream
    {
        /// <summary>
        /// Create a new target stream associated with a bounded stream and using default TaskScheduler and ThreadPool
        /// </summary>
        /// <param name="connection">the RPC connection this bytes stream was created in</param>
        /// <param name="id">the bytes stream ID</param>
        /// <param name="stream">the destination bytes stream, which can be get from <see cref="ReceiveStream.CopySegmentsTo(Stream)"/></param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal RpcBytesAsyncTargetStream(RpcConnection connection, byte id, Stream stream)
            : base(connection, id, stream, true)
        {
            m_bytesDispatchTaskScheduler = connection.Owner.m_bytesDispatchThreadPool.TaskScheduler;
        }
        /// <inheritdoc/>
        internal override void BytesReceived(ReceiveStream receiveStream)
        {
            // Each chunk is chained after the previous one's copy has finished, so copies run
            // one at a time in arrival order on the dispatch scheduler.
            m_task = m_task.ContinueWith(t1 =>
            {
                // Waiting on a faulted or cancelled predecessor rethrows its exception, so this
                // continuation faults as well and the failure carries down the chain.
                if (t1.IsFaulted || t1.IsCanceled) t1.Wait(); // detect critical exception
                return receiveStream.CopySegmentsToAsync(m_stream, CancellationToken.None).ContinueWith(t2 =>
                {
                    receiveStream.Cleanup();
                    try
                    {
                        // Reading Result rethrows a failed copy here, so it is caught and reported
                        // like a synchronous error.
                        if (!t2.Result) TrySetResult(null);
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            Tracing.Log.Rpc.TraceError("RpcBytesAsyncTargetStream.BytesReceived - Error: {0}", e);
                        }
                        catch { }
                        TrySetException(new[] { e });
                    }
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }, CancellationToken.None, TaskContinuationOptions.None, m_bytesDispatchTaskScheduler).Unwrap();
        }
        private readonly TaskScheduler m_bytesDispatchTaskScheduler;
        private Task m_task = Task.CompletedTask;
    }
}
