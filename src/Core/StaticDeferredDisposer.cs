namespace Obrotro.Networking.WebSocket.Core
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    using Obrotro.Networking.WebSocket.Tracing;

    /// <summary>
    /// Disposes objects a little later, so that pending operations on them can finish first.
    /// Objects that are not <see cref="IDisposable"/> are dropped.
    /// </summary>
    public sealed class StaticDeferredDisposer
    {
        private static readonly TimeSpan s_delay = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Pending objects with their due time, oldest first; also the lock.
        /// </summary>
        private readonly Queue<(DateTime Due, object Obj)> m_pending = new Queue<(DateTime, object)>();
        private readonly Timer m_timer;
        private bool m_stopped;

        public static StaticDeferredDisposer Instance { get; } = new StaticDeferredDisposer();

        private StaticDeferredDisposer()
        {
            m_timer = new Timer(_ => Flush(false, false));
        }

        /// <summary>
        /// Disposes obj after a delay; at once while stopped. Null is ignored.
        /// </summary>
        public void Add(object obj)
        {
            if (obj == null)
                return;

            lock (m_pending)
            {
                if (!m_stopped)
                {
                    m_pending.Enqueue((DateTime.UtcNow + s_delay, obj));
                    if (m_pending.Count == 1)
                        m_timer.Change(s_delay, Timeout.InfiniteTimeSpan);
                    return;
                }
            }

            Dispose(obj);
        }

        /// <summary>
        /// Takes obj out of the variable, then disposes it as <see cref="Add"/> does.
        /// </summary>
        public void AddAndNull<T>(ref T obj) where T : class
        {
            Add(Interlocked.Exchange(ref obj, null));
        }

        /// <summary>
        /// Disposes every pending object before returning; until <see cref="Resume"/>, added
        /// objects are disposed at once. When lazy, each pending object still gets its full
        /// delay first.
        /// </summary>
        public void Stop(bool lazy)
        {
            lock (m_pending)
                m_stopped = true;
            Flush(true, lazy);
        }

        public void Resume()
        {
            lock (m_pending)
                m_stopped = false;
        }

        private void Flush(bool all, bool wait)
        {
            while (true)
            {
                object obj;
                lock (m_pending)
                {
                    if (m_pending.Count == 0)
                        return;

                    var dueIn = m_pending.Peek().Due - DateTime.UtcNow;
                    if (dueIn > TimeSpan.Zero && !all)
                    {
                        m_timer.Change(dueIn, Timeout.InfiniteTimeSpan);
                        return;
                    }

                    if (dueIn > TimeSpan.Zero && wait)
                    {
                        Monitor.Wait(m_pending, dueIn);
                        continue;
                    }

                    obj = m_pending.Dequeue().Obj;
                }

                Dispose(obj);
            }
        }

        private static void Dispose(object obj)
        {
            try
            {
                (obj as IDisposable)?.Dispose();
            }
            catch (Exception e)
            {
                Log.Core.TraceError("StaticDeferredDisposer - Dispose failed: {0}", e);
            }
        }
    }
}
