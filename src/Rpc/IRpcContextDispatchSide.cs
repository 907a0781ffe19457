namespace Obrotro.Networking.WebSocket.Rpc
{
    using System.Collections.Generic;

    /// <summary>
    /// The request being dispatched: its connection and headers, and the headers of its reply.
    /// </summary>
    public interface IRpcContextDispatchSide
    {
        RpcConnection Connection { get; }

        string GetInboundRequestHeader(string key);

        string GetOutboundReplyHeader(string key);

        void SetOutboundReplyHeader(string key, string value);

        IDictionary<string, string> InboundRequestHeaders { get; }

        IDictionary<string, string> OutboundReplyHeaders { get; set; }
    }
}
