using System;
using System.IO;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// A raw bytes stream registered on a connection under an id; its <see cref="Task"/> completes
    /// at the end of the transfer.
    /// </summary>
    public abstract class RpcBytesStream : IRpcBytesStream
    {
        /// <summary>
        /// Get/Set whether streams added without an isAsync argument use asynchronous reading and writing.
        /// </summary>
        public static bool DefaultIsAsync { get; set; }

        internal readonly byte m_id;
        internal readonly Stream m_stream;
        internal readonly bool m_isAsync;
        internal readonly TaskCompletionSource<object> m_tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal RpcBytesStream(RpcConnection connection, byte id, Stream stream, bool isAsync)
        {
            Connection = connection;
            m_id = id;
            m_stream = stream;
            m_isAsync = isAsync;
        }

        /// <inheritdoc/>
        public RpcConnection Connection { get; }

        /// <inheritdoc/>
        public byte Id => m_id;

        /// <inheritdoc/>
        public Stream Stream => m_stream;

        /// <inheritdoc/>
        public Task Task => m_tcs.Task;

        /// <inheritdoc/>
        public string Name { get; set; }

        /// <inheritdoc/>
        public object Tag { get; set; }

        /// <inheritdoc/>
        public bool TrySetResult(object result = null) => m_tcs.TrySetResult(result);

        /// <inheritdoc/>
        public bool TrySetCanceled() => m_tcs.TrySetCanceled();

        /// <inheritdoc/>
        public bool TrySetException(params Exception[] exceptions) => m_tcs.TrySetException(exceptions);
    }
}
