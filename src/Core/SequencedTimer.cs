using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    ///	Timer that raises its dispatch event on intervals supplied by an <see cref="IIntervalSequencer"/>.
    /// <para>
    ///	Tracks long interval periods and reschedules itself after every dispatch until it is disposed.
    /// </para>
    /// </summary>
    public class SequencedTimer : IDisposable
    {
        private IIntervalSequencer m_intervalSequencer;
        private readonly object ThisLock = new object();
        private Task m_dispatchTask = Task.CompletedTask;
        private readonly TimeSpan m_maxInterval;
        private DateTime m_longIntervalStart;
        private Task m_deferredSchedulerTask;
        private readonly string m_tcms;

        /// <summary>
        /// Creates a <see cref="SequencedTimer"/> instance with a specified interval sequence that does not fire yet.
        /// The <see cref="DispatchAsync"/> event will not fire until <see cref="ScheduleInAsync"/> is called.
        /// </summary>
        /// <param name="intervalSequencer">The interval sequencer that gives the timer its request interval in a sequenced manner.</param>
        /// <param name="tcms">Optional TC point location identifier used for tracing.</param>
        public SequencedTimer(IIntervalSequencer intervalSequencer, string tcms = "")
        {
            if (intervalSequencer == null)
            {
                throw new ArgumentNullException(nameof(intervalSequencer));
            }

            // Captured up front so a fallback interval exists even when the sequencer later throws
            // or has been released.
            m_maxInterval = intervalSequencer.MaxInterval;
            m_intervalSequencer = intervalSequencer;
            m_tcms = tcms ?? string.Empty;
        }

        /// <summary>
        ///	The Dispatch event is raised when the timer expires.
        /// <para>
        /// Note: all event handlers need to return in a timely manner. Long running work should be made into a Task so this method may return quickly.
        /// </para>
        /// </summary>
        /// <seealso cref="Obrotro.Networking.WebSocket.Core.SequencedTimerEventArgs"/>
        public event AsyncEventHandler<SequencedTimerEventArgs> DispatchAsync;

        /// <summary>
        /// Raises the <see cref="DispatchAsync"/> event.
        /// Override this method to change what happens when the timer expires.
        /// <para>
        /// Remember to make sure calling the base method is OK.  If not, hook your code in to the event instead.
        /// </para>
        /// <para>
        /// Note: all event handlers need to return in a timely manner. Long running work should be made into a Task so this method may return quickly.
        /// </para>
        /// </summary>
        /// <param name="eventArgs">The <see cref="SequencedTimerEventArgs"/> instance containing the event data.</param>
        protected virtual async Task OnDispatchAsync(SequencedTimerEventArgs eventArgs)
        {
            using (var wl = Log.Rpc.TraceEntryExit(this.m_tcms))
            {
                // Local copy, so Dispose clearing DispatchAsync between the check and the call
                // cannot leave a null delegate.
                var dispatchAsync = DispatchAsync;
                if (dispatchAsync != null)
                {
                    try
                    {
                        await dispatchAsync.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception exc)
                    {
                        // After Dispose, handler failures are expected teardown noise and are not
                        // logged.
                        if (!IsDisposed)
                        {
                            Log.Rpc.TraceError(this.m_tcms, "SequencedTimer.OnDispatchAsync - Error: {0}", exc);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Enqueues the specified work onto the thread pool and schedules the timer a specified amount of time in the <i>future.</i>
        /// <para>
        /// Any outstanding scheduled work will be cancelled.
        /// </para>
        /// </summary>
        public Task ScheduleInAsync(TimeSpan delayBy, bool restartIntervalSequence = true, bool runAgainIfCurrentlyRunning = true)
        {
            lock (this.ThisLock)
            {
                if (this.IsDisposed)
                {
                    return Task.CompletedTask;
                }

                // attempt to cancel the outstanding task
                if (!StaticThreadPoolDeferredScheduler.Instance.TryCancel(m_deferredSchedulerTask) && m_dispatchTask.Status < TaskStatus.RanToCompletion)
                {
                    // only hookup an additional task when requested while the current one is still active
                    if (runAgainIfCurrentlyRunning)
                    {
                        // The retry runs after the current dispatch finishes, and by then its
                        // finally block has queued its own next run, which the retry tries to
                        // cancel and replace.
                        return m_dispatchTask.ContinueWith(task => this.ScheduleInAsync(delayBy, restartIntervalSequence, runAgainIfCurrentlyRunning), CancellationToken.None, TaskContinuationOptions.AttachedToParent, TaskScheduler.Default).Unwrap();
                    }

                    // The running dispatch will still reschedule itself in its finally block;
                    // nothing new is queued.
                    return m_dispatchTask;
                }

                if (restartIntervalSequence)
                {
                    m_longIntervalStart = DateTime.Now;
                    m_intervalSequencer.Reset();
                }

                m_deferredSchedulerTask = StaticThreadPoolDeferredScheduler.Instance.Delay(delayBy);

                // NotOnCanceled means a cancelled delay never dispatches; the unwrapped task then
                // ends cancelled.
                m_dispatchTask = m_deferredSchedulerTask.ContinueWith(task => this.InternalDispatchAsync(), CancellationToken.None, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default).Unwrap();

                // The cast assumes the scheduler stores its work item as the delay task's state;
                // it is used only for the log line.
                IDeferredSchedulerWorkItem workItem = (IDeferredSchedulerWorkItem)m_deferredSchedulerTask.AsyncState;

                Log.Core.TraceInformation(this.m_tcms, "SequencedTimer.ScheduleInAsync - Next run in {0} (at: {1})", delayBy, workItem.StartTime.ToLocalTime());

                return m_dispatchTask;
            }
        }

        private async Task InternalDispatchAsync()
        {
            using (var wl = Log.Core.TraceEntryExit(this.m_tcms))
            {
                // After Dispose the sequencer is null, so this read throws and the catch exits
                // quietly; any other failure falls back to the maximum captured in the
                // constructor.
                TimeSpan nextInterval;
                try
                {
                    // call MaxInterval as a fence
                    nextInterval = m_intervalSequencer.MaxInterval;
                }
                catch (Exception exc)
                {
                    if (this.IsDisposed)
                    {
                        return;
                    }

                    Log.Core.TraceError(this.m_tcms, "SequencedTimer.InternalDispatchAsync - Error: {0}", exc);

                    nextInterval = m_maxInterval;
                }

                try
                {
                    bool resetIntervalSequencer;

                    lock (this.ThisLock)
                    {
                        // stop scheduling when we are disposed
                        if (this.IsDisposed)
                        {
                            return;
                        }

                        // IsReset is read before GetNext, so it reflects the sequence as it stood
                        // before this step.
                        resetIntervalSequencer = m_intervalSequencer.IsReset;

                        nextInterval = m_intervalSequencer.GetNext();
                    }

                    // Snapshot, because m_longIntervalStart is written outside the lock below, and
                    // the elapsed time and estimate must use one value.
                    DateTime localLongIntervalStart = m_longIntervalStart;

                    DateTime intervalNear = DateTime.Now;

                    TimeSpan elapsed = intervalNear - localLongIntervalStart;

                    // Long when the sequence was just restarted, or when the next delay carries
                    // past MaxInterval since the period start. With MaxInterval 60s, 50s elapsed
                    // and a next step of 15s, 65s ≥ 60s, so it is long.
                    bool isLongInterval = resetIntervalSequencer || (elapsed + nextInterval) >= m_intervalSequencer.MaxInterval;

                    //	estimate the delay until the next long interval
                    TimeSpan maxTimeToNextLongIntervalRun = (localLongIntervalStart + m_intervalSequencer.MaxInterval + m_intervalSequencer.MaxInterval) - intervalNear;

                    // The estimate is start + 2 × MaxInterval - now: start at 0s, MaxInterval 60s,
                    // now 50s gives 70s. On a long run with start at 0s and now 130s it would be
                    // -10s, so it is raised to 60s. It is then rounded up to whole seconds, so
                    // 70.2s becomes 71s.
                    if (isLongInterval)
                    {
                        //	this call tree is a long interval run
                        //	assign new start time...this restarts the long interval period
                        m_longIntervalStart = intervalNear;

                        //	if the expected next long interval run is still too small, just use MaxInterval
                        if (maxTimeToNextLongIntervalRun < m_intervalSequencer.MaxInterval)
                        {
                            maxTimeToNextLongIntervalRun = m_intervalSequencer.MaxInterval;
                        }
                    }

                    //	round up seconds
                    maxTimeToNextLongIntervalRun = TimeSpan.FromSeconds(Math.Ceiling(maxTimeToNextLongIntervalRun.TotalSeconds));

                    Log.Core.TraceVerbose(this.m_tcms, "SequencedTimer.InternalDispatchAsync - LongIntervalStart={0}, Elapsed={1}, NextInterval={2}, IsLongInterval={3}, MaxTimeToNextLongIntervalRun={4}",
                                                                   localLongIntervalStart, elapsed, nextInterval, isLongInterval, maxTimeToNextLongIntervalRun);

                    // For a long run the args carry the new start (now), while Elapsed is still
                    // measured from the previous start.
                    var eventArgs = new SequencedTimerEventArgs(this, m_longIntervalStart, elapsed, nextInterval, isLongInterval, maxTimeToNextLongIntervalRun);

                    await this.OnDispatchAsync(eventArgs).ConfigureAwait(false);
                    
                    //	query the event args to see what the new interval should be
                    if (eventArgs.ResetDelay > TimeSpan.Zero && nextInterval >= m_maxInterval)
                    {
                        // ResetDelay is honoured only once the sequence has reached the
                        // constructor-captured maximum; a smaller step ignores it. The return
                        // still runs the finally block, which schedules with this delay, and the
                        // handler-time adjustment is skipped.
                        nextInterval = eventArgs.ResetDelay;

                        //	reset sequence timer
                        m_intervalSequencer.Reset();

                        Log.Core.TraceVerbose(this.m_tcms, "SequencedTimer.InternalDispatchAsync - Delay reset sequence timer NextInterval={0}", nextInterval);

                        //	now skip the delay calculation
                        return;
                    }

                    if (isLongInterval)
                    {
                        //	our "delay" is a combination of OnDispatch processing time and our next run delay
                        TimeSpan sizeableDelay = (DateTime.Now - intervalNear);
                        // Only long runs subtract handler time, which keeps them anchored to
                        // intervalNear. A 60s step with a 5s handler gives 55s; a 70s handler
                        // clamps to zero.
                        nextInterval -= sizeableDelay;

                        //	if our next interval is expired...just reset to 0
                        if (nextInterval < TimeSpan.Zero)
                        {
                            nextInterval = TimeSpan.Zero;
                        }

                        Log.Core.TraceVerbose(this.m_tcms, "SequencedTimer.InternalDispatchAsync - Adjusted NextInterval={0}", nextInterval);
                    }
                }
                catch (Exception exc)
                {
                    // If GetNext or a handler throws, nextInterval keeps its last value (the
                    // maximum if GetNext failed), and the finally block still schedules the next
                    // run.
                    if (!this.IsDisposed)
                    {
                        Log.Core.TraceError(this.m_tcms, "SequencedTimer.InternalDispatchAsync - Error: {0}", exc);
                    }
                }
                finally
                {
                    // Rescheduling under the lock keeps Dispose from landing between the disposed
                    // check and the new assignments, since Dispose cancels m_deferredSchedulerTask
                    // under the same lock.
                    lock (this.ThisLock)
                    {
                        if (!this.IsDisposed)
                        {
                            // enqueue next dispatch
                            m_deferredSchedulerTask = StaticThreadPoolDeferredScheduler.Instance.Delay(nextInterval);

                            m_dispatchTask = m_deferredSchedulerTask.ContinueWith(task1 => this.InternalDispatchAsync(), CancellationToken.None, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default).Unwrap();

                            IDeferredSchedulerWorkItem workItem = (IDeferredSchedulerWorkItem)m_deferredSchedulerTask.AsyncState;

                            Log.Core.TraceInformation(this.m_tcms, "SequencedTimer.InternalDispatchAsync - Next run in {0} (at: {1})", nextInterval, workItem.StartTime.ToLocalTime());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is disposed.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is disposed; otherwise, <c>false</c>.
        /// </value>
        public virtual bool IsDisposed => m_intervalSequencer == null;

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.Dispose(true);
            }
            finally
            {
                // In a finally block, so the finalizer is suppressed even when Dispose throws.
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Destroys the <see cref="SequencedTimer"/> instance.
        /// </summary>
        ~SequencedTimer()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Dispose the object.
        /// </summary>
        /// <remarks>
        /// This method sets the obj reference to null after disposing it to prevent any threads that did not acquire
        /// the write lock but proceeded to access it post the dispose call from working on that object.
        /// </remarks>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            //	Cancel the work item and stop

            lock (this.ThisLock)
            {
                // interval sequencer can be null for custom sequencers...
                if (m_intervalSequencer != null)
                {
                    var disposable = m_intervalSequencer as IDisposable;
                    if (disposable != null)
                    {
                        try
                        {
                            disposable.Dispose();
                        }
                        catch (Exception exc)
                        {
                            Log.Rpc.TraceError(this.m_tcms, "SequencedTimer.Dispose - Error: {0}", exc);
                        }
                    }

                    // Nulling the sequencer is what marks the timer disposed; in-flight dispatches
                    // check this and stop rescheduling.
                    m_intervalSequencer = null;
                }

                // if there is a scheduled task, cancel it
                try
                {
                    if (m_deferredSchedulerTask != null)
                    {
                        StaticThreadPoolDeferredScheduler.Instance.TryCancel(m_deferredSchedulerTask);

                        if (m_dispatchTask.Status == TaskStatus.Running)
                        {
                            try
                            {
                                m_dispatchTask.ConfigureAwait(false).GetAwaiter().GetResult();
                            }
                            catch (Exception exc)
                            {
                                Log.Rpc.TraceError(this.m_tcms, "SequencedTimer.Dispose - Error: {0}", exc);
                            }
                        }

                    }
                }
                catch (Exception exc)
                {
                    Log.Core.TraceError(this.m_tcms, "SequencedTimer.Dispose - Error: {0}", exc);
                }

                try
                {
                    // Dropping handlers releases references to subscribers held by the event.
                    DispatchAsync = null;
                }
                catch (Exception exc)
                {
                    Log.Core.TraceError(this.m_tcms, "SequencedTimer.Dispose - Error: {0}", exc);
                }
            }
        }
    }
}
