using System;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// The client side that a connector connects for.
    /// </summary>
    public interface IWebSocketClient
    {
        string Tcms { get; }

        /// <summary>
        /// True for an Rpc client, whose connections negotiate the Rpc sub-protocols.
        /// </summary>
        bool IsRpc { get; }

        TimeSpan ClientKeepAliveInterval { get; }
    }
}
