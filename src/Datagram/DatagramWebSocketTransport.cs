using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Datagram
{
    /// <summary>
    /// Outgoing streams are sent one at a time; m_queueCount counts pending streams, and Dispatch
    /// runs again only while it is above zero, so sends stay in order.
    /// </summary>
    internal class DatagramWebSocketTransport : WebSocketTransport, IDispatchThreadPoolTarget
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="webSocket">a connected websocket</param>
        /// <param name="sendQueueThreadPool">The ThreadPool to use for send operations</param>
        public DatagramWebSocketTransport(System.Net.WebSockets.WebSocket webSocket, IDispatchThreadPool sendQueueThreadPool) :
            base(webSocket, sendQueueThreadPool)
        {
        }

        /// <summary>
        /// Enqueues the blob according to the message type given when constructing
        /// this WebSocketTransport object.
        /// </summary>
        /// <param name="blob">The blob to be send</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void EnqueueBlob(byte[] blob)
        {
            // This overload leaves the message type to SendStream.
            EnqueueStream(new SendStream(blob));
        }

        /// <summary>
        /// Enqueues the blob using specific message type
        /// </summary>
        /// <param name="blob">The blob to be send</param>
        /// <param name="messageType">The message type of this blob.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void EnqueueBlob(byte[] blob, WebSocketMessageType messageType)
        {
            EnqueueStream(new SendStream(blob, messageType));
        }

        /// <summary>
        /// Send queue dispatcher
        /// </summary>
        public override void Dispatch()
        {
            // Declared outside the try so both catch blocks can pass the failed stream on for
            // cleanup.
            SegmentedStream stream = null;
            try
            {
                if (m_sendQueue.TryDequeue(out stream))
                {
                    try
                    {
                        // The next stream is dispatched only from the completion of the current
                        // one, so two sends never overlap on the socket.
                        SendStreamSegmentsAsync(stream).ContinueWith(
                            (task) =>
                            {
                                try
                                {
                                    // If there was a problem, this will throw the exception
                                    if (task.IsFaulted || task.IsCanceled)
                                        task.Wait();

                                    // Clean up the bytes to the pool
                                    stream.Cleanup();

                                    // Bytes are counted only after a send completes without fault;
                                    // failed sends go to the catch.
                                    m_datagramHandler.AddBytesSent(stream.GetLength());
                                }
                                catch (Exception e)
                                {
                                    SendQueueWorkerCatch(e, stream);
                                }
                                finally
                                {
                                    // The decrement and the check are one atomic step: whichever
                                    // path drops the count to zero ends the chain, and a later
                                    // enqueue has to start it again.
                                    if (Interlocked.Decrement(ref m_queueCount) > 0)
                                    {
                                        Dispatch();
                                    }
                                }
                            },
                            CancellationToken.None,
                            TaskContinuationOptions.ExecuteSynchronously,
                            m_sendQueueThreadPool?.TaskScheduler ?? TaskScheduler.Default);
                    }
                    catch (Exception e)
                    {
                        // Scheduling the continuation failed, so the count is handled here instead
                        // of in the continuation's finally.
                        SendQueueWorkerCatch(e, stream);
                        if (Interlocked.Decrement(ref m_queueCount) > 0)
                        {
                            Dispatch();
                        }
                    }
                }
                else
                {
                    // Go back on the thread pool.
                    // Note that we can't wait, we are already on a thread pool thread, we could potentially cause a deadlock
                    m_sendQueueThreadPool.Enqueue(this);
                }
            }
            catch (Exception e)
            {
                Log.Core.TraceError("WebSocketTransport.Dispatch - Error: {0}", e);
            }
        }
    }
}
