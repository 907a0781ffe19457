/*
 * Receives a Connected notification that carries RpcServerConnectedEventArgs.
 */
namespace Obrotro.Networking.WebSocket.Rpc
{
    public interface IRpcServerBytesService
    {
        void Connected(RpcServerConnectedEventArgs eventArgs);
    }
}
