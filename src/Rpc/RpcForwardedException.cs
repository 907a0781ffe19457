/*
 * Exception type with no state of its own beyond the base message and inner exception, so handlers
 * tell it apart only by type.
 */
using System;

namespace Obrotro.Networking.WebSocket.Rpc
{
    [Serializable]
    public class RpcForwardedException : Exception
    {
        public RpcForwardedException() { }
        public RpcForwardedException(string message) : base(message) { }
        public RpcForwardedException(string message, Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// Legacy deserialization constructor; any use raises the SYSLIB0051 warning.
        /// </summary>
        [Obsolete(DiagnosticId = "SYSLIB0051")]
        protected RpcForwardedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
