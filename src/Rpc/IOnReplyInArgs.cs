namespace Obrotro.Networking.WebSocket.Rpc
{
    using System.Collections.Generic;

    /// <summary>
    /// Given to the reply-in inspector; lets it replace the result and headers of the received reply
    /// before the caller sees them.
    /// </summary>
    public interface IOnReplyInArgs : IRpcInspectorContext
    {
        void SetResult(object result);

        void SetInboundReplyHeaders(IDictionary<string, string> inboundReplyHeaders);
    }
}
