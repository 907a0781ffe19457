/*
 * Describes an invoker: its contract and service types, service id, target object and invoker
 * names.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Networking.WebSocket.Rpc
{
    public interface IServiceInvoker
    {
        Type ContractType { get; }

        Type ServiceType { get; }
        string ServiceId { get; }

        object Target { get; }

        IEnumerable<string> InvokerNames { get; }
    }
}
