namespace Obrotro.Networking.WebSocket.Core
{
    using System;
    using System.IO;
    using System.Net.WebSockets;
    using System.Threading;
    using System.Threading.Tasks;

    using Obrotro.Networking.WebSocket.Rpc;

    /// <summary>
    /// The read side of <see cref="SendStream"/>: a read-only, seekable stream over the segments
    /// of one received message. Each segment holds only the bytes received into it, so segments
    /// may be shorter than the pool's segment size.
    /// </summary>
    internal sealed class ReceiveStream : SegmentedStream
    {
        /// <summary>
        /// Set by a handler that keeps the stream beyond DatagramReceived; the receive pump then
        /// leaves the segments to it, and the handler must call Cleanup().
        /// </summary>
        internal bool IsSegmentsOwner { get; set; }

        private static unsafe int GatewayHeaderSize => sizeof(GatewayHeader);

        public override bool CanRead => true;

        public override bool CanSeek => true;

        public override bool CanWrite => false;

        public override long Length => m_length;

        public override long Position
        {
            get { return m_position; }
            set
            {
                m_position = value;
                m_segmentIndex = 0;
                while (m_segmentIndex < m_segmentsCount && value > m_segments[m_segmentIndex].Count)
                    value -= m_segments[m_segmentIndex++].Count;
                m_segmentPosition = (int)value;
            }
        }

        /// <summary>
        /// Starts reading a new message. The array may be longer than segmentsCount.
        /// </summary>
        internal void Init(ArraySegment<byte>[] segments, int segmentsCount, long length, WebSocketMessageType messageType)
        {
            m_segments = segments;
            m_segmentsCount = segmentsCount;
            m_length = length;
            m_messageType = messageType;
            Position = 0;
        }

        internal long GetPosition() => m_position;

        /// <summary>
        /// The first byte of the message (-1 when empty); the position does not change.
        /// </summary>
        internal int PeekFirstByte()
        {
            var position = m_position;
            Position = 0;
            var value = ReadByte();
            Position = position;
            return value;
        }

        /// <summary>
        /// Skips a direct frame's header: 00 00 and the message type short.
        /// </summary>
        internal void PositionAfterTwoShorts() => Position = 4;

        /// <summary>
        /// Skips a gateway frame's header: a nonzero short, the GatewayHeader and the message type
        /// short.
        /// </summary>
        internal void PositionAfterGatewayHeader() => Position = 2 + GatewayHeaderSize + 2;

        /// <summary>
        /// Reads the GatewayHeader that follows the first short, plus a copy of the message type
        /// short after it; the position ends after the header, before the type short.
        /// </summary>
        internal byte[] ReadGatewayHeader()
        {
            var bytes = new byte[GatewayHeaderSize + 2];
            Position = 2;
            Read(bytes, 0, bytes.Length);
            Position = 2 + GatewayHeaderSize;
            return bytes;
        }

        /// <summary>
        /// Writes a (rewritten) GatewayHeader back into the message, then turns it into a send
        /// stream as <see cref="ReuseForSend"/> does.
        /// </summary>
        internal void WriteGatewayHeaderAndReuseForSend(byte[] headerBytes)
        {
            Position = 2;
            Copy(headerBytes, 0, GatewayHeaderSize, true);
            ReuseForSend();
        }

        /// <summary>
        /// Turns the received message into a stream to send as is: takes the segments from the
        /// receive pump, rewinds, and trims the array to the used segments, because the send path
        /// sends every element.
        /// </summary>
        internal void ReuseForSend()
        {
            IsSegmentsOwner = true;
            if (m_segments.Length != m_segmentsCount)
                Array.Resize(ref m_segments, m_segmentsCount);
            Position = 0;
        }

        /// <summary>
        /// Writes the rest of the message to destination; false when nothing was left to copy.
        /// </summary>
        internal bool CopySegmentsTo(Stream destination)
        {
            var copied = m_position < m_length;
            for (; m_segmentIndex < m_segmentsCount; m_segmentIndex++, m_segmentPosition = 0)
            {
                var segment = m_segments[m_segmentIndex];
                destination.Write(segment.Array, segment.Offset + m_segmentPosition, segment.Count - m_segmentPosition);
            }
            m_position = m_length;
            return copied;
        }

        /// <inheritdoc cref="CopySegmentsTo"/>
        internal async Task<bool> CopySegmentsToAsync(Stream destination, CancellationToken cancellationToken)
        {
            var copied = m_position < m_length;
            for (; m_segmentIndex < m_segmentsCount; m_segmentIndex++, m_segmentPosition = 0)
            {
                var segment = m_segments[m_segmentIndex];
                await destination.WriteAsync(segment.Array, segment.Offset + m_segmentPosition, segment.Count - m_segmentPosition, cancellationToken).ConfigureAwait(false);
            }
            m_position = m_length;
            return copied;
        }

        public override int Read(byte[] buffer, int offset, int count) => Copy(buffer, offset, count, false);

        public override int ReadByte()
        {
            for (; m_segmentIndex < m_segmentsCount; m_segmentIndex++, m_segmentPosition = 0)
            {
                var segment = m_segments[m_segmentIndex];
                if (m_segmentPosition < segment.Count)
                {
                    m_position++;
                    return segment.Array[segment.Offset + m_segmentPosition++];
                }
            }
            return -1;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return Position = offset + (origin == SeekOrigin.Begin ? 0 : origin == SeekOrigin.Current ? m_position : m_length);
        }

        public override void Flush()
        {
        }

        public override void SetLength(long value) => throw new NotSupportedException("Read only stream.");

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException("Read only stream.");

        /// <summary>
        /// Copies count bytes between buffer and the segments at the current position, from the
        /// segments unless toSegments; returns the bytes copied and advances the position.
        /// </summary>
        private int Copy(byte[] buffer, int offset, int count, bool toSegments)
        {
            var done = 0;
            while (done < count && m_segmentIndex < m_segmentsCount)
            {
                var segment = m_segments[m_segmentIndex];
                var n = Math.Min(count - done, segment.Count - m_segmentPosition);
                if (toSegments)
                    Buffer.BlockCopy(buffer, offset + done, segment.Array, segment.Offset + m_segmentPosition, n);
                else
                    Buffer.BlockCopy(segment.Array, segment.Offset + m_segmentPosition, buffer, offset + done, n);
                done += n;
                m_segmentPosition += n;
                if (m_segmentPosition == segment.Count)
                {
                    m_segmentIndex++;
                    m_segmentPosition = 0;
                }
            }
            m_position += done;
            return done;
        }
    }
}
