/*
 * Exception type carrying only the base message and inner exception; each constructor passes its
 * arguments straight to Exception.
 */
using System;

namespace Obrotro.Networking.WebSocket.Rpc
{
    [Serializable]
    public class RpcGatewayDispatchDestinationNotFoundException : Exception
    {
        public RpcGatewayDispatchDestinationNotFoundException() { }
        public RpcGatewayDispatchDestinationNotFoundException(string message) : base(message) { }
        public RpcGatewayDispatchDestinationNotFoundException(string message, Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// Rebuilds the exception from serialized data; marked SYSLIB0051 to match the obsolete
        /// base constructor it calls.
        /// </summary>
        [Obsolete(DiagnosticId = "SYSLIB0051")]
        protected RpcGatewayDispatchDestinationNotFoundException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
