/*
 * Describes a client proxy: its connection, contract type, service id, adjustable send timeout and
 * the names of its invokers.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Networking.WebSocket.Rpc
{
    public interface IRpcProxy
    {
        RpcConnection Connection { get; }
        Type ContractType { get; }

        string ServiceId { get; }
        TimeSpan SendTimeout { get; set; }

        IEnumerable<string> InvokerNames { get; }
    }
}
