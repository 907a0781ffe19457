/*
 * Exception type with no fields of its own; each constructor forwards message and inner exception
 * to Exception.
 */
using System;

namespace Obrotro.Networking.WebSocket.Rpc
{
    [Serializable]
    public class RpcGatewayForwardTargetNotFoundException : Exception
    {
        public RpcGatewayForwardTargetNotFoundException() { }
        public RpcGatewayForwardTargetNotFoundException(string message) : base(message) { }
        public RpcGatewayForwardTargetNotFoundException(string message, Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// Deserialization constructor, flagged with the same SYSLIB0051 obsolescence as the base
        /// constructor it calls.
        /// </summary>
        [Obsolete(DiagnosticId = "SYSLIB0051")]
        protected RpcGatewayForwardTargetNotFoundException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
