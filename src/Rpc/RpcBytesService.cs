namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Represents a service receiving the raw bytes blobs of a connection.
    /// </summary>
    public abstract class RpcBytesService
    {
        /// <summary>
        /// Get the receiver of the bytes blobs of a connection.
        /// </summary>
        internal abstract IRpcBytesReceiver GetTarget(RpcConnection rpcConnection, object acceptData, object acceptTag);
    }
}
