namespace Obrotro.Networking.WebSocket.Core
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    using Obrotro.Networking.WebSocket.Tracing;

    /// <summary>
    /// Runs work on the CLR thread pool after a delay. Each scheduled item has its own one-shot
    /// timer and can be cancelled until it runs.
    /// </summary>
    public sealed class StaticThreadPoolDeferredScheduler
    {
        public static StaticThreadPoolDeferredScheduler Instance { get; } = new StaticThreadPoolDeferredScheduler();

        private StaticThreadPoolDeferredScheduler()
        {
        }

        /// <summary>
        /// Returns a task that completes after the delay, or ends cancelled by
        /// <see cref="TryCancel(Task)"/>. Its AsyncState is its <see cref="IDeferredSchedulerWorkItem"/>.
        /// </summary>
        public Task Delay(TimeSpan delay)
        {
            var workItem = new WorkItem(null, null);
            workItem.Completion = new TaskCompletionSource<object>(workItem, TaskCreationOptions.RunContinuationsAsynchronously);
            workItem.Start(delay);
            return workItem.Completion.Task;
        }

        /// <summary>
        /// Calls callback(state) on the thread pool after the delay, unless cancelled before.
        /// </summary>
        public IDeferredSchedulerWorkItem ScheduleIn(TimeSpan delay, Action<object> callback, object state = null)
        {
            var workItem = new WorkItem(callback, state);
            workItem.Start(delay);
            return workItem;
        }

        /// <summary>
        /// Cancels a task returned by <see cref="Delay"/>; false when it is null, already done or
        /// not from Delay.
        /// </summary>
        public bool TryCancel(Task delayTask)
        {
            return TryCancel(delayTask?.AsyncState as IDeferredSchedulerWorkItem);
        }

        /// <summary>
        /// Cancels scheduled work; false when it is null or has already run or been cancelled.
        /// </summary>
        public bool TryCancel(IDeferredSchedulerWorkItem workItem)
        {
            return workItem is WorkItem item && item.Cancel();
        }

        private sealed class WorkItem : IDeferredSchedulerWorkItem
        {
            private readonly Action<object> m_callback;
            private readonly object m_state;
            private Timer m_timer;
            private int m_done;

            /// <summary>
            /// Set for a <see cref="Delay"/> item, which completes this instead of calling back.
            /// </summary>
            internal TaskCompletionSource<object> Completion;

            public DateTime StartTime { get; private set; }

            internal WorkItem(Action<object> callback, object state)
            {
                m_callback = callback;
                m_state = state;
            }

            internal void Start(TimeSpan delay)
            {
                if (delay < TimeSpan.Zero && delay != Timeout.InfiniteTimeSpan)
                    delay = TimeSpan.Zero;
                StartTime = DateTime.UtcNow + delay;
                // Armed only after the field is set, so Fire always finds the timer.
                m_timer = new Timer(s => ((WorkItem)s).Fire(), this, Timeout.Infinite, Timeout.Infinite);
                m_timer.Change(delay, Timeout.InfiniteTimeSpan);
            }

            internal bool Cancel()
            {
                if (Interlocked.Exchange(ref m_done, 1) != 0)
                    return false;
                m_timer.Dispose();
                Completion?.TrySetCanceled();
                return true;
            }

            private void Fire()
            {
                if (Interlocked.Exchange(ref m_done, 1) != 0)
                    return;
                m_timer.Dispose();
                if (Completion != null)
                {
                    Completion.TrySetResult(null);
                    return;
                }

                try
                {
                    m_callback(m_state);
                }
                catch (Exception e)
                {
                    Log.Core.TraceError("StaticThreadPoolDeferredScheduler - Callback failed: {0}", e);
                }
            }
        }
    }
}
