/*
 * Starts the hub's client side. After checking its arguments, it records the host id under
 * ThisLock and allows a second start only on an RpcHubServer whose m_rpcServer is set, with the
 * same host id and options. It then stores the options and configures and starts the internal RPC
 * client. When base URIs are shuffled, it seeds a shared random generator. It creates a sequenced
 * timer whose first run is scheduled immediately and can be awaited. Network address change
 * notifications are subscribed last.
 */
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Hub
{
    public partial class RpcHubClient :
        IDisposable, IAsyncDisposable,
        IHaveRpcRequestReplyInspectors,
        IHaveRpcInspectorsCallerSide, IHaveRpcInspectorsDispatchSide,
        IHaveRpcRequestOutInspector, IHaveRpcRequestInInspector,
        IHaveRpcReplyOutInspector, IHaveRpcReplyInInspector
    {
        /// <summary>
        /// Set when StartClientAsync received null options, so a later start that also passes null
        /// is treated as matching instead of being compared by reference.
        /// </summary>
        internal bool m_clientOptionsDefaulted;

        public async Task StartClientAsync(string hostId, RpcHubGetUrisToConnectTo getUrisToConnectToAsync, RpcHubClientOptions options = null, bool waitForFirstRun = false)
        {
            if (hostId is null)
                throw new ArgumentNullException(nameof(hostId));
            if (getUrisToConnectToAsync is null)
                throw new ArgumentNullException(nameof(getUrisToConnectToAsync));
            lock (ThisLock)
            {
                if (m_hostId is not null)
                {
                    if (this is not RpcHubServer { m_rpcServer: not null })
                        throw new InvalidOperationException("Already started.");
                    if (m_hostId != hostId)
                        throw new InvalidOperationException("Server and Client must use the same HostId.");
                    // A non-null options argument must be the very instance stored earlier;
                    // RpcHubClientOptions defines no equality operator, so != compares references.
                    if (options is null ? !m_clientOptionsDefaulted : m_clientOptions != options)
                        throw new InvalidOperationException("Server and Client must use the same Options.");
                }
                m_hostId = hostId;
            }
            m_tcms = BuildTcms();
            using var _ = Log.Hub.TraceEntryExit(new TC(m_tcms), $"{nameof(RpcHubClient)}.{nameof(StartClientAsync)}");
            m_clientOptionsDefaulted = options is null;
            m_clientOptions = options ?? RpcHubClientOptions.DefaultRpcHubClientOptions();
            m_getUrisToConnectToAsync = getUrisToConnectToAsync;
            if (!m_clientOptions.UseDefaultWebProxy)
                m_defaultWebProxy = new System.Net.WebProxy();
            SetRpcOptions();
            m_rpcClient = CreateInternalRpcClient();
            m_rpcClient.ConnectTimeout = m_clientOptions.ConnectTimeout;
            m_rpcClient.SendTimeout = m_clientOptions.SendTimeout;
            m_rpcClient.Tag = this;
            m_rpcClient.Tcms = m_tcms;
            m_rpcClient.m_support = new Support("WebSocket_" + m_instanceName, tag: null);
            m_rpcClient.ClientKeepAliveInterval = m_clientOptions.ClientKeepAliveInterval;
            m_rpcClient.RestartedAsync += RpcClient_RestartedAsync;
            await EnsureStartedAsync().ConfigureAwait(false);

            // CompareExchange keeps only the first Random published if several starts race. The
            // seed mixes the machine name hash, process id, thread id, this instance's hash and
            // the low 32 bits of the current UTC tick count.
            if (m_clientOptions.ShuffleBaseUris && s_rng is null)
                Interlocked.CompareExchange(ref s_rng, new Random(Environment.MachineName.GetHashCode() ^ Process.GetCurrentProcess().Id ^ Os.GetCurrentThreadId() ^ GetHashCode() ^ (int)(DateTime.UtcNow.Ticks & 0xffffffff)), null);

            // With no sequencer in the options, connection checks are spaced by a
            // FibonacciIntervalSequencer.
            m_sequencedTimer = new SequencedTimer(m_clientOptions.CheckConnectionsIntervalSequencer ?? new FibonacciIntervalSequencer(), m_tcms);
            m_sequencedTimer.DispatchAsync += OnSequencedTimerAsync;
            Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.StartClientAsync - Scheduling timer run...");
            var firstSequencedTimerRun = m_sequencedTimer.ScheduleInAsync(TimeSpan.Zero, true, true);
            if (waitForFirstRun)
            {
                // Only cancellation of the first run is swallowed; any other exception from it
                // propagates to the caller.
                try { await firstSequencedTimerRun.ConfigureAwait(false); } catch (TaskCanceledException) { }
            }
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
        }
    }
}
