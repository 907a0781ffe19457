/*
 * Keeps the hub client's view of its peer connections and servers list current, and keeps a shared
 * table of named RpcHubClient-derived instances held by weak references.
 * CheckExistingConnectionsAsync asks each real client connection for its status. It applies any
 * servers list a reply carries through NewServersListAsync, and its true result signals that a
 * reset is needed. OnRefreshServersListAsync, RpcClient_RestartedAsync and
 * NetworkChange_NetworkAddressChanged schedule runs of m_sequencedTimer. In the code shown, the
 * servers-list revision fields and m_serversList are written only under ThisLock, and the static
 * s_instances table is guarded by locking on itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Abstracts the details of a RPC system built over a hub-based network, based on the WebSocket protocol (RFC 6455)
    /// capable of tunneling HTTP traffic over WebSocket gateways.
    /// </summary>
    public partial class RpcHubClient : IDisposable, IAsyncDisposable, IHaveRpcInspectorsCallerSide, IHaveRpcInspectorsDispatchSide
    {
        /// <summary>
        /// Returns true when the incoming connection should replace the existing one for the host.
        /// Example: existing sequence 5 and incoming 6 gives true whatever the times are. Existing
        /// 5 at time t and incoming 4 at t plus one second also gives true, because of the time
        /// check. Equal sequences with equal times give false.
        /// </summary>
        protected bool IncomingConnectionIsNewer(string hostId, int existingConnectSequence, 
                                                 DateTime existingConnectTime, int incomingConnectSequence,
                                                 DateTime incomingConnectTime)
        {
            Log.Hub.TraceEntry(new TC(m_tcms),
                "RpcHubClient.IsNewConnectSequence - [HostId={0}] [CurrentSequence={1}, CurrentTime={2}] [IncomingSequence={3}, IncomingTime={4}]",
                hostId, existingConnectSequence, existingConnectTime, incomingConnectSequence, incomingConnectTime);

            // Sequence is checked first, and time decides only when the incoming sequence is not
            // higher. So a lower sequence with a later time still counts as newer.
            if (incomingConnectSequence > existingConnectSequence)
            {
                Log.Hub.TraceExit(new TC(m_tcms), "RpcHubClient.IsNewConnectSequence - - Return true because incoming has higher sequence");
                return true;
            }
            else if (incomingConnectTime > existingConnectTime)
            {
                Log.Hub.TraceExit(new TC(m_tcms), "RpcHubClient.IsNewConnectSequence - Return true because incoming has newer time");
                return true;
            }

            Log.Hub.TraceExit(new TC(m_tcms), "RpcHubClient.IsNewConnectSequence - Return false");
            return false;
        }

        /// <summary>
        /// Hooks that do nothing here. The Before hook runs once before any connection is checked.
        /// The After hook runs only for connections whose reply was fully processed, not for a
        /// Reset reply or a failed call.
        /// </summary>
        internal virtual void BeforeCallingCheckConnection(RpcHubCheckConnectionRequest request) { }
        internal virtual void AfterCallingCheckConnection(RpcHubConnection rpcHubConnection, RpcHubCheckConnectionReply reply) { }
        /// <summary>
        /// Returns true when the caller should reset: a reply reported Reset, or a servers-list
        /// refresh was pending and no checked connection returned a list. Otherwise it returns
        /// false, including when no connection could be checked at all.
        /// </summary>
        private async Task<bool> CheckExistingConnectionsAsync(RpcHubCheckConnectionRequest rpcHubCheckConnectionRequest)
        {
            using var _ = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.CheckExistingConnectionsAsync - Check existing connections");

            BeforeCallingCheckConnection(rpcHubCheckConnectionRequest);

            // serversList keeps the last list received in this pass, so a later reply overwrites
            // an earlier one. checkConnectionAsyncCalled becomes true once any reply has been
            // fully handled.
            IReadOnlyDictionary<string, System.Uri> serversList = null;
            bool checkConnectionAsyncCalled = false;
            bool doReset = false;
            // m_connections is read once here, so if the array is swapped during the awaits, the
            // loop keeps walking the old one. Virtual connections are not queried; they are only
            // handled by the gateway cleanup below.
            foreach (var item in m_connections.Where(c => !c.IsVirtual && c.IsClient))
            {
                try
                {
                    var rpcHubServer = item.GetChannel<IRpcHubServer>(RpcHubServerServiceId);
                    // The timeout is set before every call, so each check runs under
                    // CheckConnectionTimeout.
                    RpcContext.CallerSide.SendTimeout = m_clientOptions.CheckConnectionTimeout;
                    var rpcHubCheckConnectionReply = await rpcHubServer.CheckConnectionAsync(rpcHubCheckConnectionRequest)
                                                                       .ConfigureAwait(false);
                    // A Reset reply stops the loop, and any remaining connections go unchecked for
                    // this pass. The gateway cleanup below still runs before true is returned.
                    if (rpcHubCheckConnectionReply.Status == RpcHubCheckConnectionStatus.Reset)
                    {
                        doReset = true;

                        Log.Hub.TraceWarning(new TC(m_tcms),
                                "RpcHubClient.CheckExistingConnectionsAsync - [HostId='{0}', ConnectionId='{1}', Status={2}]",
                                item.HostId, item.ConnectionId, rpcHubCheckConnectionReply.Status);
                        break;
                    }

                    Log.Hub.TraceInformation(new TC(m_tcms),
                            "RpcHubClient.CheckExistingConnectionsAsync - [HostId='{0}', ConnectionId='{1}', Status={2}]",
                            item.HostId, item.ConnectionId, rpcHubCheckConnectionReply.Status);

                    if (rpcHubCheckConnectionReply.ServersList != null)
                    {
                        // The revision is copied into the shared request, so connections later in
                        // this loop are sent the newer revision number.
                        await NewServersListAsync(item, rpcHubCheckConnectionReply.ServersList,
                                                  rpcHubCheckConnectionReply.ServersListRevisionNumber)
                              .ConfigureAwait(false);
                        serversList = rpcHubCheckConnectionReply.ServersList;
                        rpcHubCheckConnectionRequest.ServersListRevisionNumber =
                            rpcHubCheckConnectionReply.ServersListRevisionNumber;
                    }

                    m_connectedClients.Record(rpcHubCheckConnectionReply.ConnectedClients);
                    AfterCallingCheckConnection(item, rpcHubCheckConnectionReply);
                    checkConnectionAsyncCalled = true;
                }
                catch (Exception x)
                {
                    // A failure on one connection never stops the loop. If it is already closing,
                    // it is only logged. If it is still open, it is disconnected with the
                    // exception message as the reason. After disposal, nothing is logged.
                    if (!IsDisposed)
                    {
                        if (item.Connection.IsClosedOrClosing)
                        {
                            var tc = new TC(m_tcms);
                            tc.Add("*Event");
                            tc.Add("EventName", "CheckConnectionAsyncFailed");
                            Log.Hub.TraceWarning(tc,
                                                 "RpcHubClient.CheckExistingConnectionsAsync - [HostId='{0}', ConnectionId='{1}'] Disconnected",
                                                 item.HostId, item.ConnectionId);
                        }
                        else
                        {
                            var tc = new TC(m_tcms);
                            tc.Add("*Event");
                            tc.Add("EventName", "CheckConnectionAsyncFailed");
                            Log.Hub.TraceError(tc,
                                               "RpcHubClient.CheckExistingConnectionsAsync - [HostId='{0}', ConnectionId='{1}'] Error: {2}",
                                               item.HostId, item.ConnectionId, x);

                            try
                            {
                                await item.Connection.DisconnectAsync(x.Message).ConfigureAwait(false);
                            }
                            catch (Exception exc)
                            {
                                if (!IsDisposed)
                                {
                                    Log.Hub.TraceError(new TC(m_tcms),
                                                       "RpcHubClient.CheckExistingConnectionsAsync - Error attempting to disconnect [{0}]:" +
                                                       Environment.NewLine + "{1}",
                                                       item, exc);
                                }
                            }
                        }
                    }
                }
            }

            // Virtual connections that are still open while their gateway is closing are captured
            // now as an array. That fixes the set that the deferred callback will look at.
            if (m_isGatewayClient)
            {
                var danglingConnections = m_connections.Where(c => c.IsVirtual && !c.IsClosedOrClosing && c.Gateway.IsClosedOrClosing)
                                                       .EnumerableToVector();
                if (danglingConnections.Length > 0)
                {
                    // We allow a grace period before disregarding a reported-dangling connection. This is because the
                    // peer node throttles these notifications, so it may still notice later on that the connection in
                    // fact is closed so we close it too. Otherwise this connection will stick around forever.
                    StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(Constants.TimeSpanTenSeconds, _ =>
                    {
                        // Runs ten seconds later on the scheduler. Each connection is checked
                        // again and disconnected only if it is still open. An error on one is
                        // logged and does not stop the rest.
                        foreach (var virtualConnection in danglingConnections)
                        {
                            try
                            {
                                if (!virtualConnection.IsClosedOrClosing)
                                {
                                    var tc = new TC(m_tcms);
                                    tc.Add("*Event");
                                    tc.Add("Guid", "45DBFF1A-32E7-4919-93BB-E4BA14E1D56A");
                                    Log.Hub.TraceWarning(tc,
                                            "RpcHubClient.CheckExistingConnectionsAsync - UNEXPECTED: Removing dangling Virtual connection [HostId='{0}', ConnectionId='{1}']",
                                            virtualConnection.HostId, virtualConnection.ConnectionId);

                                    // The scheduled callback is synchronous, so the disconnect is
                                    // waited on in place.
                                    virtualConnection.Connection.DisconnectAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                                }
                            }
                            catch (Exception exc)
                            {
                                if (!IsDisposed)
                                {
                                    Log.Hub.TraceError(new TC(m_tcms),
                                                       "RpcHubClient.CheckExistingConnectionsAsync - Error attempting to disconnect [{0}]:" +
                                                       Environment.NewLine + "{1}",
                                                       virtualConnection, exc);
                                }
                            }
                        }
                    });
                }
            }

            // Returning here skips the RequestUri updates below, so a list received in the same
            // pass is stored but never applied to connections.
            if (doReset)
            {
                //===================================================
                // ServerId changed, we need to reset all clients
                //===================================================

                return true;
            }

            if (serversList != null)
            {
                // Only hosts already present in m_connectionsByHostId are updated. List entries
                // with no matching connection are ignored.
                foreach (var item in serversList)
                {
                    if (m_connectionsByHostId.TryGetValue(item.Key, out var connection))
                    {
                        // Never use a ServersList to modify a connectionVirtual.RequestUri
                        if (!connection.IsVirtual)
                        {
                            connection.RequestUri = item.Value;
                        }
                    }
                }
            }
            else if (checkConnectionAsyncCalled &&
                 rpcHubCheckConnectionRequest.ServersListRevisionNumber < m_serversListRevisionToFetch)
            {
                // Someone requested a refresh, but for some reason the ServersList was not sent, so we stop trying...

                lock (ThisLock)
                {
                    // Example: the request is at revision 3, the revision to fetch is 5, and no
                    // reply carried a list. Both values become 0 and the list is dropped, so this
                    // branch no longer matches until a new refresh raises the revision to fetch.
                    m_serversListRevision = m_serversListRevisionToFetch = default;
                    m_serversList = null;
                }

                Log.Hub.TraceWarning(new TC(m_tcms), "RpcHubClient.CheckExistingConnectionsAsync - ServersList was expected but never retrieved.");

                return true;
            }

            return false;
        }

        /// <summary>
        /// Stores the list and its revision even if that revision is lower than the stored one. The
        /// revision to fetch only moves up: with 7 pending, a list at revision 5 leaves it at 7,
        /// while a list at 9 raises it to 9.
        /// </summary>
        private async Task NewServersListAsync(RpcHubConnection rpcHubConnection,
                                               IReadOnlyDictionary<string/*HostId*/, System.Uri> serversList,
                                               long serversListRevision)
        {
            lock (ThisLock)
            {
                m_serversListRevision = serversListRevision;
                m_serversList = serversList;
                // in case we receive a new set of endpoints, we want to make sure that we don't fetch an older revision
                if(serversListRevision > m_serversListRevisionToFetch ) { 
                    m_serversListRevisionToFetch = serversListRevision;
                }
            }

            // Doubled braces produce literal braces. Each entry prints as { 'hostId', 'uri' } on
            // its own indented line, followed by the connection the list came from.
            var serializedServersList = string.Format(CultureInfo.InvariantCulture,
                "RpcHubClient.NewServersList - [Count={0}, Revision={1}]" + Environment.NewLine +
                "{{" + Environment.NewLine +
                "   {2}" + Environment.NewLine +
                "}}" + Environment.NewLine +
                "Received from: [{3}]",
                serversList.Count, serversListRevision,
                string.Join("," + Environment.NewLine + "   ",
                            serversList.Select(item => string.Format(CultureInfo.InvariantCulture,
                                "{{ '{0}', '{1}' }}", item.Key, item.Value))),
                rpcHubConnection);

            Log.Hub.TraceInformation(new TC(m_tcms), serializedServersList);

            // The event is raised after the lock is released, so handlers do not run while
            // ThisLock is held.
            await OnServersListReceivedAsync(new RpcHubServersListReceivedEventArgs(rpcHubConnection, serversList, serversListRevision)).ConfigureAwait(false);
        }

        /// <summary>
        /// Records a newer revision to fetch and schedules a timer run after the given delay. It
        /// returns the current stored revision, which is 0 after a forced call. Example: stored 4,
        /// to-fetch 4, new 6 sets to-fetch to 6, schedules a run and returns 4. A new value of 4
        /// changes nothing. Without a timer, nothing is recorded.
        /// </summary>
        private Task<long> OnRefreshServersListAsync(RpcHubConnection from, long newRevision, TimeSpan delay, bool force)
        {
            lock (ThisLock)
            {
                if (force)
                {
                    // Forcing clears only the stored revision. newRevision must still exceed the
                    // revision to fetch before anything is scheduled.
                    m_serversListRevision = 0;
                }

                if (newRevision > m_serversListRevision && newRevision > m_serversListRevisionToFetch && m_sequencedTimer != null)
                {
                    Log.Hub.TraceInformation(new TC(m_tcms),
                        "RpcHubClient.OnRefreshServersListAsync - [From='{0}', CurrentRevision={1}, RevisionToFetch={2}, NewRevision={3}, Force={4}]",
                        from.HostId, m_serversListRevision, m_serversListRevisionToFetch, newRevision, force);

                    m_serversListRevisionToFetch = newRevision;

                    Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.OnRefreshServersListAsync - Scheduling timer run...");

                    // The schedule call is started on the thread pool and not awaited, so the lock
                    // is not held across it and the returned task completes right away.
                    Task.Run(() => m_sequencedTimer.ScheduleInAsync(delay, false, true));
                }

                return Task.FromResult(m_serversListRevision);
            }
        }

        /// <summary>
        /// Shuffles the array in place by walking from the end and swapping each slot with a random
        /// slot at or before it. Example with three items: at n=2, k is drawn from 0 to 2 and
        /// swapped; at n=1, k is drawn from 0 to 1; then it stops. Arrays of length 0 or 1 are left
        /// unchanged.
        /// </summary>
        private static void Shuffle(RpcHubUriInfo[] list)
        {
            int n = list.Length - 1;
            if (n < 1) return;
            do
            {
                var k = s_rng.Next(0, n + 1);
                var value = list[n];
                list[n] = list[k];
                list[k] = value;
                --n;
            }
            while (n > 0);
        }

        /// <summary>
        /// Resets the servers state after the RPC client restarted.
        /// </summary>
        /// <param name="e">Ignored.</param>
        private Task RpcClient_RestartedAsync(EventArgs e)
        {
            // Drops all servers-list state and every connection, then builds a new timer so its
            // interval sequence starts over.
            using var _ = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.RpcClient_RestartedAsync");

            lock (ThisLock)
            {
                m_serversListRevision = m_serversListRevisionToFetch = 0;
                m_serversList = null;

                // Locks are taken in the order ThisLock, then m_connectionsByHostId. The
                // connection array is swapped to an empty one atomically, so readers see either
                // the old array or the empty one.
                lock (m_connectionsByHostId)
                {
                    // The gateway restarted, resetting all servers
                    m_connectionsByHostId.Clear();
                    Interlocked.Exchange(ref m_connections, Array.Empty<RpcHubConnection>());
                }

                // The handler is detached from the old timer so its pending dispatches no longer
                // call this client.
                if (m_sequencedTimer != null) m_sequencedTimer.DispatchAsync -= OnSequencedTimerAsync;
                // Uses the configured interval sequencer, or a Fibonacci sequencer when none is
                // set.
                m_sequencedTimer = new SequencedTimer(m_clientOptions.CheckConnectionsIntervalSequencer ?? new FibonacciIntervalSequencer(), m_tcms);
                m_sequencedTimer.DispatchAsync += OnSequencedTimerAsync;
                
                Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.RpcClient_RestartedAsync - Scheduling timer run...");
                
                // A first run is scheduled with zero delay as soon as the timer is rebuilt.
                Task.Run(() => m_sequencedTimer.ScheduleInAsync(TimeSpan.Zero, true, true));
            }

            return Task.CompletedTask;
        }

        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs eventArgs)
        {
            using var _ = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.NetworkChange_NetworkAddressChanged");

            lock (ThisLock)
            {
                // Before the first restart there is no timer, so an address change then does
                // nothing.
                if (m_sequencedTimer != null)
                {
                    Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.NetworkChange_NetworkAddressChanged - Scheduling timer run...");
                    Task.Run(() => m_sequencedTimer.ScheduleInAsync(TimeSpan.Zero, true, true));
                }
            }
        }

        /// <summary>
        /// Gets or creates an instance of a RpcHubClient-derived type, using a weak reference, keyed by the type name and the instance name.
        /// </summary>
        /// <typeparam name="T">Any type that inherits from RpcHubClient.</typeparam>
        /// <param name="instanceName">A name for the instance. Must not be null.</param>
        /// <param name="newInstance">A method that must create a new instance of this type.</param>
        /// <returns>Either an existing instance, or a new instance.</returns>
        protected static T GetInstance<T>(string instanceName, Func<T> newInstance) where T : RpcHubClient
        {
            if (instanceName == null) throw new ArgumentNullException(nameof(instanceName));
            if (newInstance == null) throw new ArgumentNullException(nameof(newInstance));

            // Example: the name "a" gives the key made of T's assembly-qualified name followed by
            // ", InstanceName=a". The same name under different types therefore gives separate
            // entries.
            var key = typeof(T).AssemblyQualifiedName + ", InstanceName=" + instanceName;
            lock (s_instances)
            {
                T instance;
                if (s_instances.TryGetValue(key, out var weakRef) && weakRef.IsAlive)
                {
                    instance = (T)weakRef.Target;
                    // An existing instance gets an extra reference. A newly created one is not
                    // counted here.
                    instance.AddRef();
                }
                else
                {
                    instance = newInstance();
                    // The exact-type check keeps a derived instance from being stored under a base
                    // type's key, where the other lookups would cast it as T.
                    if (instance.GetType() != typeof(T))
                        throw new InvalidOperationException($"Plymorphism not allowed. Instance must be of exactly the same type as typeof(T).");
                    // A key whose weak reference is dead is still present, so its entry is
                    // overwritten with the new instance.
                    s_instances[key] = new WeakReference(instance, true);
                }

                return instance;
            }
        }

        /// <summary>
        /// Atomic increment, so concurrent GetInstance callers each add one. RestartOwner treats a
        /// count of zero as having no owners.
        /// </summary>
        public void AddRef()
        {
            Interlocked.Increment(ref m_refCount);
        }

        /// <summary>
        /// Gets a previously allocated instance of an <see cref="RpcHubClient"/>-derived type by its instance name, using a weak reference.
        /// </summary>
        /// <param name="instanceName">The name of the instance.</param>
        /// <returns>Returns the instance if found, else null..</returns>
        public static RpcHubClient LookupInstance(string instanceName)
        {
            // Only the name suffix is matched, so any type registered under that name can be
            // returned. When several types share the name, the result depends on the enumeration
            // order of s_instances.
            var instanceNameKeySuffix = ", InstanceName=" + instanceName;
            lock (s_instances)
            {
                return s_instances.Where(item => item.Key.EndsWith(instanceNameKeySuffix, StringComparison.Ordinal) && item.Value.IsAlive)
                                  .Select(item => (RpcHubClient)item.Value.Target)
                                  .FirstOrDefault();
            }
        }

        /// <summary>
        /// Gets an existing instance of an <see cref="RpcHubClient"/>-derived type, using a weak reference.
        /// </summary>
        /// <typeparam name="T">Any type that inherits from RpcHubClient.</typeparam>
        /// <param name="instanceName">The name of the instance.</param>
        /// <returns>Returns the instance if found, else null..</returns>
        public static T LookupInstance<T>(string instanceName) where T : RpcHubClient
        {
            // Uses the full key, so only an instance stored under exactly T is found.
            var key = typeof(T).AssemblyQualifiedName + ", InstanceName=" + instanceName;
            lock (s_instances)
            {
                if (s_instances.TryGetValue(key, out var weakRef) && weakRef.IsAlive)
                    return (T)weakRef.Target;
                return default;
            }
        }

        /// <summary>
        /// Gets all the existing instances.
        /// </summary>
        /// <returns>Array of instances, or empty vector.</returns>
        public static RpcHubClient[] GetInstances()
        {
            lock (s_instances)
            {
                // Dead entries are skipped but not removed. The result is built into an array
                // while the lock is held.
                return s_instances.Where(item => item.Value.IsAlive)
                                  .Select(item => (RpcHubClient)item.Value.Target)
                                  .EnumerableToVector();
            }
        }

        /// <summary>
        /// Gets all the existing instances as the specified generic type.
        /// </summary>
        /// <returns>Array of instances, or empty vector.</returns>
        public static T[] GetInstances<T>() where T : RpcHubClient
        {
            lock (s_instances)
            {
                // The type must equal T exactly, so instances of types derived from T are left
                // out.
                return s_instances.Where(item => item.Value.IsAlive && item.Value.Target.GetType() == typeof(T))
                                  .Select(item => (T)item.Value.Target)
                                  .EnumerableToVector();
            }
        }

        /// <summary>
        /// Runs Rpcclient Restart...
        /// </summary>
        /// <param name="state">Ignored.</param>
        protected void RestartOwner(object state)
        {
            // Does nothing when the reference count is zero. It waits for the RPC client restart,
            // skips it when m_rpcClient is null, and logs any error instead of rethrowing it to
            // the thread-pool caller.
            using var _ = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.ReStartOwner");
            try
            {
                if (m_refCount == 0)
                {
                    // Since this is executed from a ThreadPool WaitCallback, we might still get a call if it was already scheduled
                    return;
                }

                m_rpcClient?.RestartAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (Exception exc)
            {
                Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.ReStartOwner - Error: {0}", exc);
            }
        }
    }
}
