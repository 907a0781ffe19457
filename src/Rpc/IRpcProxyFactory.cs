/*
 * Declares a proxy factory owned by an RpcClient that carries a service id, contract type, send
 * timeout and overloading setting, and builds proxies bound to a given RpcConnection.
 */
using System;

namespace Obrotro.Networking.WebSocket.Rpc
{
    public interface IRpcProxyFactory
    {
        RpcClient Owner { get; }
        string ServiceId { get; }

        Type ContractType { get; }

        TimeSpan SendTimeout { get; }
        bool FullMethodOverloading { get; }
    }

    public interface IRpcProxyFactory<out TContract> : IRpcProxyFactory
    {
        TContract GetProxy(RpcConnection rpcConnection);
        object GetDynamicProxy(RpcConnection rpcConnection);

        /// <summary>
        /// Unlike GetProxy, these overloads take a send timeout for each call, and one of them also
        /// takes a full-method-overloading flag.
        /// </summary>
        TContract CreateProxy(RpcConnection rpcConnection, TimeSpan sendTimeout);
        TContract CreateProxy(RpcConnection rpcConnection, TimeSpan sendTimeout, bool fullMethodOverloading);
        object CreateDynamicProxy(RpcConnection rpcConnection, TimeSpan sendTimeout);
    }
}
