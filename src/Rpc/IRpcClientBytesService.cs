namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// The client-side connection notification counterpart for byte-level services.
    /// </summary>
    public interface IRpcClientBytesService
    {
        void Connected(RpcClientConnectedEventArgs eventArgs);
    }
}
