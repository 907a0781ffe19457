/*
 * Supplies the overridable hooks of the RPC hub client: inspector properties that forward to the
 * inner RpcClient held in m_rpcClient, hook methods that raise the client's events, and
 * conversions that hand off to that inner client. Each hook copies its event into a local, checks
 * it for null and invokes it. Most hooks catch handler exceptions and log them only while
 * IsDisposed is false, so a failing subscriber never reaches the caller.
 * OnClientPropertiesReceivedAsync and OnClientPreDisconnectAsync have no catch, so their handler
 * exceptions propagate. Trace context for every log comes from the shared m_tcms metadata.
 */
using System;
using System.Net.WebSockets;
using System.IO;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Net.Sockets;

using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;
using Obrotro.Diagnostics.Tracing;


#nullable enable

namespace Obrotro.Networking.WebSocket.Hub
{
    public partial class RpcHubClient : IDisposable, IAsyncDisposable, IHaveRpcInspectorsCallerSide, IHaveRpcInspectorsDispatchSide
    {
        #region Rpc Inspectors: CallerSide to DispatchSide

        /// <summary>
        /// The Client-prefixed properties read and write the inspectors stored on m_rpcClient
        /// directly, so the hub client keeps no inspector state of its own.
        /// </summary>
        public IRpcRequestOutInspector? ClientRequestOutInspector
        { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_rpcClient.RequestOutInspector;
          [MethodImpl(MethodImplOptions.AggressiveInlining)] set => m_rpcClient.RequestOutInspector = value; }
        public IRpcRequestInInspector? ClientRequestInInspector
        { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_rpcClient.RequestInInspector;
          [MethodImpl(MethodImplOptions.AggressiveInlining)] set => m_rpcClient.RequestInInspector = value; }
        public IRpcReplyOutInspector? ClientReplyOutInspector
        { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_rpcClient.ReplyOutInspector;
          [MethodImpl(MethodImplOptions.AggressiveInlining)] set => m_rpcClient.ReplyOutInspector = value; }
        public IRpcReplyInInspector? ClientReplyInInspector
        { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_rpcClient.ReplyInInspector;
          [MethodImpl(MethodImplOptions.AggressiveInlining)] set => m_rpcClient.ReplyInInspector = value; }
        /// <summary>
        /// The unprefixed virtual inspectors route through the Client-prefixed properties. A
        /// subclass that overrides them can still reach the inner client's inspectors through the
        /// Client-prefixed names.
        /// </summary>
        public virtual IRpcRequestOutInspector? RequestOutInspector
        { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => ClientRequestOutInspector;
          [MethodImpl(MethodImplOptions.AggressiveInlining)] set => ClientRequestOutInspector = value; }
        public virtual IRpcRequestInInspector? RequestInInspector
        { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => ClientRequestInInspector;
          [MethodImpl(MethodImplOptions.AggressiveInlining)] set => ClientRequestInInspector = value; }
        public virtual IRpcReplyOutInspector? ReplyOutInspector
        { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => ClientReplyOutInspector;
          [MethodImpl(MethodImplOptions.AggressiveInlining)] set => ClientReplyOutInspector = value; }
        public virtual IRpcReplyInInspector? ReplyInInspector
        { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => ClientReplyInInspector;
          [MethodImpl(MethodImplOptions.AggressiveInlining)] set => ClientReplyInInspector = value; }

        #endregion Rpc Inspectors: CallerSide to DispatchSide

        /// <summary>
        /// Returns m_tcms re-serialized with a HostId entry set to m_hostId. The dictionary indexer
        /// overwrites any HostId already present. For example, metadata that carries HostId=A with
        /// m_hostId B comes back carrying B.
        /// </summary>
        protected virtual string BuildTcms()
        {
            var tc = new TC(default(TC.Empty), m_tcms);
            // The metadata is taken out as a dictionary so HostId can be set by key before the
            // context is cleared and rebuilt from it.
            var dict = tc.ToMetadataDictionary();
            dict["HostId"] = m_hostId;
            return tc.Clear().Add(dict, true).ToMetadata();
        }

