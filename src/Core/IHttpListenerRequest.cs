using System;
using System.Collections.Specialized;
using System.Net;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// The HTTP request of an incoming WebSocket upgrade.
    /// </summary>
    public interface IHttpListenerRequest
    {
        Uri Url { get; }

        IPEndPoint RemoteEndPoint { get; }

        bool IsLocal { get; }

        NameValueCollection Headers { get; }
    }
}
