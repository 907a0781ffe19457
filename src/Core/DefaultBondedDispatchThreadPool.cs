namespace Obrotro.Networking.WebSocket.Core
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Obrotro.Networking.WebSocket.Tracing;

    /// <summary>
    /// A pool of dedicated threads that runs at most maxConcurrency dispatches at once. Threads are
    /// created when work arrives and every thread is busy; a thread leaves after maxIdleTime
    /// without work, or as soon as it is idle once the last reference is released. The pool is
    /// also the TaskScheduler that runs tasks on these threads.
    /// </summary>
    public sealed class DefaultBondedDispatchThreadPool : TaskScheduler, IDispatchThreadPool, IRefCountedDisposable
    {
        private static readonly ConcurrentDictionary<(int, TimeSpan), DefaultBondedDispatchThreadPool> s_instances = new ConcurrentDictionary<(int, TimeSpan), DefaultBondedDispatchThreadPool>();

        [ThreadStatic]
        private static DefaultBondedDispatchThreadPool t_current;

        /// <summary>
        /// Holds IDispatchThreadPoolTargets and Tasks; also the lock of all counters below.
        /// </summary>
        private readonly Queue<object> m_queue = new Queue<object>();
        private readonly int m_maxConcurrency;
        private readonly TimeSpan m_maxIdleTime;
        private int m_threads;
        private int m_idleThreads;
        private int m_refCount;
        private bool m_stopped;

        private DefaultBondedDispatchThreadPool(int maxConcurrency, TimeSpan maxIdleTime)
        {
            m_maxConcurrency = maxConcurrency;
            m_maxIdleTime = maxIdleTime;
        }

        /// <summary>
        /// Gets the pool shared by every caller with the same settings.
        /// </summary>
        public static IDispatchThreadPool GetInstance(int maxConcurrency, TimeSpan maxIdleTime)
        {
            return s_instances.GetOrAdd((maxConcurrency, maxIdleTime), key => new DefaultBondedDispatchThreadPool(key.Item1, key.Item2));
        }

        TaskScheduler IDispatchThreadPool.TaskScheduler => this;

        public override int MaximumConcurrencyLevel => m_maxConcurrency;

        public void Enqueue(IDispatchThreadPoolTarget target)
        {
            Post(target);
        }

        public bool Start()
        {
            lock (m_queue)
                m_stopped = false;
            return true;
        }

        public string PrettyPrintThreads()
        {
            lock (m_queue)
                return string.Format(CultureInfo.InvariantCulture, "{0}/{1}", m_threads - m_idleThreads, m_threads);
        }

        public void AddRef()
        {
            Interlocked.Increment(ref m_refCount);
        }

        public void Dispose()
        {
            if (Interlocked.Decrement(ref m_refCount) > 0)
                return;

            // Last reference: idle threads leave now instead of after the idle time.
            lock (m_queue)
            {
                m_stopped = true;
                Monitor.PulseAll(m_queue);
            }
        }

        protected override void QueueTask(Task task)
        {
            Post(task);
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            return t_current == this && TryExecuteTask(task);
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (m_queue)
                return m_queue.OfType<Task>().ToArray();
        }

        private void Post(object item)
        {
            lock (m_queue)
            {
                m_queue.Enqueue(item);
                if (m_idleThreads > 0)
                    Monitor.Pulse(m_queue);

                // A new thread only when the idle ones cannot take all queued work.
                if (m_queue.Count <= m_idleThreads || m_threads >= m_maxConcurrency)
                    return;
                m_threads++;
            }

            new Thread(Work) { IsBackground = true, Name = nameof(DefaultBondedDispatchThreadPool) }.Start();
        }

        private void Work()
        {
            t_current = this;
            while (true)
            {
                object item;
                lock (m_queue)
                {
                    while (m_queue.Count == 0)
                    {
                        m_idleThreads++;
                        var pulsed = !m_stopped && Monitor.Wait(m_queue, m_maxIdleTime);
                        m_idleThreads--;
                        if (!pulsed && m_queue.Count == 0)
                        {
                            m_threads--;
                            return;
                        }
                    }
                    item = m_queue.Dequeue();
                }

                try
                {
                    if (item is Task task)
                        TryExecuteTask(task);
                    else
                        ((IDispatchThreadPoolTarget)item).Dispatch();
                }
                catch (Exception e)
                {
                    Log.Core.TraceError("DefaultBondedDispatchThreadPool.Work - Dispatch failed: {0}", e);
                }
            }
        }
    }
}