        /// <summary>
        /// Copying the event into a local before the null check keeps an unsubscribe on another
        /// thread from making the invoked reference null between the check and the call.
        /// </summary>
        protected virtual async Task OnClientConnectingAsync(RpcHubClientConnectingEventArgs eventArgs)
        {
            using var logScope = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientConnectingAsync");
            var handler = ClientConnectingAsync;
            if (handler != null)
            {
                try { await handler.InvokeAsync(eventArgs).ConfigureAwait(false); }
                catch (Exception exception)
                {
                    // Handler errors raised after disposal are dropped silently, since teardown
                    // can make subscribers fail.
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnClientConnectingAsync - Error: {0}", exception);
                    }
                }
            }
        }

        protected virtual async Task OnClientConnectingFailedAsync(RpcHubClientConnectingFailedEventArgs eventArgs)
        {
            using var logScope = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientConnectingFailedAsync");
            var handler = ClientConnectingFailedAsync;
            if (handler != null)
            {
                try { await handler.InvokeAsync(eventArgs).ConfigureAwait(false); }
                catch (Exception exception)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnClientConnectingFailedAsync - Error: {0}", exception);
                    }
                }
            }
        }

        protected virtual async Task OnClientConnectionAcceptedAsync(RpcHubClientConnectionAcceptedEventArgs eventArgs)
        {
            using var logScope = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientConnectionAcceptedAsync");
            var handler = ClientConnectionAcceptedAsync;
            if (handler != null)
            {
                try { await handler.InvokeAsync(eventArgs).ConfigureAwait(false); }
                catch (Exception exception)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnClientConnectionAcceptedAsync - Error: {0}", exception);
                    }
                }
            }
        }

        protected virtual async Task OnClientConnectedAsync(RpcHubClientConnectedEventArgs eventArgs)
        {
            using var logScope = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientConnectedAsync");
            // Up to 100 connections, every connection is listed, so the log size grows with the
            // count. Above that, only the connection from the event is written.
            if (m_connections.Length <= 100)
            {
                // The connection being reported is marked with a leading asterisk. Casting both
                // sides to object forces a reference comparison, so any == overload on the
                // connection type is ignored. For example, with connections A and B and an event
                // for B, the log lists " [A]" and "*[B]".
                Log.Hub.TraceVerbose(new TC(m_tcms), "RpcHubClient.OnClientConnectedAsync - {0} Connection(s): {1} \nConnectionsRevision={2}", m_connections.Length, m_connections.Length > 0 ? "\n{\n  " + string.Join(",\n  ", m_connections.Select((c) => ((object)eventArgs.Connection) == ((object)c) ? "*[" + c + "]" : " [" + c + "]")) + "\n}" : "{ }", eventArgs.ConnectionsRevision);
            }
            else // just log the last one, which may not be correct as changes happen
            {
                // Doubled braces print literal braces in the formatted message rather than marking
                // placeholders.
                Log.Hub.TraceVerbose(new TC(m_tcms), "RpcHubClient.OnClientConnectedAsync - {0} Connection(s): \n{{\n  *[{1}]\n   . . .\n}} ConnectionsRevision={2}", m_connections.Length, eventArgs.Connection, eventArgs.ConnectionsRevision);
            }

            var handler = ClientConnectedAsync;
            if (handler != null)
            {
                try { await handler.InvokeAsync(eventArgs).ConfigureAwait(false); }
                catch (Exception exception)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnClientConnectedAsync - Error: {0}", exception);
                    }
                }
            }
        }

        protected virtual async Task OnClientDisconnectedAsync(RpcHubClientDisconnectedEventArgs eventArgs)
        {
            // The connection is part of the entry/exit trace, so each disconnect can be matched to
            // its connection in the log.
            using var logScope = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientDisconnectedAsync - [{0}]", eventArgs.Connection);

            // Same 100-connection threshold as the connected hook. Above it, only the count and
            // the revision are logged.
            if (m_connections.Length <= 100)
            {
                Log.Hub.TraceVerbose(new TC(m_tcms), "RpcHubClient.OnClientDisconnectedAsync - {0} Connection(s): {1} \nConnectionsRevision={2}", m_connections.Length, m_connections.Length > 0 ? "\n{\n   " + string.Join(",\n   ", m_connections.Select((c) => "[" + c + "]")) + "\n}" : "{ }", eventArgs.ConnectionsRevision);
            }
            else
            {
                Log.Hub.TraceVerbose(new TC(m_tcms), "RpcHubClient.OnClientDisconnectedAsync - {0} Connection(s): {{ . . . }} ConnectionsRevision={1}", m_connections.Length, eventArgs.ConnectionsRevision);
            }

            var handler = ClientDisconnectedAsync;
            if (handler != null)
            {
                try { await handler.InvokeAsync(eventArgs).ConfigureAwait(false); }
                catch (Exception exception)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnClientDisconnectedAsync - Error: {0}", exception);
                    }
                }
            }
        }

        /// <summary>
        /// Two-way variant: handlers can fill in eventArgs.Response, and that value is returned to
        /// the caller. There is no catch here, so a handler exception propagates to whoever awaits
        /// this hook. With no subscribers the result is null.
        /// </summary>
        protected virtual async Task<DynamicProperties?> OnClientPropertiesReceivedAsync(RpcHubConnection from, DynamicProperties properties, PropertiesReceivedScenario scenario)
        {
            using var logScope = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientPropertiesReceivedAsync");
            var handler = ClientPropertiesReceivedAsync;
            if (handler != null)
            {
                var eventArgs = new RpcHubClientPropertiesReceivedEventArgs(from, properties, scenario, isOneWay: false);
                await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                // Response is read only after every handler has completed, so whatever value is
                // there when InvokeAsync finishes is what the caller receives.
                return eventArgs.Response;
            }
            return null;
        }

        /// <summary>
        /// One-way variant: it raises the same event as the two-way hook, but any response a
        /// handler sets is discarded and handler exceptions are caught and logged.
        /// </summary>
        protected virtual async Task OnPropertiesReceivedOneWayAsync(RpcHubConnection from, DynamicProperties properties, PropertiesReceivedScenario scenario)
        {
            using var logScope = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnPropertiesReceivedOneWayAsync");
            var handler = ClientPropertiesReceivedAsync;
            if (handler != null)
            {
                try
                {
                    var eventArgs = new RpcHubClientPropertiesReceivedEventArgs(from, properties, scenario, isOneWay: false);
                    await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnPropertiesReceivedOneWayAsync - Error: {0}", exception);
                    }
                }
            }
        }

        /// <summary>
        /// The event args arrive ready-made from the caller and are passed through to the handlers
        /// unchanged.
        /// </summary>
        protected virtual async Task OnServersListReceivedAsync(RpcHubServersListReceivedEventArgs eventArgs)
        {
            using var logScope = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnServersListReceivedAsync");
            var handler = ServersListReceivedAsync;
            if (handler != null)
            {
                try
                {
                    await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnServersListReceivedAsync - Error: {0}", exception);
                    }
                }
            }
        }

        /// <summary>
        /// Handler exceptions are not caught here, so a failure reaches the caller that is
        /// preparing the disconnect.
        /// </summary>
        protected virtual async Task OnClientPreDisconnectAsync(RpcHubConnection from, DynamicProperties properties)
        {
            using var logScope = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientPreDisconnectAsync");
            var handler = ClientPreDisconnectAsync;
            if (handler != null)
            {
                var eventArgs = new RpcHubClientPreDisconnectEventArgs(from, properties);
                await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Exposes the inner RpcClient that the inspector properties and the conversions below
        /// delegate to.
        /// </summary>
        protected virtual RpcClient Owner => m_rpcClient;

        /// <summary>
        /// Writes one information-level trace per completed round trip, with ConnectionId added to
        /// the trace context. Each TimeSpan is written in milliseconds with two decimals. For
        /// example, 1.5 ms of send latency appears as SL=1.50.
        /// </summary>
        protected internal virtual void OnRpcRoundtrip(IRpcHubRoundtripArgs rpcHubRoundtripArgs,
            TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency,
            TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
        {
            Log.Rpc.TraceInformation(new TC(m_tcms).Add("ConnectionId", rpcHubRoundtripArgs.Connection.ConnectionId), "RpcHubClient.OnRpcRoundtrip - [MessageId='{0}', ServiceId='{1}', OperationId='{2}', Local={3:0.00}, Remote={4:0.00}, SL={5:0.00}, NL={6:0.00}, DL={7:0.00}, TL={8:0.00}, HostId='{9}']",
                rpcHubRoundtripArgs.RequestInfo.MessageId, rpcHubRoundtripArgs.RequestInfo.ServiceId, rpcHubRoundtripArgs.RequestInfo.OperationId, localElapsed.TotalMilliseconds, remoteElapsed.TotalMilliseconds, sendLatency.TotalMilliseconds, networkLatency.TotalMilliseconds, dispatchLatency.TotalMilliseconds, totalLatency.TotalMilliseconds, rpcHubRoundtripArgs.Connection.HostId);
        }

        /// <summary>
        /// m_isGatewayClient selects the kind of inner client. Either way the new client receives
        /// this hub client and m_rpcOptions, so an override should pass the same pair to keep the
        /// client tied to this hub client.
        /// </summary>
        protected virtual RpcClient CreateInternalRpcClient()
        {
            if (m_isGatewayClient)
            {
                return new GatewayRpcClient(this, m_rpcOptions);
            }
            return new InternalRpcClient(this, m_rpcOptions);
        }

        /// <summary>
        /// Unlike the async hooks, this raises a synchronous event with this as the sender. The
        /// handlers therefore run to completion on the calling thread before the method returns.
        /// </summary>
        protected virtual void OnVirtualConnectionsAdded(RpcHubVirtualConnectionsAddedEventArgs eventArgs)
        {
            using var logScope = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnVirtualConnectionsAdded");
            var handler = VirtualConnectionsAdded;
            if (handler != null)
            {
                try { handler?.Invoke(this, eventArgs); }
                catch (Exception exception)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnVirtualConnectionsAdded - Error: {0}", exception);
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of OnVirtualConnectionsAdded for removals, with the same catch-and-log handling.
        /// </summary>
        protected virtual void OnVirtualConnectionsRemoved(RpcHubVirtualConnectionsRemovedEventArgs eventArgs)
        {
            using var logScope = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnVirtualConnectionsRemoved");
            var handler = VirtualConnectionsRemoved;
            if (handler != null)
            {
                try { handler?.Invoke(this, eventArgs); }
                catch (Exception exception)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnVirtualConnectionsRemoved - Error: {0}", exception);
                    }
                }
            }
        }

        /// <summary>
        /// The hub connection is unwrapped to its underlying Connection before the call, because
        /// the inner client works with that type. The ! operator only silences the nullable warning
        /// and adds no runtime check.
        /// </summary>
        protected virtual object? ConvertExceptionToResult(RpcHubConnection rpcHubConnection, Exception exception)
        {
            return m_rpcClient!.InternalConvertExceptionToResult(rpcHubConnection.Connection, exception);
        }

        /// <summary>
        /// Uses the same unwrapping as ConvertExceptionToResult. requestInfo lets the inner client
        /// produce an exception for the specific request that returned this result.
        /// </summary>
        protected virtual Exception ConvertResultToException(RpcHubConnection rpcHubConnection, IRpcRequestInfo requestInfo, object? result)
        {
            return m_rpcClient!.InternalConvertResultToException(rpcHubConnection.Connection, requestInfo, result);
        }

        /// <summary>
        /// Unlike the other hooks, this one opens no entry/exit trace scope. The stream goes to
        /// each subscriber as given and is neither read nor disposed here, so any read position a
        /// handler leaves behind is what the next handler sees.
        /// </summary>
        protected internal virtual void OnBytesReceived(RpcHubConnection rpcHubConnection, Stream stream)
        {
            var handler = BytesReceived;
            if (handler != null)
            {
                try { handler.Invoke(this, new RpcHubBytesReceivedEventArgs(rpcHubConnection, stream)); }
                catch (Exception exception)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnBytesReceived - Error: {0}", exception);
                    }
                }
            }
        }
    }
}
