namespace Obrotro.Networking.WebSocket.Rpc
{
    using System.Collections.Generic;

    /// <summary>
    /// Given to the reply-out inspector; lets it replace the result and headers of the reply about
    /// to be sent.
    /// </summary>
    public interface IOnReplyOutArgs : IRpcInspectorContext
    {
        void SetResult(object result);

        void SetOutboundReplyHeaders(IDictionary<string, string> outboundReplyHeaders);
    }
}
