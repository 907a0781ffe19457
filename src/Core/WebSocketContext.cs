/*
 * Concrete WebSocketContext whose values are fixed when it is constructed, either from separate
 * arguments or copied from an existing context that is paired with a different WebSocket. The
 * overridden properties are get-only; ReceivePumpTask can only be set from inside this assembly,
 * and CustomProperties is created the first time it is read.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;

using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Networking.WebSocket.Core
{
    public class WebSocketContext : System.Net.WebSockets.WebSocketContext
    {
        /// <summary>
        /// Only the WebSocket is required; every other value defaults to null or false, so a
        /// context built from just a socket reports no request data and is neither authenticated,
        /// local nor secure.
        /// </summary>
        public WebSocketContext(System.Net.WebSockets.WebSocket webSocket, System.Uri requestUri = null, NameValueCollection headers = null, string origin = null, IEnumerable<string> secWebSocketProtocols = null,
                string secWebSocketVersion = null, string secWebSocketKey = null, CookieCollection cookieCollection = null, IPrincipal user = null, bool isAuthenticated = false, bool isLocal = false,
                bool isSecureConnection = false)
        {
            WebSocket = webSocket;
            RequestUri = requestUri;
            Headers = headers;
            Origin = origin;
            SecWebSocketProtocols = secWebSocketProtocols;
            SecWebSocketVersion = secWebSocketVersion;
            SecWebSocketKey = secWebSocketKey;
            CookieCollection = cookieCollection;
            User = user;
            IsAuthenticated = isAuthenticated;
            IsLocal = isLocal;
            IsSecureConnection = isSecureConnection;
        }

        /// <summary>
        /// Copies every value from the given context except the socket, which is replaced by the
        /// one passed in; collections are not cloned, so Headers and CookieCollection are the same
        /// objects the source's getters returned.
        /// </summary>
        public WebSocketContext(System.Net.WebSockets.WebSocketContext webSocketContext, System.Net.WebSockets.WebSocket webSocket)
        {
            WebSocket = webSocket;
            RequestUri = webSocketContext.RequestUri;
            Headers = webSocketContext.Headers;
            Origin = webSocketContext.Origin;
            SecWebSocketProtocols = webSocketContext.SecWebSocketProtocols;
            SecWebSocketVersion = webSocketContext.SecWebSocketVersion;
            SecWebSocketKey = webSocketContext.SecWebSocketKey;
            CookieCollection = webSocketContext.CookieCollection;
            User = webSocketContext.User;
            IsAuthenticated = webSocketContext.IsAuthenticated;
            IsLocal = webSocketContext.IsLocal;
            IsSecureConnection = webSocketContext.IsSecureConnection;
        }

        public override System.Net.WebSockets.WebSocket WebSocket { get; }
        public override System.Uri RequestUri { get; }
        public override NameValueCollection Headers { get; }
        public override string Origin { get; }
        public override IEnumerable<string> SecWebSocketProtocols { get; }
        public override string SecWebSocketVersion { get; }
        public override string SecWebSocketKey { get; }
        public override CookieCollection CookieCollection { get; }

        public override IPrincipal User { get; }

        public override bool IsAuthenticated { get; }

        public override bool IsLocal { get; }

        public override bool IsSecureConnection { get; }

        /// <summary>
        /// Stays null until code in this assembly assigns the task that receives from the socket.
        /// </summary>
        public Task ReceivePumpTask { get; internal set; }

        // NOTE: Use is not thread safe!  If you are using CustomProperties in any
        //      application code, you must ensure that the use of CustomProperties
        //      is well synchronized to avoid race conditions, etc.
        public DynamicProperties CustomProperties
        {
            get
            {
                // Created on first read, so a context whose custom properties are never used
                // allocates none.
                if (m_customProperties == null)
                    m_customProperties = new DynamicProperties();

                return m_customProperties;
            }
        }

        private DynamicProperties m_customProperties;
    }
}
