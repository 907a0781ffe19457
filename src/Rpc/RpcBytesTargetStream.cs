using System.IO;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// A stream into which the connection writes the chunks received for its id. The chunk with
    /// an empty payload completes it.
    /// </summary>
    public abstract class RpcBytesTargetStream : RpcBytesStream
    {
        internal RpcBytesTargetStream(RpcConnection connection, byte id, Stream stream, bool isAsync)
            : base(connection, id, stream, isAsync)
        {
        }

        /// <summary>
        /// Takes ownership of a received chunk, copies it into the stream and cleans it up.
        /// </summary>
        internal abstract void BytesReceived(ReceiveStream receiveStream);
    }
}
