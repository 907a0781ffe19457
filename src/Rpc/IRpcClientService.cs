namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// RpcService objects that implement this interface will be notified when the RpcClient connects and this RpcService object is registered to the connection.
    /// </summary>
    public interface IRpcClientService
    {
        void Connected(RpcService rpcService, RpcClientConnectedEventArgs eventArgs);
    }
}
