using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// A stream whose bytes the connection reads and sends in chunks under its id. A zero-byte read
    /// completes it, and once completed it is removed from its connection.
    /// </summary>
    public sealed class RpcBytesSourceStream : RpcBytesStream
    {
        /// <summary>1 while an asynchronous read of this stream is pending.</summary>
        internal int m_reading;

        internal RpcBytesSourceStream(RpcConnection connection, byte id, Stream stream, bool isAsync)
            : base(connection, id, stream, isAsync)
        {
            // Removal stops the connection from reading and sending empty chunks after the end.
            m_tcs.Task.ContinueWith(t => connection.RemoveSourceStream(id), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }
}
