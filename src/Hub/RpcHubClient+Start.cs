/*
 * Configures and starts the hub client and can force a reconnect. One StartClientAsync overload
 * adapts a plain URI source to the RpcHubGetUrisToConnectTo delegate. SetRpcOptions merges
 * caller-supplied RpcOptions with the existing registrations and then applies settings from the
 * client options. StartGatewayClientAsync enforces gateway prerequisites before starting, and
 * ProcessNewUrisAsync optionally disconnects everything before scheduling the sequenced timer to
 * run immediately.
 */
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Hub;

public partial class RpcHubClient
{
#pragma warning disable 1573
    /// <summary>
    /// The delegate argument is ignored, and each Uri is wrapped in an RpcHubUriInfo with only Uri
    /// set. t.Result rethrows a faulted or cancelled source as AggregateException. The Select is
    /// lazy, so wrapping happens when the sequence is enumerated.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Task StartClientAsync(string hostId, Func<Task<IEnumerable<Uri>>> getUrisToConnectToAsync, RpcHubClientOptions? options = null, bool waitForFirstRun = true) =>
        StartClientAsync(hostId, (_) => getUrisToConnectToAsync().ContinueWith(t => t.Result.Select(uri => new RpcHubUriInfo { Uri = uri }), TaskScheduler.Default), options, waitForFirstRun);
#pragma warning restore 1573

    /// <summary>
    /// Reads m_clientOptions, so that field must be set first. The factory's options would
    /// otherwise lose the bytes service, proxies and services registered so far, so those three are
    /// copied across before the swap.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected void SetRpcOptions()
    {
        // RpcOptions provided?
        if (m_clientOptions.RpcOptions != null)
        {
            // get new options
            RpcOptions optionsNew = m_clientOptions.RpcOptions();

            // preserve messages/services from original m_rpcOptions
            optionsNew.m_bytesService = m_rpcOptions.m_bytesService;
            optionsNew.m_rpcProxies = m_rpcOptions.m_rpcProxies;
            optionsNew.m_rpcServices = m_rpcOptions.m_rpcServices;

            // replace existing
            m_rpcOptions = optionsNew;
        }

        // MaxMessageSize
        m_rpcOptions.MaxMessageSize = m_clientOptions.MaxMessageSize;
        // These assignments run whether or not a factory was given. They override anything the
        // factory set, including with null inspectors.
        m_rpcOptions.PassThroughKnownExceptions = m_clientOptions.PassThroughKnownExceptions;
        m_rpcOptions.RequestOutInspector = m_clientOptions.RequestOutInspector;
        m_rpcOptions.RequestInInspector = m_clientOptions.RequestInInspector;
        m_rpcOptions.ReplyOutInspector = m_clientOptions.ReplyOutInspector;
        m_rpcOptions.ReplyInInspector = m_clientOptions.ReplyInInspector;
    }

    /// <summary>
    /// options must be non-null because it is read at once. The coerced settings are written into
    /// the options object passed in. The gateway proxy and service are added before
    /// StartClientAsync is called.
    /// </summary>
    public virtual async Task StartGatewayClientAsync(string hostId, RpcHubGetUrisToConnectTo getUrisToConnectToAsync, RpcHubClientOptions options)
    {
        using var scope = Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.StartGatewayClientAsync");

        // this is a gateway 'C2G' (client-to-gateway) client
        m_isGatewayClient = true;

        if (!options.BytesEnabled)
        {
            options.BytesEnabled = true;
            Log.Hub.TraceVerbose(new TC(m_tcms), "RpcHubClient.StartGatewayClientAsync - Coerced BytesEnabled = True because it's needed for Gateway client functionality.");
        }
        // Any other value, such as 3, is replaced by 1 and logged; a value already at 1 is left
        // alone with no log entry.
        if (options.MaxBaseUrisToConnectTo != 1)
        {
            Log.Hub.TraceVerbose(new TC(m_tcms), "Changing m_options.MaxBaseUrisToConnectTo to 1");
            options.MaxBaseUrisToConnectTo = 1;
        }
        
        // insert 'GW' RPC services
        m_rpcOptions.AddProxies(new RpcProxy<IRpcGatewayServer>() { m_serviceId = RpcGatewayServerServiceId });
        m_rpcOptions.AddServices(new RpcService<IRpcGatewayClient>(RpcHubClientServiceId) { m_serviceId = RpcGatewayClientServiceId });

        // start
        await StartClientAsync(hostId, getUrisToConnectToAsync, options, true).ConfigureAwait(false);
    }

    public async Task ProcessNewUrisAsync(bool reConnect)
    {
        // if 'reConnect' then disconnect all connections (websockets) and 'SequencedTimer' will force a list refresh and reconnect
        if (reConnect)
        {
            // disconnect 'gatewayClinet' (if it's running)
            if (m_isGatewayClient)
            {
                // A missing gateway connection is skipped. A disconnect error is logged only while
                // the client is not disposed, and it does not prevent the loop below from running.
                if (m_gatewayConnection is { } gatewayConnection)
                {
                    try
                    {
                        await gatewayConnection.Connection.DisconnectAsync().ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        if (!IsDisposed) Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.ProcessNewUrisAsync - Error attempting to disconnect [{0}]:" + Environment.NewLine + "{1}", gatewayConnection, e);
                    }
                }
            }

            // disconnect all connections
            var connections = m_connections;
            // The loop walks a local copy of the array reference, so reassigning m_connections
            // during the awaits does not change which connections are visited. Each disconnect has
            // its own try, so one failure does not skip the rest.
            for (int i = 0; i < connections.Length; i++)
            {
                var connection = connections[i];
                try
                {
                    await connection.Connection.DisconnectAsync().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    if (!IsDisposed) Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.ProcessNewUrisAsync - Error attempting to disconnect [{0}]:" + Environment.NewLine + "{1}", connection, e);
                }
            }
        }

        // if list should be refetched, trigger it to happen now
        await m_sequencedTimer.ScheduleInAsync(TimeSpan.Zero, true, true).ConfigureAwait(false);
    }
}
