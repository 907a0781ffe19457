/*
 * A write-only, seekable stream that holds a WebSocket message in fixed-size segments taken from
 * ArraySegmentPool. It grows by adding whole segments and never copies existing data into a larger
 * buffer. An absolute position is mirrored by a segment index and an offset inside that segment,
 * and the Position setter, Seek, Write, WriteByte and SetLength keep the two in step. After
 * writing, Seal shortens the current segment to the bytes actually written, so the segment array
 * describes the payload exactly. The message type chosen at construction stays with the data.
 */
using Obrotro.Diagnostics.Tracing;
using System;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// This class solves segmented frame data to be memory efficient.
    /// </summary>
    internal class SendStream : SegmentedStream
    {
        /// <summary>
        /// Bytes available across all acquired segments, a whole number of segments once UpCapacity
        /// has run. The blob and caller-segment constructors leave it at zero, so the first write
        /// that extends the length calls UpCapacity.
        /// </summary>
        private long m_capacity;

        #region Stream

        public override bool CanRead => false;

        public override bool CanSeek => true;

        public override bool CanWrite => true;

        public override long Length => m_length;

        public override long Position
        {
            get { return m_position; }
            set
            {
                m_position = value;
                // Splits the absolute position into segment and offset. With a segment size of
                // 100, position 250 gives segment 2, offset 50.
                m_segmentIndex = (int)(m_position / ArraySegmentPoolSettings.SegmentByteSize);
                m_segmentPosition = (int)(m_position % ArraySegmentPoolSettings.SegmentByteSize);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public SendStream(byte[] blob)
        {
            m_messageType = WebSocketMessageType.Binary;
            // Position and length stay zero, but the segment offset is set to the blob length, so
            // Seal() keeps the whole blob as the segment.
            m_segmentPosition = blob.Length;
            m_segments = new[] { new ArraySegment<byte>(blob) };
            m_segmentsCount = 1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public SendStream(byte[] blob, WebSocketMessageType messageType)
        {
            m_messageType = messageType;
            m_segmentPosition = blob.Length;
            m_segments = new[] { new ArraySegment<byte>(blob) };
            m_segmentsCount = 1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public SendStream()
        {
            m_messageType = WebSocketMessageType.Binary;
            // One pooled segment is acquired up front, so capacity starts at exactly one segment.
            m_capacity = ArraySegmentPoolSettings.SegmentByteSize;
            m_segments = new ArraySegment<byte>[1];
            m_segmentsCount = 1;
            ArraySegmentPool.Acquire(out m_segments[0]);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public SendStream(WebSocketMessageType messageType)
        {
            m_messageType = messageType;
            m_capacity = ArraySegmentPoolSettings.SegmentByteSize;
            m_segments = new ArraySegment<byte>[1];
            m_segmentsCount = 1;
            ArraySegmentPool.Acquire(out m_segments[0]);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public SendStream(WebSocketMessageType messageType, ArraySegment<byte>[] segments)
        {
            m_messageType = messageType;
            m_segments = segments;
            // The caller's segments are used as they are, and capacity stays zero.
            m_segmentsCount = segments.Length;
        }

        /// <summary>
        /// Nothing to do, because data stays in the segments until they are handed on.
        /// </summary>
        public override void Flush()
        {
        }


        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotImplementedException("Write only stream.");
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long seekTo;
            switch (origin)
            {
                case SeekOrigin.Current:
                    seekTo = m_position + offset;
                    break;
                case SeekOrigin.Begin:
                    seekTo = offset;
                    break;
                case SeekOrigin.End:
                    seekTo = m_length + offset;
                    break;
                default:
                    throw new ArgumentException("Invalid SeekOrigin value.", "origin");
            }

            // Seeking past the end is allowed. Length changes only when a later write reaches past
            // it.
            m_segmentIndex = (int)(seekTo / ArraySegmentPoolSettings.SegmentByteSize);
            m_segmentPosition = (int)(seekTo % ArraySegmentPoolSettings.SegmentByteSize);
            m_position = seekTo;

            return seekTo;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Growth happens before any copying, so every segment this write touches already
            // exists. A sum that overflows turns negative, skips the first branch and throws
            // below.
            long newPosition = m_position + count;

            if (newPosition > m_length)
            {
                if (newPosition > m_capacity)
                {
                    UpCapacity(newPosition);
                }

                m_length = newPosition;
            }
            else if (newPosition < 0)
            {
                throw new IOException("Stream is too long");
            }

            while (count > 0)
            {
                // Room left in the current segment. With a segment size of 100 and offset 90, a
                // 25-byte write copies 10 bytes here, moves to the next segment, then copies 15
                // and stops at offset 15.
                int blockSize = ArraySegmentPoolSettings.SegmentByteSize - m_segmentPosition;

                if (count <= blockSize)
                {
                    Buffer.BlockCopy(buffer, offset, m_segments[m_segmentIndex].Array, m_segments[m_segmentIndex].Offset + m_segmentPosition, count);
                    m_segmentPosition += count;

                    // A write ending exactly at a segment's end already points at the next
                    // segment. That segment is acquired by the next write that extends the length.
                    if (m_segmentPosition == ArraySegmentPoolSettings.SegmentByteSize)
                    {
                        // Segment end reached. Move to the next one.
                        ++m_segmentIndex;
                        m_segmentPosition = 0;
                    }

                    break;
                }

                Buffer.BlockCopy(buffer, offset, m_segments[m_segmentIndex].Array, m_segments[m_segmentIndex].Offset + m_segmentPosition, blockSize);
                offset += blockSize;
                m_segmentPosition += blockSize;

                if (m_segmentPosition == ArraySegmentPoolSettings.SegmentByteSize)
                {
                    // Segment end reached. Move to the next one.
                    ++m_segmentIndex;
                    m_segmentPosition = 0;
                }

                count -= blockSize;
            }

            m_position = newPosition;
        }

        public override void WriteByte(byte value)
        {
            long newPosition = m_position + 1;

            if (newPosition > m_length)
            {
                if (newPosition > m_capacity)
                {
                    UpCapacity(newPosition);
                }

                m_length = newPosition;
            }
            else if (newPosition < 0)
            {
                throw new IOException("Stream is too long");
            }

            // The position check above has already made sure this segment exists before the byte
            // is stored.
            m_segments[m_segmentIndex].Array[m_segments[m_segmentIndex].Offset + m_segmentPosition] = value;
            if (++m_segmentPosition == ArraySegmentPoolSettings.SegmentByteSize)
            {
                // Segment end reached. Move to the next one.
                ++m_segmentIndex;
                m_segmentPosition = 0;
            }

            m_position = newPosition;
        }

        public override void SetLength(long value)
        {
            long lengthValue = value;
            // Above capacity, only segments are added. Below it, a growing length zeroes the gap,
            // because bytes past the length can still hold data from before a shrink.
            if (value > m_capacity)
            {
                UpCapacity(lengthValue);
            }
            else if (lengthValue > m_length)
            {
                // With a segment size of 100, growing from 150 to 320 clears 50 bytes in segment
                // 1, all 100 of segment 2, and 20 of segment 3.
                long intervalLength = lengthValue - m_length;
                int segmentIndex = (int)(m_length / ArraySegmentPoolSettings.SegmentByteSize);
                int segmentPosition = (int)(m_length % ArraySegmentPoolSettings.SegmentByteSize);

                if (intervalLength > 0)
                {
                    int blockSizeToSegmentEnd = ArraySegmentPoolSettings.SegmentByteSize - segmentPosition;

                    if (intervalLength <= blockSizeToSegmentEnd)
                    {
                        Array.Clear(m_segments[segmentIndex].Array, m_segments[segmentIndex].Offset + segmentPosition, (int)intervalLength);
                    }
                    else
                    {
                        Array.Clear(m_segments[segmentIndex].Array, m_segments[segmentIndex].Offset + segmentPosition, blockSizeToSegmentEnd);
                        intervalLength -= blockSizeToSegmentEnd;
                        if (intervalLength > 0)
                        {
                            ++segmentIndex;

                            while (true)
                            {
                                if (intervalLength <= ArraySegmentPoolSettings.SegmentByteSize)
                                {
                                    Array.Clear(m_segments[segmentIndex].Array, m_segments[segmentIndex].Offset, (int)intervalLength);
                                    break;
                                }

                                Array.Clear(m_segments[segmentIndex].Array, m_segments[segmentIndex].Offset, ArraySegmentPoolSettings.SegmentByteSize);

                                ++segmentIndex;
                                intervalLength -= ArraySegmentPoolSettings.SegmentByteSize;

                                if (intervalLength <= 0)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // Length is set in every case, and the position is only adjusted when it now lies past
            // the end.
            m_length = lengthValue;

            // Shrinking clamps position and recomputes segment index/offset.
            if (m_position > lengthValue)
            {
                Position = lengthValue;
            }
        }

        #endregion

        private void UpCapacity(long capacity)
        {
            // Rounds up to whole segments. A capacity of 250 with a segment size of 100 needs 3
            // segments and sets capacity to 300.
            int requiredSegmentsCount = (int)(capacity / ArraySegmentPoolSettings.SegmentByteSize);
            if (capacity % ArraySegmentPoolSettings.SegmentByteSize > 0)
            {
                ++requiredSegmentsCount;
            }

            m_capacity = requiredSegmentsCount * ArraySegmentPoolSettings.SegmentByteSize;
            var newSegments = new ArraySegment<byte>[requiredSegmentsCount];
            // Only slots past the current array are filled from the pool. The copy below then
            // moves the existing segments into the lower slots.
            for (int i = m_segments.Length; i < requiredSegmentsCount; ++i)
            {
                ArraySegmentPool.Acquire(out newSegments[i]);
            }

            Array.Copy(m_segments, newSegments, m_segmentsCount);
            m_segmentsCount = requiredSegmentsCount;
            m_segments = newSegments;
        }

        protected sealed override void Dispose(bool disposing)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetStartingPosition(int position)
        {
            // The same number becomes the absolute position, the length and the offset in the
            // current segment. These agree only while the current segment is the first one.
            m_position = m_length = m_segmentPosition = position;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Seal(int position)
        {
            // Sets the final length and then shortens the current segment's Count to it, in the
            // same way as Seal().
            m_position = m_length = m_segmentPosition = position;

            if (m_segmentIndex < m_segmentsCount)
            {
                m_segments[m_segmentIndex] = new ArraySegment<byte>(m_segments[m_segmentIndex].Array,
                    m_segments[m_segmentIndex].Offset, m_segmentPosition);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Seal()
        {
            // When writing ended exactly on a segment boundary, the index can equal the segment
            // count, and the guard prevents indexing past the array.
            if (m_segmentIndex < m_segmentsCount)
            {
                m_segments[m_segmentIndex] = new ArraySegment<byte>(m_segments[m_segmentIndex].Array,
                    m_segments[m_segmentIndex].Offset, m_segmentPosition);
            }
        }

        public override string ToString()
        {
            // Diagnostic text with capacity, length, position and segment cursor, formatted
            // invariantly.
            return string.Format(CultureInfo.InvariantCulture,
                "SendStream({0}) : [Capacity={1}, Length={2}, Position={3}, SegmentsCount={4}, SegmentIndex={5}, SegmentPosition={6}]",
                GetHashCode(), m_capacity, m_length, m_position, m_segmentsCount, m_segmentIndex, m_segmentPosition);
        }
    }
}
