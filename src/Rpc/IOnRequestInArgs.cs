namespace Obrotro.Networking.WebSocket.Rpc
{
    using System.Collections.Generic;

    /// <summary>
    /// Given to the request-in inspector; lets it replace the arguments and headers of the request
    /// before it is dispatched.
    /// </summary>
    public interface IOnRequestInArgs : IRpcInspectorContext
    {
        void SetArgs(object[] args);

        void SetInboundRequestHeaders(IDictionary<string, string> inboundRequestHeaders);
    }
}
