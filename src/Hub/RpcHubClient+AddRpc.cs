/*
 * Adds to or prunes the RPC services, proxies and encoder/decoder known types held in
 * m_rpcOptions, and each method returns the same client so calls can be chained. Pruning keeps
 * only entries whose ServiceId begins with '*', the prefix that all of the hub's built-in service
 * ids use.
 */
using System.Linq;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Hub;

public partial class RpcHubClient
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public RpcHubClient AddServices(params RpcService[] services)
    {
        m_rpcOptions.AddServices(services);
        return this;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public RpcHubClient AddProxies(params RpcProxy[] proxies)
    {
        m_rpcOptions.AddProxies(proxies);
        return this;
    }

    /// <summary>
    /// The prefix test is ordinal, so only a literal leading '*' counts. The filtered sequence is
    /// materialized by EnumerableToVector and assigned back to Inbound, so ids '*IRpcHubClient' and
    /// 'Chat' leave just '*IRpcHubClient'.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public RpcHubClient ClearServices()
    {
        // remove anything and everything *not* in the '*' namespace
        m_rpcOptions.Inbound = m_rpcOptions.Inbound.Where(s => s.ServiceId.StartsWith("*", StringComparison.Ordinal)).EnumerableToVector();
        return this;
    }

    /// <summary>
    /// Applies the same '*' filter to Outbound, so the hub's own proxies stay registered.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public RpcHubClient ClearProxies()
    {
        // remove anything and everything *not* in the '*' namespace
        m_rpcOptions.Outbound = m_rpcOptions.Outbound.Where(s => s.ServiceId.StartsWith("*", StringComparison.Ordinal)).EnumerableToVector();
        return this;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public RpcHubClient AddEncoderKnownTypes(params Type[] knownTypes)
    {
        m_rpcOptions.AddEncoderKnownTypes(knownTypes);
        return this;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public RpcHubClient AddDecoderKnownTypes(params Type[] knownTypes)
    {
        m_rpcOptions.AddDecoderKnownTypes(knownTypes);
        return this;
    }
}
