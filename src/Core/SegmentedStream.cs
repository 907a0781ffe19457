using System;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Core
{
    // NOT thread-safe.
    // Once Upon A Time, it was
    // Usage: Write follow Read-or-Cleanup concurrency pattern
    // 1.1 WriteAsync() with a deadline
    // 1.2 ReadAsync() with a deadline (only one Read is guaranteed)
    // (Interleaving with the WriteAsync() is guaranteed due to ack polling mechanism in the WriteAsync())
    // 1.3 Cleanup() if WriteAsync() timeout or cancel
    // 2.1 WriteAsync() with a deadline
    // 2.2 TryReadAsync();
    // 2.3 Cleanup() if WriteAsync() timeout or cancel or TryReadAsync() timeout or cancel
    // Obsoleted now, doing reference counts now, use as your own risk.
    internal abstract class SegmentedStream : Stream
    {
        protected ArraySegment<byte>[] m_segments;
        protected int m_segmentsCount;
        /// <summary>
        /// Position and length are filled in only in read mode; in write mode they are not kept up
        /// to date.
        /// </summary>
        protected long m_position;	// for read mode only
        protected long m_length;	// for read mode only
        protected int m_segmentIndex;
        protected int m_segmentPosition;
        protected WebSocketMessageType m_messageType;

        /// <summary>
        /// Link to the next stream in a chain of pending sends.
        /// </summary>
        internal SegmentedStream Next;
        /// <summary>
        /// Completed when the peer acknowledges the write; the comment above describes how waiting
        /// on it orders reads and writes.
        /// </summary>
        internal TaskCompletionSource<object> AckedTcs;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal long GetLength() => m_length;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal ArraySegment<byte>[] GetSegments() => m_segments;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal WebSocketMessageType GetMessageType() => m_messageType;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void Cleanup()
        {
            // The atomic swap makes sure only one caller returns the pooled segments, so calling
            // Cleanup twice, or from two threads, cannot release a segment twice.
            var segments = Interlocked.Exchange(ref m_segments, null);
            if (segments == null)
                return;
            
            // handle single segment to avoid unnecessary loop preparation
            if (m_segmentsCount == 1)
            {
                ArraySegmentPool.Release(ref segments[0]);
            }
            else
            {
                CleanupMultiple(segments);
            }
        }

        private void CleanupMultiple(ArraySegment<byte>[] segments)
        {
            // Walks from the last used index down to zero; this assumes m_segmentsCount is at
            // least 1, because a count of 0 would start at index -1.
            var i = m_segmentsCount - 1; // cleanup in reverse can have potentially better memory performance
            while (true)
            {
                ArraySegmentPool.Release(ref segments[i]);
                if (i == 0)
                    break;
                i--;
            }
        }
    }
}
