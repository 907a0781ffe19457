/*
 * Tears down the hub client and keeps its connections checked while it runs. Stopping goes in a
 * fixed order: it detaches the network-address handler, disposes the sequenced timer under the
 * instance lock, takes and stops the RPC client, then resets the remaining state. Each step's
 * failure is collected instead of ending the stop early. A timer tick and an RPC client restart
 * both send a check-connection request to each hub connection and dispose any connection whose
 * check fails. A network address change starts a restart of the RPC client without waiting for it,
 * and every handler returns at once when this client or its parent is disposed.
 */
namespace Obrotro.Networking.WebSocket.Hub
{
    using Obrotro.Diagnostics.Tracing;
    using Obrotro.Networking.WebSocket.Core;
    using Obrotro.Networking.WebSocket.Rpc;
    using Obrotro.Networking.WebSocket.Tracing;
    using System;
    using System.Collections.Generic;
    using System.Net.NetworkInformation;
    using System.Net.WebSockets;
    using System.Threading;
    using System.Threading.Tasks;

    using static Obrotro.Networking.WebSocket.Tracing.Log;

    using C = Obrotro.Networking.WebSocket.Rpc.Constants;

    public partial class RpcHubClient : IDisposable, IAsyncDisposable,
                                        IHaveRpcRequestReplyInspectors, IHaveRpcInspectorsDispatchSide,
                                            IHaveRpcRequestInInspector, IHaveRpcReplyOutInspector,
                                        IHaveRpcInspectorsCallerSide,
                                            IHaveRpcRequestOutInspector, IHaveRpcReplyInInspector
    {
        /// <summary>
        /// Every teardown step sits in its own try block, so a failure in one step never skips the
        /// later ones; failures are thrown together at the end.
        /// </summary>
        async Task InternalStopAsync(TimeSpan timeout)
        {
            using var et = RpcDebug.TraceEntryExit($"{nameof(RpcHubClient)}.{nameof(InternalStopAsync)}");

            // The RPC client's stop call later receives TimeLeft from this tracker, which starts
            // from the caller's timeout and has MinTimeLeft set to one second.
            var tt = new TimeoutTracker(timeout)
                { MinTimeLeft = C.TimeSpanOneSecond };

            // The list stays null until a step fails, so null at the end means every step
            // succeeded.
            List<Exception> exceptions = null;

            try
            {
                // After this, further address changes no longer call the handler, which would
                // otherwise start restarts during teardown.
                NetworkChange.NetworkAddressChanged -= this.NetworkChange_NetworkAddressChanged;
            }
            catch (Exception e)
            {
                if (exceptions == null)
                {
                    exceptions = new List<Exception>();
                }

                exceptions.Add(e);
            }

            // The outer test skips the lock when there is no timer. The inner test repeats it
            // because a concurrent stop may have cleared the field before the lock was taken.
            if (this.m_sequencedTimer != null)
            {
                lock (this.ThisLock())
                {
                    if (this.m_sequencedTimer != null)
                    {
                        try
                        {
                            // The tick handler is detached before disposal, so a late tick does
                            // not run a connection sweep on a stopping client.
                            this.m_sequencedTimer.DispatchAsync -= this.OnSequencedTimerAsync;
                        }
                        catch (Exception e)
                        {
                            if (exceptions == null)
                            {
                                exceptions = new List<Exception>();
                            }

                            exceptions.Add(e);
                        }

                        try
                        {
                            try
                            {
                                this.m_sequencedTimer.Dispose();
                            }
                            catch (Exception e)
                            {
                                if (exceptions == null)
                                {
                                    exceptions = new List<Exception>();
                                }

                                exceptions.Add(e);
                            }
                        }
                        finally
                        {
                            // The field is cleared in finally, so a second stop skips the timer
                            // even if Dispose threw.
                            this.m_sequencedTimer = null;
                        }
                    }
                }
            }

            // This reads the current client and swaps null in when the field still holds that
            // value. The address-change handler, which reads the field, then finds no client to
            // restart.
            var tempRpcClient = Interlocked.CompareExchange(ref this.m_rpcClient, null, this.m_rpcClient); // Atomic

            if (tempRpcClient != null)
            {
                try
                {
                    // The restart handler is detached first, so stopping this client cannot start
                    // connection checks.
                    tempRpcClient.RestartedAsync -= this.RpcClient_RestartedAsync;
                }
                catch (Exception e)
                {
                    if (exceptions == null)
                    {
                        exceptions = new List<Exception>();
                    }

                    exceptions.Add(e);
                }

                try
                {
                    await tempRpcClient.StopAsync(tt.TimeLeft).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    if (exceptions == null)
                    {
                        exceptions = new List<Exception>();
                    }

                    exceptions.Add(e);
                }

                try
                {
                    // Dispose still runs when StopAsync threw, because each call has its own try
                    // block.
                    await tempRpcClient.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    if (exceptions == null)
                    {
                        exceptions = new List<Exception>();
                    }

                    exceptions.Add(e);
                }
            }

            try
            {
                this.ResetNonDisposables();
            }
            catch (Exception e)
            {
                if (exceptions == null)
                {
                    exceptions = new List<Exception>();
                }

                exceptions.Add(e);
            }

            // When only the timer's Dispose fails, that exception is thrown itself. When the
            // timer's Dispose and StopAsync both fail, an AggregateException holds the two
            // exceptions in step order.
            if (exceptions != null)
            {
                throw (exceptions.Count == 1)
                    ? exceptions[0]
                    : new AggregateException(exceptions);
            }
        }

        /// <summary>
        /// On each timer tick, sends one check-connection request to each connection in turn, as
        /// long as the socket state carried by the tick is Open.
        /// </summary>
        async Task OnSequencedTimerAsync(object sender, SequencedTimerEventArgs e)
        {
            using var et = RpcDebug.TraceEntryExit($"{nameof(RpcHubClient)}.{nameof(OnSequencedTimerAsync)}");

            if (this.IsParentDisposed || this.DisposeTracker.IsDisposed)
            {
                return;
            }

            // The sweep runs through the exclusive-lock helper of m_sequencedTimerAsyncEnter. Its
            // boolean result only selects a return, which ends the method the same way as falling
            // through.
            if (!await this.m_sequencedTimerAsyncEnter.RunWithExclusiveLockSynchronizationFreeAsync(async () =>
            {
                foreach (var conn in this)
                {
                    // Disposal is re-checked per connection because each send awaits, and the
                    // client may be disposed in between.
                    if (this.IsParentDisposed || this.DisposeTracker.IsDisposed)
                    {
                        return;
                    }

                    // This state comes from the tick's event args, not from the connection, so a
                    // non-Open state ends the whole sweep.
                    if (e.WebSocketState != WebSocketState.Open)
                    {
                        return;
                    }

                    var request = new RpcHubCheckConnectionRequest();

                    var isSuccess = false;

                    try
                    {
                        isSuccess = await conn.SendWithRetransmitOneWayAsync<RpcHubCheckConnectionRequest>(conn.DefaultTimeout, request).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // A throwing send disposes that connection and rethrows, which ends the
                        // loop. With three connections where the second fails, the first is
                        // checked, the second is disposed and the third gets no request this tick.
                        try
                        {
                            await conn.DisposeAsync().ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                            RpcDebug.Log.Warning("error during dispose after check connection failed.");
                        }

                        // Must be the last statement
                        throw new Exception($"Unexpected error when sending {nameof(RpcHubCheckConnectionRequest)}.", ex);
                    }

                    if (!isSuccess)
                    {
                        try
                        {
                            await conn.DisposeAsync().ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                            RpcDebug.Log.Warning("error during dispose after check connection failed.");
                        }

                        // Must be the last statement
                        throw new Exception("Check connection failed.");
                    }
                }
            }).ConfigureAwait(false))
            {
                return;
            }
        }

        /// <summary>
        /// Responds to the RPC client restarting by checking every connection in parallel. The
        /// handler itself does not wait for the checks.
        /// </summary>
        async Task RpcClient_RestartedAsync(object sender, EventArgs e)
        {
            using var et = RpcDebug.TraceEntryExit($"{nameof(RpcHubClient)}.{nameof(RpcClient_RestartedAsync)}");

            if (this.IsParentDisposed || this.DisposeTracker.IsDisposed)
            {
                return;
            }

            async Task checkAll()
            {
                // Even if one fails, let the rest try

                var tasks = new List<Task>();
                
                foreach (var conn in this)
                {
                    tasks.Add(RpcClient_RestartedAsync_checkOneAsync(conn));
                }

                // WhenAny waits at most one second, and its result is dropped. A check that fails,
                // even within that second, does not rethrow here.
                var allTask = Task.WhenAll(tasks);

                await Task.WhenAny(allTask, Task.Delay(C.TimeSpanOneSecond)).ConfigureAwait(false);
            }

            // Checks one connection. A failing check disposes that connection and faults only this
            // task.
            async Task RpcClient_RestartedAsync_checkOneAsync(RpcHubConnection conn)
            {
                if (this.IsParentDisposed || this.DisposeTracker.IsDisposed)
                {
                    return;
                }

                // Unlike the timer sweep, this uses the connection's own socket state. A closed
                // connection is skipped rather than ending the other checks.
                if (conn.RpcConnection.WebSocketState != WebSocketState.Open)
                {
                    return;
                }

                var request = new RpcHubCheckConnectionRequest();

                var isSuccess = false;

                try
                {
                    isSuccess = await conn.SendWithRetransmitOneWayAsync<RpcHubCheckConnectionRequest>(conn.DefaultTimeout, request).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    try
                    {
                        await conn.DisposeAsync().ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        RpcDebug.Log.Warning("error during dispose after check connection failed.");
                    }

                    // Must be the last statement
                    throw new Exception($"Unexpected error when sending {nameof(RpcHubCheckConnectionRequest)}.", ex);
                }

                // A send that completes but reports no success is treated like a throwing one: the
                // connection is disposed and an exception ends this task.
                if (!isSuccess)
                {
                    try
                    {
                        await conn.DisposeAsync().ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        RpcDebug.Log.Warning("error during dispose after check connection failed.");
                    }

                    // Must be the last statement
                    throw new Exception("Check connection failed.");
                }
            }

            // This method always return quickly.

            var _ = checkAll(); 
        }

        /// <summary>
        /// Starts a restart of the RPC client whenever a network address changes, with a one-second
        /// argument, and does not await it.
        /// </summary>
        void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            using var et = RpcDebug.TraceEntryExit($"{nameof(RpcHubClient)}.{nameof(NetworkChange_NetworkAddressChanged)}");

            if (this.IsParentDisposed || this.DisposeTracker.IsDisposed)
            {
                return;
            }

            // The field is read once into a local, so a concurrent stop that nulls it cannot turn
            // the following call into a null dereference.
            var rpcClient = this.m_rpcClient;

            if (rpcClient != null)
            {
                // This method always return quickly.

                var _ = rpcClient.RestartAsync(C.TimeSpanOneSecond); 
            }
        }
    }
}
