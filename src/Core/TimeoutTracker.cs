/*
 * Tracks the time elapsed since construction against a fixed timeout, using a Stopwatch started in
 * the constructor. HaveTime and TimeLeft both compare that timeout with the live elapsed time.
 * MinTimeLeft is a separate non-negative value stored for callers and not used by either. Equality
 * compares the timeouts, the MinTimeLeft values and the current elapsed readings of both
 * stopwatches.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Obrotro.Networking.WebSocket.Core
{
    internal struct TimeoutTracker : IEquatable<TimeoutTracker>
    {
        private readonly TimeSpan m_timeout;
        private TimeSpan m_minTimeLeft;
        private readonly Stopwatch m_stopwatch;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(TimeoutTracker left, TimeoutTracker right) => Equals(left, right);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(TimeoutTracker left, TimeoutTracker right) => !Equals(left, right);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Equals(TimeoutTracker other) => Equals(this, other);

        /// <summary>
        /// Elapsed is read from each stopwatch at the moment of comparison, so the result depends
        /// on when each tracker was started and when the comparison runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Equals(TimeoutTracker left, TimeoutTracker right) =>
            left.m_timeout == right.m_timeout &&
            left.m_minTimeLeft == right.m_minTimeLeft &&
            left.m_stopwatch.Elapsed == right.m_stopwatch.Elapsed;

        public override bool Equals(object obj) => (obj is TimeoutTracker other) && Equals(this, other);

        public override int GetHashCode() => m_timeout.GetHashCode() ^ m_minTimeLeft.GetHashCode() ^ m_stopwatch.GetHashCode();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TimeoutTracker(TimeSpan timeout)
        {
            m_timeout = timeout;
            m_minTimeLeft = TimeSpan.Zero;
            m_stopwatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// True while elapsed time is strictly below the timeout; at exactly the timeout it is
        /// false.
        /// </summary>
        public bool HaveTime
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_timeout > m_stopwatch.Elapsed;
        }

        /// <summary>
        /// Remaining time clamped at zero. With a 5 s timeout, 3.2 s elapsed gives 1.8 s, and 6 s
        /// elapsed gives zero rather than -1 s.
        /// </summary>
        public TimeSpan TimeLeft
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => ((m_timeout - m_stopwatch.Elapsed) is TimeSpan left && left > TimeSpan.Zero) ? left : TimeSpan.Zero;
        }

        public TimeSpan MinTimeLeft
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_minTimeLeft;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // Negative values are refused; zero, the initial value, is allowed.
                if (value < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(value));
                m_minTimeLeft = value;
            }
        }
    }
}
