using System;
using System.Threading;
using System.Threading.Tasks;
using LogRpc = Obrotro.Networking.WebSocket.Tracing.Log;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Derived connection class for implementing OnDemand connections
    /// </summary>
    internal class RpcConnectionOnDemand : RpcConnection
    {
        /// <summary>
        /// Message of the TimeoutException thrown when ConnectTimeout elapses before the connect
        /// task finishes.
        /// </summary>
        private const string TimeoutMessage = "Connect on-demand timed out.";

        public Uri RemoteUri;
        public ConnectOptions ConnectOptions;
        public TimeSpan ConnectTimeout;
        public object ConnectTag;
        public OnDemandOptions Options;

        /// <summary>
        /// Only valid when client has not yet connected to server - otherwise null.
        /// Operations that create/use/destroy this task must use the synchronization roots of parent and child.
        /// </summary>
        private Task m_connectTask;

        public override bool IsOnDemand => true;

        internal RpcConnectionOnDemand(RpcClient rpcClient)
            : base(rpcClient)
        {
        }

        internal override void OnDisconnected(DisconnectedReason reason)
        {
            // The connection is torn down first; a reconnect is only scheduled afterwards, and only
            // for soft failures.
            if (Options.AutoReconnect)
            {
                switch (reason)
                {
                    case DisconnectedReason.ErrorReceiving:
                    case DisconnectedReason.ErrorSending:
                    case DisconnectedReason.RemoteClose:
                    case DisconnectedReason.VirtualConnectionFaulted:
                        // Only these reasons reconnect; any other reason, such as a local close,
                        // leaves the connection down.
                        StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(Options.AutoReconnectDelay, _ => ConnectOnDemandAsync().ConfigureAwait(false));
                        break;
                }
            }
        }

        /// <summary>
        /// This method forces a connection to be made.
        /// Code flow here has to be able to be called from multiple threads.
        /// </summary>
        internal void ConnectOnDemand()
        {
            // Blocks the calling thread until the connect attempt finishes, times out or throws.
            ConnectOnDemandAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }

        internal async Task ConnectOnDemandAsync()
        {
            Task connectTask;

            // The lock makes sure only one connect task exists at a time; concurrent callers all
            // await the same task.
            lock (SyncRoot)
            {
                if (m_connectTask == null)
                {
                    // No attempt is made while the owner is stopped, and the call returns without
                    // error.
                    if (m_owner.IsStarted == false)
                    {
                        return;
                    }

                    // Start ConnectAsync
                    m_connectTask = m_owner.ConnectExAsync(this);

                    // Fast path - connected synchronously (immediately return)
                    if (m_connectTask.Status == TaskStatus.RanToCompletion)
                    {
                        // Cleared straight away so that a later disconnect can start a fresh
                        // attempt.
                        m_connectTask = null;
                        return;
                    }

                    // Runs only when the first attempt did not finish synchronously; it retries
                    // until the owner stops or a connect succeeds.
                    m_connectTask.ContinueWith(async task =>
                    {
                        // If we get here then ConnectAsync returned uncompleted.
                        // See if it has since completed OR if there is an exception.

                        if (task.Status == TaskStatus.RanToCompletion)
                        {
                            lock (SyncRoot) { m_connectTask = null; }
                            return;
                        }
                        else
                        {
                            // Genuine failure, start retrying

                            var retrySequencer = Options.RetryIntervalSequencer;

                            if (retrySequencer == null)
                            {
                                // With no sequencer, no retry happens; the failure is logged and the
                                // task is cleared so that a later call starts a fresh connect.
                                lock (SyncRoot) { m_connectTask = null; }
                                var traceContext = new TC(m_owner.m_tcms, 100, "ConnectOnDemandAsync");
                                traceContext.Add("ConnectionId", ConnectionId);
                                LogRpc.Rpc.TraceError(traceContext, "RpcConnectionOnDemand.ConnectOnDemandAsync - Error: {0}", task.Exception);
                                return;
                            }

                            IIntervalSequencer retryIntervalSequencer = retrySequencer();

                            while (true)
                            {
                                // Each retry waits for the next interval from the sequencer before
                                // trying again.
                                await StaticThreadPoolDeferredScheduler.Instance.Delay(retryIntervalSequencer.GetNext()).ConfigureAwait(false);

                                if (m_owner.IsStarted == false)
                                {
                                    // Clearing the task when stopping lets a later start begin a
                                    // fresh connect.
                                    lock (SyncRoot) { m_connectTask = null; }
                                    return;
                                }

                                try
                                {
                                    await m_owner.ConnectExAsync(this).ConfigureAwait(false);

                                    lock (SyncRoot) { m_connectTask = null; }
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    // Failures are logged and the loop keeps going; only success
                                    // or a stop ends it.
                                    var traceContext = new TC(m_owner.m_tcms, 100, "ConnectOnDemandAsync");
                                    traceContext.Add("ConnectionId", ConnectionId);
                                    LogRpc.Rpc.TraceError(traceContext, "RpcConnectionOnDemand.ConnectOnDemandAsync - Error: {0}", ex);
                                }
                            }
                        }
                    }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
                }

                // Read under the lock so that this caller awaits the same task the lock protected.
                connectTask = m_connectTask;
            }

            if (connectTask.IsFaulted
             || connectTask.IsCanceled)
            {
                // While the connection is open, the retry loop owns the failure, so the caller is
                // not faulted.
                if (IsClosedOrClosing == false)
                {
                    // We are retrying, or going to retry, so swallow the exception
                    return;
                }

                // Otherwise the connection is closed, so rethrow
                await connectTask.ConfigureAwait(false);
            }

            // Wait for the connect task, bounded by the connect timeout
            Task canceledTask = StaticThreadPoolDeferredScheduler.Instance.Delay(ConnectTimeout);
            // The timeout only ends this wait; the connect task keeps running and may still
            // complete later.
            Task awaitedTask = await Task.WhenAny(connectTask, canceledTask).ConfigureAwait(false);

            if (awaitedTask != connectTask)
            {
                // We timed out
                throw new TimeoutException(TimeoutMessage);
            }

            // We finished before the timeout, maybe RanToCompletion, or maybe faulted
            await connectTask.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Options for on-demand connections
    /// </summary>
    public class OnDemandOptions
    {
        public static bool DefaultStartConnected { get; set; }

        public static bool DefaultAutoReconnect { get; set; }

        /// <summary>
        /// For controlling the interval between client retry attempts.
        /// </summary>
        public Func<IIntervalSequencer> RetryIntervalSequencer { get; set; } = DefaultRetryIntervalSequencer;

        /// <summary>
        /// whether the RpcClient should start connected to the server. Defaults to a global value if none if specified at construction.
        /// </summary>
        public bool StartConnected { get; set; } = DefaultStartConnected;

        /// <summary>
        /// Whether the Rpc Client will reconnect after soft connection failures
        /// (strong failures such as wrong certificates, missing endpoint, authentication failure will not result in reconnection).
        /// </summary>
        public bool AutoReconnect { get; set; } = DefaultAutoReconnect;

        /// <summary>
        /// The minimum time to wait before retrying a connection, after a soft connection failure
        /// (strong failures such as wrong certificates, missing endpoint, authentication failure will not result in reconnection).
        /// </summary>
        public TimeSpan AutoReconnectDelay { get; set; } = DefaultAutoReconnectDelay;

        public OnDemandOptions()
        {
        }

        /// <summary>
        /// Each connect sequence calls this factory, so every retry run starts a new interval
        /// sequence.
        /// </summary>
        public static Func<IIntervalSequencer> DefaultRetryIntervalSequencer { get; set; } = () => new FibonacciIntervalSequencer(null, null);

        /// <summary>
        /// Default delay before an automatic reconnect after a soft disconnect.
        /// </summary>
        public static TimeSpan DefaultAutoReconnectDelay { get; set; } = Constants.TimeSpanOneSecond;
    }
}
