using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Event object passed to the server's accept handler for each incoming Rpc connection.
    /// </summary>
    public class RpcServerAcceptConnectionEventArgs : AcceptConnectionEventArgs
    {
        internal RpcServerAcceptConnectionEventArgs(IHttpListenerContext httpListenerContext) : base(httpListenerContext)
        {
        }

        /// <summary>
        /// Data sent back to the client in the connect reply.
        /// </summary>
        public object AcceptData { get; private set; }

        /// <summary>
        /// Id of the connection to be created.
        /// </summary>
        public string ConnectionId { get; set; }

        /// <summary>
        /// Accepts the connection and sets the data sent back to the client.
        /// </summary>
        public void Accept(object acceptData)
        {
            AcceptData = acceptData;
        }
    }
}
