/*
 * Carries a snapshot of a SequencedTimer's state to event handlers; the internal constructor sets
 * every property once, and only ResetDelay can change afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Networking.WebSocket.Core
{
    public class SequencedTimerEventArgs : EventArgs
    {
        internal SequencedTimerEventArgs(SequencedTimer timer, DateTime longIntervalStart, TimeSpan elapsedSinceSequenceStart, TimeSpan nextInterval, bool isLongInterval, TimeSpan maxTimeToNextLongIntervalRun)
        {
            Timer = timer;
            LongIntervalStart = longIntervalStart;
            ElapsedSinceSequenceStart = elapsedSinceSequenceStart;
            NextInterval = nextInterval;
            IsLongInterval = isLongInterval;
            MaxTimeToNextLongIntervalRun = maxTimeToNextLongIntervalRun;
        }

        public SequencedTimer Timer { get; private set; }
        public DateTime LongIntervalStart { get; private set; }
        public TimeSpan ElapsedSinceSequenceStart { get; private set; }
        public TimeSpan NextInterval { get; private set; }
        public TimeSpan MaxTimeToNextLongIntervalRun { get; private set; }
        public bool IsLongInterval { get; private set; }
        /// <summary>
        /// This is the only publicly settable property, so it is the one value a handler can write
        /// back. It starts at TimeSpan.Zero, because the constructor never sets it.
        /// </summary>
        public TimeSpan ResetDelay { get; set; }
    }
}
