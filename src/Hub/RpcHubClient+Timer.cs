/*
 * Runs one tick of the hub client's periodic connection upkeep, as the handler of the sequenced
 * timer's DispatchAsync event. A tick may first recheck existing connections through
 * CheckExistingConnectionsAsync. It then decides whether to connect afresh, using either a one-off
 * suggested server or the uris from m_getUrisToConnectToAsync, and connects to those uris either
 * all in parallel or one by one up to MaxBaseUrisToConnectTo. Clients that are not gateway clients
 * then also connect to servers-list entries that have no connection yet. The result is logged and
 * kept in m_lastRunHadFailures for the next tick, and a true result from
 * CheckExistingConnectionsAsync disposes the timer and schedules RestartOwner ten seconds later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography.X509Certificates;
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
        /// Exceptions in the body are caught and logged, so a failed tick ends normally and the
        /// next tick decides again from m_lastRunHadFailures. A failed connect may set e.ResetDelay
        /// from the failed-event arguments.
        /// </summary>
        protected virtual async Task OnSequencedTimerAsync(SequencedTimerEventArgs e)
        {
            // Interlocked.Increment gives each call its own run number even if ticks overlap, so
            // every trace of one tick can be grouped; on the third tick the context is m_tcms
            // followed by ", Run=3".
            var TCMS = m_tcms + ", Run=" + Interlocked.Increment(ref m_sequencedTimerRun).ToString(CultureInfo.InvariantCulture);

            using (Log.Hub.TraceEntryExit(new TC(TCMS, 3489, nameof(OnSequencedTimerAsync)), nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync)))
            {
                // totalCount counts the uris that pass validation plus any additional servers-list
                // entries. The connected and failed counters are also written from the parallel
                // connect attempts, which is why those attempts update them with Interlocked.
                int totalCount = 0;
                int connectedCount = 0;
                int failedCount = 0;
                // Set only from CheckExistingConnectionsAsync; the finally block reads it to tear
                // down the timer and schedule the restart.
                var disconnectAllAndResetLease = false;
                // Remembers that the tick began with no connections, so the hub check skipped at
                // the top runs once the new connections exist.
                var hadNoConnections = false;
                // Carries the current servers list revision and the time until the next
                // long-interval run; the revision is overwritten with 0 below when connecting
                // afresh.
                var requestToHub = new RpcHubCheckConnectionRequest()
                {
                    ServersListRevisionNumber = m_serversListRevision,
                    NextCallIn = e.MaxTimeToNextLongIntervalRun
                };

                try
                {
                    // Existing connections are rechecked only on long-interval ticks, or when
                    // m_serversListRevisionToFetch is ahead of the held revision; with no
                    // connections, the check waits until after connecting.
                    if (m_connections.Length > 0 && (e.IsLongInterval || m_serversListRevision < m_serversListRevisionToFetch))
                    {
                        disconnectAllAndResetLease = await CheckExistingConnectionsAsync(requestToHub).ConfigureAwait(false);
                        // Returning here skips all connecting, but the finally block still runs
                        // and, with the flag true, stops the timer and schedules the restart.
                        if (disconnectAllAndResetLease) { return; }
                    }

                    hadNoConnections = m_connections.Length == 0;
                    // With no connections a connect is always needed; otherwise the options below
                    // decide.
                    var connectNeeded = hadNoConnections;
                    if (!connectNeeded)
                    {
                        // MaxBaseUrisToConnectTo of 0 means every uri is connected. In that mode
                        // the connect pass repeats while the last tick had failures, or on a
                        // long-interval tick when no servers list is held.
                        if (m_clientOptions.MaxBaseUrisToConnectTo == 0)
                        {
                            connectNeeded = m_lastRunHadFailures || (m_serversList == null && e.IsLongInterval);
                        }
                        else if (m_isGatewayClient && m_gatewayConnection == null)
                        {
                            // A gateway client without a gateway connection disconnects its
                            // virtual and gateway-client connections and logs each as unexpected.
                            // connectNeeded stays false on this path, so no new connect happens
                            // this tick. Each disconnect has its own try, so one failure does not
                            // stop the rest.
                            foreach (var connection in m_connections.Where(c => c.IsVirtual || c.IsGatewayClient))
                            {
                                try
                                {
                                    var warningContext = new TC(m_tcms, 3533, nameof(OnSequencedTimerAsync));
                                    warningContext.Add("*Event");
                                    warningContext.Add("Guid", "45DBFF1A-32E7-4919-93BB-E4BA14E1D56A");
                                    Log.Hub.TraceWarning(warningContext, nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync)
                                        + " - UNEXPECTED: Removing dangling {0} connection [HostId=\"{1}\", ConnectionId=\"{2}\"]", connection.IsVirtual ? "Virtual" : "GatewayClient", connection.HostId,
                                        connection.ConnectionId);

                                    await connection.Connection.DisconnectAsync().ConfigureAwait(false);
                                }
                                catch (Exception ex)
                                {
                                    // Disconnect errors are logged only while the client is not
                                    // disposed; after disposal they are dropped.
                                    if (!IsDisposed) { Log.Hub.TraceError(new TC(m_tcms, 3548, nameof(OnSequencedTimerAsync)), nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync)
                                        + " - Error attempting to disconnect [{0}]:" + Environment.NewLine + "{1}", connection, ex); }
                                }
                            }
                        }
                    }

                    if (connectNeeded)
                    {
                        // Connecting afresh discards the held servers list under ThisLock, and the
                        // request is set to match, so a later hub check sends revision 0 rather
                        // than the discarded one.
                        lock (ThisLock)
                        {
                            m_serversListRevision = 0;
                            m_serversList = null;
                            requestToHub.ServersListRevisionNumber = 0;
                        }

                        RpcHubUriInfo[]? urisToConnectTo;
                        bool noHostIds;

                        if (m_suggestedServer != null)
                        {
                            // Interlocked.Exchange reads the suggested server and clears the field
                            // in one step, so a suggestion is used for a single tick only.
                            urisToConnectTo = new[] { Interlocked.Exchange(ref m_suggestedServer, null)! };
                            noHostIds = (urisToConnectTo[0].HostId == null);
                        }
                        else
                        {
                            try
                            {
                                // A failure to fetch the uris marks the run as failed and ends the
                                // tick, so a later tick tries again.
                                urisToConnectTo = (await m_getUrisToConnectToAsync(e).ConfigureAwait(false)).ToVector();
                            }
                            catch (Exception ex)
                            {
                                m_lastRunHadFailures = true;
                                if (!IsDisposed) { Log.Hub.TraceError(new TC(TCMS, 3582, nameof(OnSequencedTimerAsync)),
                                    nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync) + " - Error getting uris to connect to: {0}", ex); }
                                return;
                            }

                            // A null or empty list ends the tick without changing
                            // m_lastRunHadFailures; the finally block then logs that nothing
                            // changed.
                            if (urisToConnectTo == null || urisToConnectTo.Length == 0)
                            {
                                Log.Hub.TraceInformation(new TC(TCMS, 3588, nameof(OnSequencedTimerAsync)), nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync)
                                    + " - No uris to connect to");

                                return;
                            }

                            // If more than one uri to try then Shuffle the array
                            if (urisToConnectTo.Length > 1 && m_clientOptions.ShuffleBaseUris) { Shuffle(urisToConnectTo); }

                            // One uri without a HostId makes the whole batch count as having none.
                            // All of them then go through ValidateAndRemoveHostId, and the HostId
                            // check after connecting is skipped.
                            noHostIds = urisToConnectTo.Any(i => i.HostId == null);
                        }

                        // Lists every uri in quotes on its own line, after the count.
                        var traceMessage = string.Format(CultureInfo.InvariantCulture, nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync)
                            + " - {0} uri(s): {{" + Environment.NewLine + "   {1}" + Environment.NewLine + "}}", urisToConnectTo.Length,
                            string.Join("," + Environment.NewLine + "   ", urisToConnectTo.Select(uri => "\"" + uri + "\"")));
                        Log.Hub.TraceVerbose(new TC(TCMS, 3605, nameof(OnSequencedTimerAsync)), traceMessage);

                        if (noHostIds)
                        {
                            // Only uris that pass the validation predicate are kept, in a new
                            // array.
                            urisToConnectTo = urisToConnectTo.Where(i => ValidateAndRemoveHostId(i)).EnumerableToVector();
                        }
                        else
                        {
                            urisToConnectTo = urisToConnectTo.Where(i => ValidateUri(i)).EnumerableToVector();
                        }
                        // Counts only the uris that survived the filter; if five are fetched and
                        // one fails validation, four are added.
                        totalCount += urisToConnectTo.Length;

                        if (totalCount != 0)
                        {
                            // A limit of 0 connects every uri in parallel; any other value
                            // connects them in order until that many have connected.
                            if (m_clientOptions.MaxBaseUrisToConnectTo == 0)
                            {
                                // At most ProcessorCount times eight attempts run at once, so 32
                                // on a four-processor machine. The semaphore is disposed only
                                // after WhenAll, when every attempt has released it.
                                using (var semaphore = new SemaphoreSlim(Environment.ProcessorCount * 8))
                                {
                                    // The steps of the sequential loop below, for one uri, with the
                                    // counters updated atomically since the uris run concurrently; a
                                    // failed connect also gives its sequence number back.
                                    async Task connectInParallelAsync(RpcHubUriInfo uriInfo)
                                    {
                                        // The release in the finally block below covers every
                                        // path, including a skipped uri.
                                        await semaphore.WaitAsync().ConfigureAwait(false);
                                        try
                                        {
                                            Log.Hub.TraceInformation(new TC(TCMS, 3620, nameof(OnSequencedTimerAsync)),
                                                nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync) + " - [Uri='{0}'] Connecting...", uriInfo.Uri);
                                            var timestamp = DateTime.UtcNow;
                                            // The sequence number and UTC start time go out as
                                            // request headers, with the time in RFC 1123 form
                                            // through the "R" format.
                                            var seqno = IncrementConnectSequence();

                                            var connectOptions = new ConnectOptions()
                                            {
                                                Proxy = m_defaultWebProxy,
                                                TraceExceptions = false
                                            }.SetRequestHeader(RpcHubVersionHeaderKey, RpcHubVersion.ToString())
                                            .SetRequestHeader(HostIdHeaderKey, m_hostId)
                                            .SetRequestHeader(ConnectSequenceHeaderKey, seqno.ToString(CultureInfo.InvariantCulture))
                                            .SetRequestHeader(ConnectTimeHeaderKey, timestamp.ToString("R", CultureInfo.InvariantCulture));

                                            // Gateway clients also mark the request with the
                                            // gateway-client header.
                                            if (m_isGatewayClient)
                                            {
                                                connectOptions.SetRequestHeader(GatewayClientHeaderKey, bool.TrueString);
                                            }

                                            var connectingArgs = new RpcHubClientConnectingEventArgs(uriInfo.Uri, connectOptions, false, uriInfo.HostId, uriInfo.Properties, seqno, timestamp);
                                            // Handlers may set Skip or change the arguments. The
                                            // connect below uses connectingArgs.Uri and
                                            // connectingArgs.ConnectOptions, not uriInfo.
                                            await OnClientConnectingAsync(connectingArgs).ConfigureAwait(false);

                                            if (connectingArgs.Skip)
                                            {
                                                Log.Hub.TraceInformation(new TC(TCMS, 3640, nameof(OnSequencedTimerAsync)), nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync)
                                                    + " - Event handler requested to SKIP connection: [Uri='{0}']", uriInfo.Uri);
                                                // A skipped uri counts as neither connected nor
                                                // failed.
                                                return;
                                            }

                                            try
                                            {
                                                var rpcConnection = await m_rpcClient.ConnectAsync(connectingArgs.Uri!, connectingArgs.ConnectOptions, connectingArgs)
                                                    .ConfigureAwait(false);

                                                // When HostIds were given, the new connection's Tag
                                                // is read as RpcHubConnection and its HostId must
                                                // equal the expected one. On a mismatch the
                                                // connection is dropped and the attempt counts as a
                                                // failure.
                                                if (!noHostIds)
                                                {
                                                    var connection = rpcConnection.Tag as RpcHubConnection;
                                                    if (uriInfo.HostId != connection!.HostId)
                                                    {
                                                        await rpcConnection.DisconnectAsync().ConfigureAwait(false);
                                                        throw new ConnectionRejectedException($"Connection [{connection}] has an unexpected HostId. Expected: '{uriInfo.HostId}'");
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // The sequence number is given back before the
                                                // failed event is raised. A positive ResetDelay from
                                                // the handlers is copied to e, and the last failure
                                                // to set it wins.
                                                DecrementConnectSequence();
                                                var connectingFailedArgs = new RpcHubClientConnectingFailedEventArgs(uriInfo.Uri!, connectOptions, false, ex, seqno, timestamp);
                                                await OnClientConnectingFailedAsync(connectingFailedArgs).ConfigureAwait(false);
                                                if (connectingFailedArgs.ResetDelay > TimeSpan.Zero) { e.ResetDelay = connectingFailedArgs.ResetDelay; }
                                                // Rethrowing sends the failure to the outer catch,
                                                // which counts and logs it.
                                                throw;
                                            }

                                            // Reached only after a connect that passed the HostId
                                            // check.
                                            Interlocked.Increment(ref connectedCount);
                                        }
                                        catch (Exception ex)
                                        {
                                            Interlocked.Increment(ref failedCount);
                                            if (!IsDisposed) { Log.Hub.TraceError(new TC(TCMS, 3670, nameof(OnSequencedTimerAsync)),
                                                nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync) + " - [Uri='{0}'] Error: {1}", uriInfo.Uri, ex); }
                                        }
                                        finally
                                        {
                                            semaphore.Release();
                                        }
                                    }

                                    // Starts one attempt per uri and waits for all of them. Every
                                    // attempt catches its own errors, so WhenAll does not throw
                                    // for a failed connect.
                                    await Task.WhenAll(from uriInfo in urisToConnectTo select connectInParallelAsync(uriInfo)).ConfigureAwait(false);
                                }
                            }
                            else
                            {
                                // Uris are tried in array order, shuffled or not. A failure moves
                                // on to the next uri, and only successes count toward the limit.
                                foreach (var uriInfo in urisToConnectTo)
                                {
                                    try
                                    {
                                        Log.Hub.TraceInformation(new TC(TCMS, 3711, nameof(OnSequencedTimerAsync)),
                                            nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync) + " - [Uri='{0}'] Connecting...", uriInfo.Uri);
                                        // Times each attempt, including the connecting and failed
                                        // event handlers.
                                        using (Log.Hub.TracePerformance(new TC(TCMS, 3712, nameof(OnSequencedTimerAsync)),
                                            nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync) + " - [Uri='{0}'] Took: {{Elapsed}}", uriInfo.Uri))
                                        {
                                            var timestamp = DateTime.UtcNow;
                                            var seqno = IncrementConnectSequence();

                                            var connectOptions = new ConnectOptions()
                                            {
                                                Proxy = m_defaultWebProxy,
                                                TraceExceptions = false
                                            }.SetRequestHeader(RpcHubVersionHeaderKey, RpcHubVersion.ToString())
                                            .SetRequestHeader(HostIdHeaderKey, m_hostId)
                                            .SetRequestHeader(ConnectSequenceHeaderKey, seqno.ToString(CultureInfo.InvariantCulture))
                                            .SetRequestHeader(ConnectTimeHeaderKey, timestamp.ToString("R", CultureInfo.InvariantCulture));

                                            if (m_isGatewayClient)
                                            {
                                                connectOptions.SetRequestHeader(GatewayClientHeaderKey, bool.TrueString);
                                            }

                                            // Built the same way as in the parallel path, from the
                                            // uri's HostId, properties, sequence number and
                                            // timestamp.
                                            var connectingArgs = new RpcHubClientConnectingEventArgs(uriInfo.Uri, connectOptions, false, uriInfo.HostId, uriInfo.Properties, seqno, timestamp);

                                            // Connecting event

                                            await OnClientConnectingAsync(connectingArgs).ConfigureAwait(false);

                                            if (connectingArgs.Skip)
                                            {
                                                Log.Hub.TraceInformation(new TC(TCMS, 3737, nameof(OnSequencedTimerAsync)), nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync)
                                                    + " - Event handler requested to SKIP connection: [Uri='{0}']", uriInfo.Uri);
                                                // A skipped uri moves on to the next one without
                                                // counting as connected or failed.
                                                continue;
                                            }

                                            try
                                            {
                                                var rpcConnection = await m_rpcClient.ConnectAsync(connectingArgs.Uri!, connectingArgs.ConnectOptions, connectingArgs)
                                                    .ConfigureAwait(false);

                                                // Same HostId check as in the parallel path; a
                                                // mismatch disconnects and counts as a failure.
                                                if (!noHostIds)
                                                {
                                                    var connection = rpcConnection.Tag as RpcHubConnection;
                                                    if (uriInfo.HostId != connection!.HostId)
                                                    {
                                                        await rpcConnection.DisconnectAsync().ConfigureAwait(false);
                                                        throw new ConnectionRejectedException($"Connection [{connection}] has an unexpected HostId. Expected: '{uriInfo.HostId}'");
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // Connecting Failed event
                                                var connectingFailedArgs = new RpcHubClientConnectingFailedEventArgs(uriInfo.Uri!, connectOptions, false, ex, seqno, timestamp);
                                                await OnClientConnectingFailedAsync(connectingFailedArgs).ConfigureAwait(false);

                                                // Copies a positive ResetDelay from the failed-event
                                                // handlers to e, as in the parallel path.
                                                if (connectingFailedArgs.ResetDelay > TimeSpan.Zero) { e.ResetDelay = connectingFailedArgs.ResetDelay; }

                                                throw;
                                            }


                                            // Stops once the limit is reached. With a limit of 2
                                            // and uris A, B, C, D, where A fails and B and C
                                            // connect, the loop breaks before D with 2 connected
                                            // and 1 failed.
                                            if (++connectedCount == m_clientOptions.MaxBaseUrisToConnectTo) { break; }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        ++failedCount;
                                        if (!IsDisposed) { Log.Hub.TraceError(new TC(TCMS, 3776, nameof(OnSequencedTimerAsync)),
                                            nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync) + " - [Uri='{0}'] Error: {1}", uriInfo.Uri, ex); }
                                    }
                                }
                            }
                        }

                        // Runs the hub check that was skipped at the top, now with the new
                        // connections; a true result ends the tick and triggers the restart.
                        if (hadNoConnections)
                        {
                            disconnectAllAndResetLease = await CheckExistingConnectionsAsync(requestToHub).ConfigureAwait(false);
                            if (disconnectAllAndResetLease) { return; }
                        }
                    }

                    // Only clients that are not gateway clients fill gaps from the servers list.
                    if (!m_isGatewayClient)
                    {
                        if (m_serversList != null && m_serversList.Count > 0)
                        {
                            // This only warns; connections whose HostId is missing from the list
                            // are kept.
                            if (!m_connectionsByHostId.All(item => m_serversList.ContainsKey(item.Key)))
                            {
                                Log.Hub.TraceWarning(new TC(TCMS, 3796, nameof(OnSequencedTimerAsync)), nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync)
                                + " - One or more existing connections' HostId is/are not in the Servers List");
                            }

                            // The servers list maps HostIds to uris. Entries without a connection
                            // for their HostId and with a valid uri are kept, keyed with ordinal
                            // comparison.
                            var additionalServersToConnectTo = (from item in m_serversList
                                                                where !m_connectionsByHostId!.ContainsKey(item.Key) && RpcHubClient.ValidateUri(item.Value!)
                                                                select item).ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);

                            if (additionalServersToConnectTo.Count > 0)
                            {
                                // These servers add to totalCount, but their successes and
                                // failures leave connectedCount and failedCount unchanged.
                                totalCount += additionalServersToConnectTo.Count;

                                var traceMessage = string.Format(CultureInfo.InvariantCulture, nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync)
                                + " - Additional servers [Count={0}, Revision={1}]" + Environment.NewLine + "{{" + Environment.NewLine + "   {2}" + Environment.NewLine + "}}",
                                    additionalServersToConnectTo.Count, requestToHub.ServersListRevisionNumber,
                                    string.Join("," + Environment.NewLine + "   ", from item in additionalServersToConnectTo select string.Format(CultureInfo.InvariantCulture,
                                    "{{ '{0}', '{1}' }}", item.Key, item.Value)));

                                Log.Hub.TraceInformation(new TC(TCMS, 3815, nameof(OnSequencedTimerAsync)), traceMessage);

                                // Same concurrency limit as above, with each attempt started
                                // through Task.Run.
                                using (var semaphore = new SemaphoreSlim(Environment.ProcessorCount * 8))
                                {
                                    await Task.WhenAll(from item in additionalServersToConnectTo select Task.Run(async () =>
                                    {
                                        await semaphore.WaitAsync().ConfigureAwait(false);
                                        try
                                        {
                                            // A server is connected only if CheckConnectionAsync
                                            // returns true; otherwise it is passed over without a
                                            // log entry.
                                            if (await m_rpcClient.CheckConnectionAsync(item.Value!).ConfigureAwait(false))
                                            {
                                                var timestamp = DateTime.UtcNow;
                                                var seqno = IncrementConnectSequence();

                                                // Unlike the first connect pass, these options leave
                                                // TraceExceptions at its default and add no
                                                // gateway-client header.
                                                var connectOptions = new ConnectOptions()
                                                {
                                                    Proxy = m_defaultWebProxy
                                                }.SetRequestHeader(RpcHubVersionHeaderKey, RpcHubVersion.ToString())
                                                    .SetRequestHeader(HostIdHeaderKey, m_hostId)
                                                .SetRequestHeader(ConnectSequenceHeaderKey, seqno.ToString(CultureInfo.InvariantCulture))
                                                .SetRequestHeader(ConnectTimeHeaderKey, timestamp.ToString("R", CultureInfo.InvariantCulture));

                                                // Connecting event

                                                var connectingArgs = new RpcHubClientConnectingEventArgs(item.Value!, connectOptions, false, item.Key, null, seqno, timestamp);
                                                // The HostId is the servers-list key and no
                                                // properties are passed; handlers may set Skip.
                                                await OnClientConnectingAsync(connectingArgs).ConfigureAwait(false);

                                                if (!connectingArgs.Skip)
                                                {
                                                    // ConnectOnceAsync is given the HostId key along
                                                    // with the uri and options from the event arguments.
                                                    await m_rpcClient.ConnectOnceAsync(connectingArgs.Uri!, item.Key, connectingArgs.ConnectOptions, connectingArgs)
                                                        .ConfigureAwait(false);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // Errors are logged but not counted; the return ends
                                            // only this one attempt.
                                            if (!IsDisposed) { Log.Hub.TraceError(new TC(TCMS, 3835, nameof(OnSequencedTimerAsync)),
                                                nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync) + " - Error: {0}", ex); }
                                            return;
                                        }
                                        finally
                                        {
                                            semaphore.Release();
                                        }
                                    })).ConfigureAwait(false);
                                }
                            }
                            else
                            {
                                Log.Hub.TraceInformation(new TC(TCMS, 3898, nameof(OnSequencedTimerAsync)),
                                    nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync) + " - No additional servers to connect to");
                            }
                        }
                        else
                        {
                            Log.Hub.TraceInformation(new TC(TCMS, 3903, nameof(OnSequencedTimerAsync)),
                                nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync) + " - No servers list");
                        }
                    }

                    // Reached only when the tick did not return early; early returns leave the
                    // failure flag to the finally block.
                    m_lastRunHadFailures = failedCount > 0;
                }
                catch (Exception ex)
                {
                    // An exception that escapes all the inner handling marks the run as failed, so
                    // the next tick retries.
                    m_lastRunHadFailures = true;
                    if (!IsDisposed) { Log.Hub.TraceError(new TC(TCMS, 3916, nameof(OnSequencedTimerAsync)),
                        nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync) + " - Error: {0}", ex); }
                }
                finally
                {
                    // With nothing connected or failed, the tick counts as unchanged. This covers
                    // skipped uris, empty uri lists, additional-server attempts and early returns
                    // before any attempt.
                    if (connectedCount == 0 && failedCount == 0)
                    {
                        Log.Hub.TraceInformation(new TC(TCMS, 3925, nameof(OnSequencedTimerAsync)), nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync)
                            + " - No changes to existing {0} connection(s)", m_connections.Length);
                    }
                    else
                    {
                        // Early returns skip the assignment at the end of the try, so a failure
                        // counted before such a return is still recorded here.
                        if (failedCount > 0 && !m_lastRunHadFailures) { m_lastRunHadFailures = true; }

                        // Gateway clients also report how many of their connections are virtual.
                        if (m_isGatewayClient)
                        {
                            Log.Hub.TraceInformation(new TC(TCMS, 3936, nameof(OnSequencedTimerAsync)), nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync)
                                + " - Out of {0} uri(s): {1} connected, {2} failed, Connections={3}, Virtual={4}", totalCount, connectedCount, failedCount, m_connections.Length,
                                m_connections.Count(c => c.IsVirtual));
                        }
                        else
                        {
                            Log.Hub.TraceInformation(new TC(TCMS, 3940, nameof(OnSequencedTimerAsync)), nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync)
                                + " - Out of {0} uri(s): {1} connected, {2} failed, Connections={3}", totalCount, connectedCount, failedCount, m_connections.Length);
                        }
                    }

                    // Set only when CheckExistingConnectionsAsync returned true.
                    if (disconnectAllAndResetLease)
                    {
                        lock (ThisLock)
                        {
                            // The null check under ThisLock makes the teardown happen once. The
                            // handler is removed before disposal so the timer no longer calls it;
                            // dispose errors are ignored, and the field is cleared in any case.
                            if (m_sequencedTimer != null)
                            {
                                m_sequencedTimer.DispatchAsync -= OnSequencedTimerAsync;
                                try { m_sequencedTimer.Dispose(); } catch { } finally { m_sequencedTimer = null; }

                                Log.Hub.TraceWarning(new TC(TCMS, 3953, nameof(OnSequencedTimerAsync)), nameof(RpcHubClient) + "." + nameof(OnSequencedTimerAsync)
                                    + " - Restarting in 10 seconds...");

                                // RestartOwner is scheduled on the shared deferred scheduler to
                                // run after ten seconds.
                                Core.StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(Constants.TimeSpanTenSeconds, RestartOwner);
                            }
                        }
                    }
                }
            }
        }
    }
}
