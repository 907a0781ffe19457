namespace Obrotro.Networking.WebSocket.Rpc
{
    using System.Collections.Generic;

    /// <summary>
    /// Given to the request-out inspector; lets it replace the arguments and headers of the request
    /// about to be sent.
    /// </summary>
    public interface IOnRequestOutArgs : IRpcInspectorContext
    {
        void SetArgs(object[] args);

        void SetOutboundRequestHeaders(IDictionary<string, string> outboundRequestHeaders);
    }
}
