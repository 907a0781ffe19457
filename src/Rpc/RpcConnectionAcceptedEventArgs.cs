using System;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Passed to the <see cref="RpcClient.ConnectionAccepted"/> event before the client connects to the server.
    /// </summary>
    public class RpcConnectionAcceptedEventArgs : EventArgs
    {
        internal RpcConnectionAcceptedEventArgs(Uri requestUri, ConnectOptions connectOptions, object connectTag, string connectionId, object acceptData)
        {
            RequestUri = requestUri;
            ConnectOptions = connectOptions;
            ConnectionId = connectionId;
            AcceptData = acceptData;
            ConnectTag = connectTag;
        }

        /// <summary>
        /// The <see cref="Uri"/> that the client will use to establish the connection.
        /// </summary>
        public Uri RequestUri { get; }

        /// <summary>
        /// Options supplied to the connect call that produced this event.
        /// </summary>
        public ConnectOptions ConnectOptions { get; }

        /// <summary>
        /// An opaque value that was passed to the <see cref="RpcClient.Connect(Uri,object,ConnectOptions,TimeSpan)"/> method.
        /// </summary>
        public object ConnectTag { get; }

        /// <summary>
        /// A unique identifier for the virtual connection, and the client side of the underlying <see cref="System.Net.WebSockets.ClientWebSocket"/>.
        /// </summary>
        public string ConnectionId { get; }

        /// <summary>
        /// Data carried with the accept; handed on unchanged to the connected event args.
        /// </summary>
        public object AcceptData { get; }

        /// <summary>
        /// Set by the handler; copied into RpcClientConnectedEventArgs.AcceptTag once the
        /// connection completes.
        /// </summary>
        public object AcceptTag { get; set; }

        /// <summary>
        /// Accepted until Reject is called; Reject always stores a non-null reason, even for a null
        /// argument.
        /// </summary>
        public bool IsAccepted => RejectReason == null;

        internal string RejectReason { get; set; }
    }

    /// <summary>
    /// Passed to the <see cref="RpcClient.ConnectionAccepted"/> event before the client connects to the server. This class cannot be inherited.
    /// </summary>
   public sealed class RpcClientConnectionAcceptedEventArgs : RpcConnectionAcceptedEventArgs
    {
        internal RpcClientConnectionAcceptedEventArgs(Uri requestUri, ConnectOptions connectOptions, object connectTag, string connectionId, object acceptData, System.Threading.CancellationToken cancellationToken)
            : base(requestUri, connectOptions, connectTag, connectionId, acceptData)
        {
            CancellationToken = cancellationToken;
        }

        /// <summary>
        /// Call this method to reject the connection.
        /// </summary>
        /// <param name="rejectReason">The reason the connection was rejected. A null reason is treated as empty; reasons over 123 characters are truncated.</param>
        public void Reject(string rejectReason)
        {
            if (rejectReason == null)
            {
                rejectReason = string.Empty;
            }
            else if (rejectReason.Length > 123)
            {
                // Keeps the stored reason at 123 characters at most: 120 kept plus "..." gives
                // 123, so a 200-character reason becomes 123.
                rejectReason = rejectReason.Substring(0, 120) + "...";
            }

            // The null case is already replaced above, so this coalesce never changes the value.
            RejectReason = rejectReason ?? string.Empty;
        }

        /// <summary>
        /// Cancelled when ConnectAsync timeout elapses, or virtual connection is closed externally.
        /// </summary>
        public System.Threading.CancellationToken CancellationToken { get; }
    }
}
