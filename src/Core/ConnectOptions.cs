using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Net.WebSockets;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Options for connecting a client: request headers, sub-protocols, proxy and certificate validation.
    /// </summary>
    public class ConnectOptions
    {
        private readonly List<KeyValuePair<string, string>> m_headers = new List<KeyValuePair<string, string>>();
        private string[] m_subProtocols = Array.Empty<string>();

        /// <summary>
        /// The proxy to connect through; null keeps the default proxy.
        /// </summary>
        public IWebProxy Proxy { get; set; }

        /// <summary>
        /// Whether connect failures are traced.
        /// </summary>
        public bool TraceExceptions { get; set; }

        /// <summary>
        /// Whether the Rpc connection negotiates the bytes sub-protocol; null means the Rpc default.
        /// </summary>
        public bool? BytesEnabled { get; set; }

        /// <summary>
        /// The sub-protocols requested, in order of preference; empty until <see cref="SealSubProtocols"/> runs.
        /// </summary>
        public IEnumerable<string> SubProtocols => m_subProtocols;

        /// <summary>
        /// The extra request headers sent with the upgrade request.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Headers => m_headers;

        /// <summary>
        /// Validates the server certificate; null uses the default validation.
        /// </summary>
        public RemoteCertificateValidationCallback RemoteCertificateValidationCallback { get; set; }

        /// <summary>
        /// Sets a request header, replacing any header of the same name; a null value removes it.
        /// </summary>
        /// <returns>This instance, for chaining.</returns>
        public ConnectOptions SetRequestHeader(string name, string value)
        {
            m_headers.RemoveAll(header => string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase));
            if (value != null)
                m_headers.Add(new KeyValuePair<string, string>(name, value));
            return this;
        }

        /// <summary>
        /// Fixes the Rpc sub-protocols: "RpcPlusBytes" first when bytes are enabled, then "Rpc".
        /// </summary>
        public void SealSubProtocols(bool bytesEnabled)
        {
            BytesEnabled = bytesEnabled;
            m_subProtocols = bytesEnabled ? new[] { "RpcPlusBytes", "Rpc" } : new[] { "Rpc" };
        }

        /// <summary>
        /// Copies the headers, sub-protocols, proxy and certificate validation callback onto the socket's options.
        /// </summary>
        public void Apply(ClientWebSocket webSocket)
        {
            var options = webSocket.Options;
            foreach (var header in m_headers)
                options.SetRequestHeader(header.Key, header.Value);
            foreach (var subProtocol in m_subProtocols)
                options.AddSubProtocol(subProtocol);
            if (Proxy != null)
                options.Proxy = Proxy;
            if (RemoteCertificateValidationCallback != null)
                options.RemoteCertificateValidationCallback = RemoteCertificateValidationCallback;
        }
    }
}
