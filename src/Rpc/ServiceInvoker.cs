namespace Obrotro.Networking.WebSocket.Rpc
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A service bound to one connection: the target instance and the service's operation invokers.
    /// </summary>
    internal sealed class ServiceInvoker : IServiceInvoker
    {
        public ServiceInvoker(RpcService rpcService, object target, bool disposeTarget)
        {
            RpcService = rpcService;
            Target = target;
            DisposeTarget = disposeTarget;
        }

        public RpcService RpcService { get; }

        public object Target { get; }

        public bool DisposeTarget { get; }

        /// <summary>
        /// Returns the service's own dictionary, not a copy, so every invoker of one RpcService
        /// sees the same operations.
        /// </summary>
        public Dictionary<string, OperationInvoker> OperationInvokers => RpcService.m_operationInvokers;

        public Type ContractType => RpcService.ContractType;

        public Type ServiceType => RpcService.ServiceType;

        public string ServiceId => RpcService.ServiceId;

        /// <summary>
        /// This is a live view of the shared dictionary's keys.
        /// </summary>
        public IEnumerable<string> InvokerNames => OperationInvokers.Keys;
    }
}
