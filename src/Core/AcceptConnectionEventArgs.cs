using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Event object passed in <see cref="DatagramServer.AcceptConnectionAsync"/> 
    /// </summary>
    public class AcceptConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// OK means accepted; any other value is a rejection, which is why Reject refuses 200.
        /// </summary>
        private int m_statusCode = (int)HttpStatusCode.OK;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="httpListenerContext">The HTTP context of the accept request</param>
        internal AcceptConnectionEventArgs(IHttpListenerContext httpListenerContext)
        {
            Context = httpListenerContext;
        }

        /// <summary>
        /// HTTP information associated with the accept request (<see cref="IHttpListenerContext.Request"/>) and
        /// HTTP response reply object (<see cref="IHttpListenerContext.Response"/>).
        /// </summary>
        public IHttpListenerContext Context { get; private set; }

        /// <summary>
        /// Gets the selected sub-protocol.
        /// If the server needs to do sub-protocol negotiation and has set the subprotocol
        /// response header it should first do the request, and then handle the
        /// subprotocol response inside the <see cref="DatagramServer.AcceptConnectionAsync"/> method.
        /// It should set this property to the response value of "Sec-WebSocket-Protocol" header.
        /// </summary>
        public string SelectedSubProtocol { get; internal set; }

        /// <summary>
        /// Gets whether the connection have been accepted or not
        /// </summary>
        public bool IsAccepted => (int)HttpStatusCode.OK == m_statusCode;

        /// <summary>
        /// Rejects the connection. The <see cref="Context"/>'s <see cref="IHttpListenerContext.Response"/>
        /// can be used to modify the received response.
        /// </summary>
        /// <param name="statusCode">the HTTP status code to return in response</param>
        /// <param name="rejectMessage">the status message to return in the response description</param>
        /// <exception cref="ArgumentException">The <paramref name="statusCode"/> is <see cref="HttpStatusCode.OK"/></exception>
        public void Reject(int statusCode, string rejectMessage)
        {
            if (statusCode == (int)HttpStatusCode.OK)
            {
                throw new ArgumentException($"{nameof(statusCode)} cannot be {(int)HttpStatusCode.OK}.", nameof(statusCode));
            }

            lock (ThisLock)
            {
                // Only the first rejection wins; later calls, including the 500 set when a handler
                // throws, are ignored.
                if (m_statusCode == (int)HttpStatusCode.OK)
                {
                    // The response status and the internal state are set together under the lock
                    // so they cannot disagree.
                    Context.Response.StatusCode = m_statusCode = statusCode;
                    RejectMessage = rejectMessage;
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="Reject"/> message.
        /// </summary>
        public string RejectMessage { get; internal set; }

        /// <summary>
        /// User-supplied object to be associated with this connection, can be any object.
        /// A common choice is to inspect the request an assign a per connection service
        /// (<see cref="Datagram.DatagramService{TService}"/> and then look it up via this
        /// property in a service factory method.
        /// </summary>
        public object AcceptTag { get; set; }

        private readonly object ThisLock = new object();

        /// <summary>
        /// Gets a string from description of this object.
        /// </summary>
        /// <returns>The description of this object</returns>
        public override string ToString()
        {
            // The builder is thread-local and is returned by ReleaseToString, so no call that
            // reuses it may occur between Acquire and Release.
            StringBuilder sb = ThreadStaticStringBuilder.Acquire("StatusCode=");
            sb.Append(m_statusCode);
            if (!String.IsNullOrEmpty(Context.Response.StatusDescription))
            {
                sb.Append(", StatusDescription=\"");
                sb.Append(Context.Response.StatusDescription);
                sb.Append('\"');
            }
            if (RejectMessage != null)
            {
                sb.Append(", RejectMessage=\"");
                sb.Append(RejectMessage);
                sb.Append('\"');
            }
            else
            {
                sb.Append(", RejectMessage=null");
            }
            if (SelectedSubProtocol != null)
            {
                sb.Append(", SelectedSubProtocol=\"");
                sb.Append(SelectedSubProtocol);
                sb.Append('\"');
            }
            else
            {
                sb.Append(", SelectedSubProtocol=null");
            }
            return sb.ReleaseToString();
        }
    }
}
