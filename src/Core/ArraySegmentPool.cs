using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// ArraySegmentPool settings namespace
    /// </summary>
    /// <remarks>
    /// Changed settings only apply to the pool created in the
    /// static ctor of <see cref="ArraySegmentPool"/>.
    /// 
    /// Changing settings after the pool has been created throws
    /// an <see cref="InvalidOperationException"/>.
    /// </remarks>
    public static class ArraySegmentPoolSettings
    {
        /// <summary>
        /// Set once when the pool's static constructor runs; after that the size settings are
        /// frozen.
        /// </summary>
        internal static bool s_inUse = false;

        /// <summary>
        /// Default byte size of each segment (4096)
        /// </summary>
        public static int DefaultSegmentByteSize
        {
            get
            {
                return 4096;
            }
        }

        /// <summary>
        /// Least alloed segment byte size (32)
        /// </summary>
        public static int LowestSegmentByteSize
        {
            get
            {
                return 32;
            }
        }


        /// <summary>
        /// Segment byte size of each instance (4096)
        /// </summary>
        /// <exception cref="InvalidOperationException">if the pool has been allocated an instance</exception>
        /// <exception cref="ArgumentOutOfRangeException"><see cref="LowestSegmentByteSize"/> is larger than the value</exception>
        public static int SegmentByteSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return s_segmentByteSize;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                lock (s_sync)
                {
                    // Checked under the same lock the pool constructor takes, so a setting cannot
                    // change while the pool is being sized.
                    if (s_inUse)
                        throw new InvalidOperationException($"{nameof(SegmentByteSize)} can only be changed once before using ArraySegmentPool.");
                    if (value < LowestSegmentByteSize)
                        throw new ArgumentOutOfRangeException(nameof(value));

                    s_segmentByteSize = value;
                }
            }
        }

        /// <summary>
        /// Default segment count (1024)
        /// </summary>
        public static int DefaultSegmentsCount
        {
            get
            {
                return 1024;
            }
        }

        /// <summary>
        /// Lowest allowed segment count (0)
        /// </summary>
        public static int LowestSegmentsCount
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Segment count (1024)
        /// </summary>
        /// <exception cref="InvalidOperationException">if the pool has been allocated an instance</exception>
        /// <exception cref="ArgumentOutOfRangeException"><see cref="LowestSegmentsCount"/> is larger than the value</exception>
        public static int SegmentsCount
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return s_segmentsCount;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                lock (s_sync)
                {
                    if (s_inUse)
                        throw new InvalidOperationException($"{nameof(SegmentsCount)} can only be changed once before using ArraySegmentPool.");
                    // Zero is allowed: then every Acquire allocates a separate array outside the
                    // pool.
                    if (value < LowestSegmentsCount)
                        throw new ArgumentOutOfRangeException(nameof(value));

                    s_segmentsCount = value;
                }
            }
        }

        // Locking object for this namespace.
        internal static object s_sync
        {
            get
            {
                // Locks on the Type object, which any code in the process could also lock.
                return typeof(ArraySegmentPoolSettings);
            }
        }
        internal static int s_segmentByteSize = DefaultSegmentByteSize;
        internal static int s_segmentsCount = DefaultSegmentsCount;
    }

    /// <summary>
    /// A pool of memory resource that could be shared between objects to reduce
    /// GC allocations of byte[] instances to zero
    /// </summary>
    public static class ArraySegmentPool
    {
        static ArraySegmentPool()
        {
            EmptyArraySegment = new ArraySegment<byte>(Array.Empty<byte>());
            lock (ArraySegmentPoolSettings.s_sync)
            {
                // With the defaults, one block of 1024 * 4096 = 4,194,304 bytes is allocated, and
                // the whole size is fixed at this point.
                s_bytesBlock = new byte[ArraySegmentPoolSettings.s_segmentsCount * ArraySegmentPoolSettings.s_segmentByteSize];
                s_freeOffsets = new ConcurrentBag<int>();

                // Process instance buffers
                for (var i = 0; i < ArraySegmentPoolSettings.s_segmentsCount; i++)
                {
                    // Offsets are multiples of the segment size, for example 0, 4096, 8192, so
                    // segments never overlap.
                    s_freeOffsets.Add(i * ArraySegmentPoolSettings.s_segmentByteSize);
                }

                // Later attempts to change the settings throw from this point on.
                ArraySegmentPoolSettings.s_inUse = true;
            }
        }

        /// <summary>
        /// Empty instance of an ArraySegment
        /// </summary>
        public static readonly ArraySegment<byte> EmptyArraySegment;

        /// <summary>
        /// A queue of free offsets available in the pooled array
        /// </summary>
        private static readonly ConcurrentBag<int> s_freeOffsets;

        /// <summary>
        /// A pooled array shared across buffer instances for minimum GC overhead
        /// </summary>
        private static readonly byte[] s_bytesBlock;

        /// <summary>
        /// Gets the number of available segments currently in the pool.
        /// </summary>
        public static int AvailableSegments
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => s_freeOffsets.Count;
        }

        /// <summary>
        /// Acquire a new segment offset
        /// </summary>
        /// <param name="segment">segment to acquire</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Acquire(out ArraySegment<byte> segment)
        {
            // Fast indicator if we have an offset ready
            if (s_freeOffsets.TryTake(out var freeOffset))
            {
                // We have an offset, allocate a segment
                segment = new ArraySegment<byte>(s_bytesBlock, freeOffset, ArraySegmentPoolSettings.s_segmentByteSize);
            }
            else
            {
                // This segment is not a part of the pool, create a new one
                segment = new ArraySegment<byte>(new byte[ArraySegmentPoolSettings.s_segmentByteSize]);
            }
        }

        /// <summary>
        /// Releases a segment that has been previously acquired
        /// </summary>
        /// <param name="segment">the segment to release</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Release(ref ArraySegment<byte> segment)
        {
            // Check if this segment comes from my pool.
            if (s_bytesBlock == segment.Array)
            {
                // This came from my pool, release it.
                s_freeOffsets.Add(segment.Offset);
            }
        }

        /// <summary>
        /// Returns true if the given array is the block of this pool.
        /// </summary>
        /// <param name="array">the array to check</param>
        /// <returns>true if the given array is used by the pool</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsBlock(byte[] array)
        {
            return s_bytesBlock == array;
        }
    }
}
