/*
 * Event data reporting how many bytes moved through an RPC source or target stream. Each class
 * pairs the stream with the count, and both properties stay publicly settable after construction.
 */
using System;

namespace Obrotro.Networking.WebSocket.Rpc
{
    public sealed class BytesReadEventArgs : EventArgs
    {
        internal BytesReadEventArgs(RpcBytesSourceStream rpcBytesSourceStream, int byteCount)
        {
            SourceStream = rpcBytesSourceStream;
            ByteCount = byteCount;
        }

        public RpcBytesSourceStream SourceStream { get; set; }

        public int ByteCount { get; set; }
    }

    public sealed class BytesWrittenEventArgs : EventArgs
    {
        internal BytesWrittenEventArgs(RpcBytesTargetStream rpcBytesTargetStream, int byteCount)
        {
            TargetStream = rpcBytesTargetStream;
            ByteCount = byteCount;
        }

        public RpcBytesTargetStream TargetStream { get; set; }

        public int ByteCount { get; set; }
    }
}
