/*
 * Runs one reconnect pass on each sequenced timer tick, opening a WebSocket RPC connection for
 * every configured URI or listed virtual server that has none. The first phase works through
 * m_uris. Between the two phases, existing connections whose listed server URI has changed, or
 * whose virtual server is no longer listed, are disposed. The second phase connects each remaining
 * entry of m_serversList. Both phases share the same connect protocol: take a sequence number,
 * build headers, let OnClientConnectingAsync skip or alter the attempt, connect, check the
 * returned HostId, and on failure roll the sequence back and report through
 * OnClientConnectingFailedAsync.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Hub
{
    public partial class RpcHubClient : IDisposable, IAsyncDisposable, IHaveRpcRequestReplyInspectors
    {
        /// <summary>
        /// Timer callback that ends in a single summary log line. Every exception is caught here or
        /// per attempt, so a failed pass never propagates into the timer.
        /// </summary>
        private async Task OnSequencedTimerAsync(SequencedTimerEventArgs e)
        {
            // Updated from concurrent lambdas through Interlocked. Attempts a handler skips count
            // in neither total.
            var connectedCount = 0;
            var failedCount = 0;
            try
            {
                Log.Hub.TraceInformation(Tc, nameof(OnSequencedTimerAsync), "RpcHubClient.OnSequencedTimerAsync - Servers: {0}",
                    string.Join(", ", m_serversList.Select(item => string.Format(CultureInfo.InvariantCulture, "{{ '{0}', '{1}' }}", item.Key, item.Value))));

                // Caps simultaneous connect attempts at the processor count. The using block
                // disposes it only after Task.WhenAll has awaited every attempt that uses it.
                using (var semaphore = new SemaphoreSlim(Environment.ProcessorCount))
                {
                    // If even one URI lacks a host id, host-id lookup cannot be used for the whole
                    // list. A URI then counts as connected when some connection's RequestUri
                    // equals it; otherwise a URI counts as connected when its HostId is a key in
                    // m_connectionsByHostId.
                    var noHostIds = m_uris.Any(t => t.HostId == RpcHub.NoHostId);

                    // look for hosts that are not currently connected...
                    var unconnectedItems = noHostIds
                        ? m_uris.Where(uriInfo => !m_connections.Any(c => c.RequestUri == uriInfo.Uri)).ToArray()
                        : m_uris.Where(uriInfo => !m_connectionsByHostId.ContainsKey(uriInfo.HostId)).ToArray();

                    await Task.WhenAll(unconnectedItems.Select(async uriInfo =>
                    {
                        // Waiting inside the lambda lets Select start every task at once while
                        // only the permitted number go past this point.
                        await semaphore.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            Log.Hub.TraceInformation(Tc, nameof(OnSequencedTimerAsync), "RpcHubClient.OnSequencedTimerAsync - [Uri='{0}'] Connecting...", uriInfo.Uri);
                            using var performanceTracker = Log.Hub.TracePerformance(Tc, nameof(OnSequencedTimerAsync),
                                "RpcHubClient.OnSequencedTimerAsync - [Uri='{0}'] Took: {{Elapsed}}", uriInfo.Uri);

                            var connectTime = DateTime.UtcNow;
                            // Taken before the connecting event, so the handler sees it. The catch
                            // below hands it back with DecrementConnectSequence when the attempt
                            // fails.
                            var connectSequence = IncrementConnectSequence();

                            // "R" writes the UTC connect time in RFC1123 form with the invariant
                            // culture, so the header text never depends on the machine's locale.
                            var options = new ConnectOptions { Proxy = m_defaultWebProxy, TraceExceptions = false }
                              .SetRequestHeader(RpcHubVersionHeaderKey, RpcHubVersion.ToString())
                              .SetRequestHeader(HostIdHeaderKey, m_hostId)
                              .SetRequestHeader(ConnectSequenceHeaderKey, connectSequence.ToString(CultureInfo.InvariantCulture))
                              .SetRequestHeader(ConnectTimeHeaderKey, connectTime.ToString("R", CultureInfo.InvariantCulture));
                            if (m_isGatewayClient)
                            {
                                options.SetRequestHeader(GatewayClientHeaderKey, "True");
                            }

                            // The false argument marks a non-virtual connection. The handler may
                            // change the Uri and ConnectOptions that ConnectAsync uses, or set
                            // Skip.
                            var eventArgs = new RpcHubClientConnectingEventArgs(uriInfo.Uri, options, false, uriInfo.HostId, uriInfo.Properties, connectSequence, connectTime);
                            await OnClientConnectingAsync(eventArgs).ConfigureAwait(false);
                            if (eventArgs.Skip)
                            {
                                Log.Hub.TraceInformation(Tc, nameof(OnSequencedTimerAsync), "RpcHubClient.OnSequencedTimerAsync - Event handler requested to SKIP connection: [Uri='{0}']", uriInfo.Uri);
                                // Returning leaves the per-item try, so finally still releases the
                                // semaphore, but neither counter changes.
                                return;
                            }

                            try
                            {
                                var rpcConnection = await m_rpcClient.ConnectAsync(eventArgs.Uri, eventArgs.ConnectOptions, eventArgs).ConfigureAwait(false);
                                // With no host ids there is nothing to compare, so any connection
                                // to the URI is accepted.
                                if (!noHostIds)
                                {
                                    // ensure that the HostId from the connection matches the expected HostId
                                    var connection = rpcConnection.Tag as RpcHubConnection;
                                    // A server answering under a different host id is disposed and
                                    // rejected. The rejection then goes through the same failure
                                    // path as a connect error.
                                    if (uriInfo.HostId != connection.HostId)
                                    {
                                        connection.Dispose();
                                        throw new ConnectionRejectedException($"Connection [{connection}] has an unexpected HostId. Expected: '{uriInfo.HostId}'");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                DecrementConnectSequence();
                                var failedArgs = new RpcHubClientConnectingFailedEventArgs(uriInfo.Uri, options, false, ex, connectSequence, connectTime);
                                await OnClientConnectingFailedAsync(failedArgs).ConfigureAwait(false);
                                // Only a positive ResetDelay from a failure handler is copied to
                                // the timer's event args. A zero or negative value leaves the
                                // timer's delay as it was.
                                if (failedArgs.ResetDelay > TimeSpan.Zero)
                                    e.ResetDelay = failedArgs.ResetDelay;
                                // Rethrowing sends the error to the outer catch, which counts and
                                // logs it.
                                throw;
                            }

                            Interlocked.Increment(ref connectedCount);
                        }
                        catch (Exception ex)
                        {
                            // Errors that occur after the client is disposed are counted but not
                            // logged.
                            Interlocked.Increment(ref failedCount);
                            if (!IsDisposed)
                                Log.Hub.TraceError(Tc, nameof(OnSequencedTimerAsync), "RpcHubClient.OnSequencedTimerAsync - [Uri='{0}'] Error: {1}", uriInfo.Uri, ex);
                        }
                        finally
                        {
                            semaphore.Release();
                        }
                    })).ConfigureAwait(false);
                }

                // look for virtual servers that have changed their URIs...
                var existingItems = m_connectionsByHostId.Where(item => m_serversList.ContainsKey(item.Key)).ToArray();
                // Works on an array snapshot, because disposing a connection may change the
                // collection being walked.
                foreach (var item in existingItems)
                {
                    // Example: a host id whose listed URI changed from one address to another gets
                    // its old connection disposed. That connection is no longer matched by the
                    // listed URI.
                    if (m_serversList.TryGetValue(item.Key, out var newUri) && item.Value.RequestUri != newUri)
                        item.Value.Dispose();
                }

                // drop virtual connections whose server is no longer listed...
                foreach (var connection in m_connections.Where(c => c.IsVirtual).ToArray())
                {
                    // Only virtual connections are pruned here. Non-virtual ones stay regardless
                    // of the server list.
                    if (!m_serversList.ContainsKey(connection.HostId))
                        connection.Dispose();
                }

                // Same concurrency cap as the first phase, using a separate semaphore for the
                // virtual servers.
                using (var semaphore = new SemaphoreSlim(Environment.ProcessorCount))
                {
                    // look for virtual servers that are not currently connected...
                    var unconnectedServers = m_serversList.Where(item => !m_connectionsByHostId.ContainsKey(item.Key)).ToArray();

                    await Task.WhenAll(unconnectedServers.Select(async item =>
                    {
                        await semaphore.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            Log.Hub.TraceInformation(Tc, nameof(OnSequencedTimerAsync), "RpcHubClient.OnSequencedTimerAsync - [Uri='{0}'] Connecting...", item.Value);
                            using var performanceTracker = Log.Hub.TracePerformance(Tc, nameof(OnSequencedTimerAsync),
                                "RpcHubClient.OnSequencedTimerAsync - [Uri='{0}'] Took: {{Elapsed}}", item.Value);

                            var connectTime = DateTime.UtcNow;
                            var connectSequence = IncrementConnectSequence();

                            // Unlike the URI phase, these requests carry no hub version header.
                            var options = new ConnectOptions { Proxy = m_defaultWebProxy, TraceExceptions = false }
                              .SetRequestHeader(HostIdHeaderKey, m_hostId)
                              .SetRequestHeader(ConnectSequenceHeaderKey, connectSequence.ToString(CultureInfo.InvariantCulture))
                              .SetRequestHeader(ConnectTimeHeaderKey, connectTime.ToString("R", CultureInfo.InvariantCulture));
                            if (m_isGatewayClient)
                            {
                                options.SetRequestHeader(GatewayClientHeaderKey, "True");
                            }

                            // True marks the connection as virtual. The dictionary key is the
                            // expected host id, and no extra properties are passed.
                            var eventArgs = new RpcHubClientConnectingEventArgs(item.Value, options, true, item.Key, null, connectSequence, connectTime);
                            await OnClientConnectingAsync(eventArgs).ConfigureAwait(false);
                            if (eventArgs.Skip)
                            {
                                Log.Hub.TraceInformation(Tc, nameof(OnSequencedTimerAsync), "RpcHubClient.OnSequencedTimerAsync - Event handler requested to SKIP connection: [Uri='{0}']", item.Value);
                                return;
                            }

                            try
                            {
                                // For virtual servers the HostId check always applies, because
                                // each entry is keyed by its host id.
                                var connection = (await m_rpcClient.ConnectAsync(eventArgs.Uri, eventArgs.ConnectOptions, eventArgs).ConfigureAwait(false)).Tag as RpcHubConnection;
                                if (item.Key != connection.HostId)
                                {
                                    connection.Dispose();
                                    throw new ConnectionRejectedException($"Connection [{connection}] has an unexpected HostId. Expected: '{item.Key}'");
                                }
                            }
                            catch (Exception ex)
                            {
                                // Rolls back the sequence number and reports the failure exactly
                                // as in the first phase.
                                DecrementConnectSequence();
                                var failedArgs = new RpcHubClientConnectingFailedEventArgs(item.Value, options, true, ex, connectSequence, connectTime);
                                await OnClientConnectingFailedAsync(failedArgs).ConfigureAwait(false);
                                if (failedArgs.ResetDelay > TimeSpan.Zero)
                                    e.ResetDelay = failedArgs.ResetDelay;
                                throw;
                            }

                            // Counted only once ConnectAsync has returned and the host id has
                            // matched.
                            Interlocked.Increment(ref connectedCount);
                        }
                        catch (Exception ex)
                        {
                            Interlocked.Increment(ref failedCount);
                            if (!IsDisposed)
                                Log.Hub.TraceError(Tc, nameof(OnSequencedTimerAsync), "RpcHubClient.OnSequencedTimerAsync - [Uri='{0}'] Error: {1}", item.Value, ex);
                        }
                        finally
                        {
                            semaphore.Release();
                        }
                    })).ConfigureAwait(false);
                }

                // The totals cover both phases together.
                Log.Hub.TraceInformation(Tc, nameof(OnSequencedTimerAsync), "RpcHubClient.OnSequencedTimerAsync - Connected: {0}, Failed: {1}", connectedCount, failedCount);
            }
            catch (Exception ex)
            {
                // Catches errors from the setup and pruning steps outside the per-item handlers.
                // They are dropped silently once the client is disposed.
                if (!IsDisposed)
                    Log.Hub.TraceError(Tc, nameof(OnSequencedTimerAsync), "Error while processing timer: {0}", ex);
            }
        }
    }
}
