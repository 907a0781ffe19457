namespace Obrotro.Networking.WebSocket.Hub
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Obrotro.Diagnostics.Tracing;
    using Obrotro.Networking.WebSocket.Tracing;

    /// <summary>
    /// Runs the mesh monitoring cycle of an <see cref="RpcHubInterGateway"/>, which checks its links to the other
    /// gateways and then raises its MeshChangedAsync event: once after the initial delay, then after nodes are added or
    /// removed. Each change postpones the next cycle by its delay, so a burst of changes gives a single cycle, but never
    /// beyond the maximum postponement counted from the first change still pending.
    /// </summary>
    internal sealed class MeshMonitor : IDisposable
    {
        private readonly RpcHubInterGateway m_interGateway;
        private readonly TimeSpan m_nodeAddedDelay;
        private readonly TimeSpan m_nodeRemovedDelay;
        private readonly TimeSpan m_maxPostponement;
        private readonly Timer m_timer;
        private readonly object m_lock = new object();
        private DateTime m_firstPendingChange;
        private bool m_isDisposed;

        private MeshMonitor(RpcHubInterGateway interGateway, TimeSpan nodeAddedDelay, TimeSpan nodeRemovedDelay, TimeSpan maxPostponement)
        {
            m_interGateway = interGateway;
            m_nodeAddedDelay = nodeAddedDelay;
            m_nodeRemovedDelay = nodeRemovedDelay;
            m_maxPostponement = maxPostponement;
            m_timer = new Timer(_ => _ = RunCycleAsync());
        }

        /// <summary>
        /// After <paramref name="initialDelay"/>, hands a new monitor to <paramref name="onStarted"/> and runs the first
        /// cycle, unless the inter gateway has been stopped or disposed meanwhile.
        /// </summary>
        public static void DelayedStart(RpcHubInterGateway interGateway, TimeSpan initialDelay, TimeSpan nodeAddedDelay, TimeSpan nodeRemovedDelay, TimeSpan maxPostponement, Action<MeshMonitor> onStarted)
        {
            Task.Delay(initialDelay).ContinueWith(_ =>
            {
                if (interGateway.IsDisposed || interGateway.m_rpcClient == null)
                {
                    return;
                }

                var meshMonitor = new MeshMonitor(interGateway, nodeAddedDelay, nodeRemovedDelay, maxPostponement);
                onStarted(meshMonitor);
                _ = meshMonitor.RunCycleAsync();
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        public void NodeAdded()
        {
            Postpone(m_nodeAddedDelay);
        }

        public void NodeRemoved()
        {
            Postpone(m_nodeRemovedDelay);
        }

        private void Postpone(TimeSpan delay)
        {
            lock (m_lock)
            {
                if (m_isDisposed)
                {
                    return;
                }

                var now = DateTime.UtcNow;
                if (m_firstPendingChange == default)
                {
                    m_firstPendingChange = now;
                }

                var untilMaxPostponement = m_firstPendingChange + m_maxPostponement - now;
                if (untilMaxPostponement < delay)
                {
                    delay = untilMaxPostponement > TimeSpan.Zero ? untilMaxPostponement : TimeSpan.Zero;
                }

                m_timer.Change(delay, Timeout.InfiniteTimeSpan);
            }
        }

        private async Task RunCycleAsync()
        {
            lock (m_lock)
            {
                if (m_isDisposed)
                {
                    return;
                }

                m_firstPendingChange = default;
            }

            try
            {
                // A run of the inter gateway's timer checks each gateway-to-gateway link and
                // connects the missing ones; the mesh is reported once it is done.
                await m_interGateway.m_sequencedTimer.ScheduleInAsync(TimeSpan.Zero, false, true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Hub.TraceWarning(new TC(m_interGateway.Tcms), "MeshMonitor.RunCycle - [HostId='{0}'] Checking the links failed: {1}", m_interGateway.HostId, ex);
            }

            Log.Hub.TraceInformation(new TC(m_interGateway.Tcms), "MeshMonitor.RunCycle - [HostId='{0}'] Connections={1}", m_interGateway.HostId, m_interGateway.ConnectionsCount);
            // OnMeshChangedAsync traces and swallows the errors of the event handlers.
            await m_interGateway.OnMeshChangedAsync(new RpcHubInterGatewayMeshChangedEventArgs(m_interGateway)).ConfigureAwait(false);
        }

        public void Dispose()
        {
            lock (m_lock)
            {
                m_isDisposed = true;
            }

            m_timer.Dispose();
        }
    }
}
