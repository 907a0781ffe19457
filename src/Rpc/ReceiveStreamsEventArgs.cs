/*
 * Carries a connection, a streaming send-streams request, its reply and any exception to event
 * handlers; only internal code can construct or fill it.
 */
using System;

namespace Obrotro.Networking.WebSocket.Rpc
{
    public class ReceiveStreamsEventArgs : EventArgs
    {
        internal ReceiveStreamsEventArgs() { }

        public RpcConnection Connection { get; internal set; }
        public RpcStreamingSendStreamsRequest Request { get; internal set; }
        public RpcStreamingSendStreamsReply Reply { get; internal set; }
        public Exception Exception { get; internal set; }
    }
}
