using System;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// The server side that a listener asks to accept and then to handle each new connection.
    /// </summary>
    public interface IWebSocketListenerHandler
    {
        string Tcms { get; }

        TimeSpan ServerKeepAliveInterval { get; }

        Task ServerAcceptConnectionAsync(RpcServerAcceptConnectionEventArgs e);

        Task HandleNewConnectionAsync(RpcServerAcceptConnectionEventArgs e, System.Net.WebSockets.WebSocketContext webSocketContext);
    }
}
