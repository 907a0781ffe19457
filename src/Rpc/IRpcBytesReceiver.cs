using System.IO;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Receives the raw bytes blobs sent on a connection.
    /// </summary>
    public interface IRpcBytesReceiver
    {
        void BytesReceived(RpcConnection rpcConnection, Stream stream);
    }
}
