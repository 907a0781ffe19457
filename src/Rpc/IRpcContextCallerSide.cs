namespace Obrotro.Networking.WebSocket.Rpc
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Settings for the next outgoing call, and the headers of its reply.
    /// </summary>
    public interface IRpcContextCallerSide : IHaveRpcReplyInInspector
    {
        /// <summary>
        /// When set, the settings are kept for the calls after the next one.
        /// </summary>
        bool Sticky { get; set; }

        TimeSpan? SendTimeout { get; set; }

        CancellationToken CancellationToken { get; set; }

        string GetOutboundRequestHeader(string key);

        void SetOutboundRequestHeader(string key, string value);

        IDictionary<string, string> OutboundRequestHeaders { get; set; }

        string GetInboundReplyHeader(string key);

        IDictionary<string, string> InboundReplyHeaders { get; }
    }
}
