namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// RpcService objects that implement this interface will be notified when a new RpcConnection is accepted by the gateway and the underlying transport is connected.
    /// </summary>
    public interface IRpcServerService
    {
        /// <summary>
        /// This method is called by the RpcServer after a new rpc connection is connected and this RpcService object is registered to the connection.
        /// </summary>
        /// <param name="rpcService">The RpcService</param>
        /// <param name="eventArgs">Contains the new RpcConnection</param>
        void Connected(RpcService rpcService, RpcServerConnectedEventArgs eventArgs);
    }
}
