/*
 * Exception that carries the DisconnectedReason for a severed RPC connection. The reason is
 * written and read during binary serialization alongside the base fields, and it is appended to
 * Message.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// An exception indicating that the RPC connection to the specified destination has been severed.
    /// </summary>
    [Serializable]
    public class RpcDisconnectedException : Exception
    {
        /// <summary>
        /// Reason keeps its default enum value with this constructor.
        /// </summary>
        public RpcDisconnectedException()
            : base()
        {
        }

        public RpcDisconnectedException(string message, DisconnectedReason reason)
            : base(message)
        {
			Reason = reason;
        }


        public RpcDisconnectedException(string message, DisconnectedReason reason, Exception innerException)
            : base(message, innerException)
        {
			Reason = reason;
        }

        [System.Obsolete(DiagnosticId = "SYSLIB0051")]
        protected RpcDisconnectedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
			// Reads the "Reason" entry that GetObjectData writes, so the two key names must stay
			// equal.
			Reason = (DisconnectedReason)info.GetValue("Reason", typeof(DisconnectedReason));
        }

        [System.Obsolete(DiagnosticId = "SYSLIB0051")]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Reason", Reason);
        }

        /// <summary>
        /// For example, the message "Send failed" with reason RemoteClose yields "Send failed
        /// Reason: RemoteClose.".
        /// </summary>
        public override string Message => base.Message + " Reason: " + Reason.ToString() + ".";

		public DisconnectedReason Reason { get; }
    }


}
