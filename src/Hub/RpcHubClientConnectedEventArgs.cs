using System;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Provides data for the <see cref="RpcHubClient.HubConnected"/> event.
    /// </summary>
    public sealed class RpcHubClientConnectedEventArgs : EventArgs
    {
        /// <summary>
        /// Kept only so that AcceptProperties can be read lazily from it; the other accept values
        /// are copied in the constructor.
        /// </summary>
        private readonly RpcHubClientConnectionAcceptedEventArgs m_rpcHubConnectionAcceptedEventArgs;
        internal RpcHubClientConnectedEventArgs(RpcHubConnection rpcHubConnection, RpcHubClientConnectionAcceptedEventArgs rpcHubConnectionAcceptedEventArgs, long connectionsRevision, String replacedConnectionId)
        {
            Connection = rpcHubConnection;
            // Copied once at construction, so these values do not change if the accepted args
            // change later.
            RequestUri = rpcHubConnectionAcceptedEventArgs.RequestUri;
            ConnectOptions = rpcHubConnectionAcceptedEventArgs.ConnectOptions;
            AcceptData = rpcHubConnectionAcceptedEventArgs.AcceptData;
            m_rpcHubConnectionAcceptedEventArgs = rpcHubConnectionAcceptedEventArgs;
            ConnectionsRevision = connectionsRevision;
            Replaces = replacedConnectionId;
        }

        /// <summary>
        /// Gets the <see cref="RpcHubConnection"/> that has just been connected.
        /// </summary>
        /// <value>The <see cref="RpcHubConnection"/> that has just been connected.</value>
        public RpcHubConnection Connection { get; }

        /// <summary>
        /// Gets the URI used when establishing the connection.
        /// </summary>
        /// <value>The <see cref="Uri"/> used when establishing the connection.</value>
        public Uri RequestUri { get; }

        /// <summary>
        /// Gets the options used when establishing the connection.
        /// </summary>
        /// <value>A <see cref="ConnectOptions"/> object.</value>
        public ConnectOptions ConnectOptions { get; }

        /// <summary>
        /// Gets the application data of the accepted connection.
        /// </summary>
        /// <value>A free-to-use object.</value>
        public object AcceptData { get; }

        /// <summary>
        /// Gets the <see cref="RpcHubClientConnectionAcceptedEventArgs.AcceptProperties"/> of the accepted connection.
        /// </summary>
        /// <value>The <see cref="DynamicProperties"/> object.</value>
        public DynamicProperties AcceptProperties { get { return m_rpcHubConnectionAcceptedEventArgs.AcceptProperties; } }

        /// <summary>
        /// Gets the connection counter as of the time the connection was accepted.
        /// </summary>
        public long ConnectionsRevision { get; }

        /// <summary>
        /// Gets the ID of the connection that is replaced by this one.
        /// </summary>
        public string Replaces { get; }
    }
}
