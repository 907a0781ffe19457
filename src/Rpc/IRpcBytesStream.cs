using System;
using System.IO;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// This structure is returned by <see cref="RpcConnection.RegisterBytesStreamListener"/>. 
    /// The application should use a <see cref="System.Net.Sockets.NetworkStream"/> to communicate back to 
    /// the sender of the initial bytes stream, for example it can use <see cref="Stream.CopyToAsync(Stream)"/>.
    /// After finished stream communication, resolve one of the async result member.
    /// </summary>
    public interface IRpcBytesStream
    {
        /// <summary>
        /// Get the <see cref="RpcConnection"/> on which this stream is registered.
        /// </summary>
        RpcConnection Connection { get; }

        /// <summary>
        /// Get the Id.
        /// </summary>
        Byte Id { get; }

        /// <summary>
        /// Get the associated <see cref="System.Net.Sockets.NetworkStream"/> instance. 
        /// </summary>
        Stream Stream { get; }

        /// <summary>
        /// Get the <see cref="System.Threading.Tasks.Task"/> instance with which.
        /// This member can be use to wait until resolve this object.
        /// </summary>
        /// <see cref="TrySetResult"/>
        /// <see cref="TrySetException"/>
        /// <see cref="TrySetCanceled"/>
        Task Task { get; }

        /// <summary>
        /// Resolve the bytes stream with the signal message that this instance can
        /// be disposed.
        /// </summary>
        /// <param name="result">The response to the deferred.</param>
        bool TrySetResult(object result = null);

        /// <summary>
        /// Resolve this bytes stream with a cancel signal associated with the internal task,
        /// and internal network stream will be reset.
        /// </summary>
        bool TrySetCanceled();

        /// <summary>
        /// Resolve the bytes stream with one or more exception(s).
        /// </summary>
        bool TrySetException(params Exception[] exceptions);

        /// <summary>
        /// Get/Set the opaque name.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Get/Set the opaque tag.
        /// </summary>
        object Tag { get; set; }
    }
}
