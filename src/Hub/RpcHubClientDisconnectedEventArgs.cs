using System;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Provides data for the <see cref="RpcHubClient.HubDisconnected"/> event.
    /// </summary>
    public sealed class RpcHubClientDisconnectedEventArgs : EventArgs
    {
        /// <summary>
        /// ScheduleReconnectIn starts at zero and is meant to be set by handlers as a hint to the
        /// owning client.
        /// </summary>
        internal RpcHubClientDisconnectedEventArgs(RpcHubConnection rpcHubConnection, long connectionsRevision, string closeStatusDescription, Exception exceptionCaught)
        {
            Connection = rpcHubConnection;
            ConnectionsRevision = connectionsRevision;
            CloseStatusDescription = closeStatusDescription;
            ExceptionCaught = exceptionCaught;
        }
		/// <summary>
		/// Gets the <see cref="RpcHubConnection"/> that has just been disconnected.
		/// </summary>
		/// <value>The <see cref="RpcHubConnection"/> that has just been disconnected.</value>
        public RpcHubConnection Connection { get; }

        /// <summary>
        /// Gets the connection counter of the disconnected connection.
        /// </summary>
		public long ConnectionsRevision { get; }

		/// <summary>
		/// Gets a description indicating why the <see cref="RpcHubConnection"/> was closed.
		/// </summary>
		/// <value>A description indicating why the <see cref="RpcHubConnection"/> was closed.</value>
        public string CloseStatusDescription { get; }

		/// <summary>
		/// Gets an exception that occurred, causing the <see cref="RpcHubConnection"/> to be disconnected.
		/// </summary>
		/// <value>An exception instance, or <c>null</c> if no exceptions have occurred.</value>
        public Exception ExceptionCaught { get; }

		/// <summary>
		/// Gets or sets the time hint for the owning client to schedule connecting again.
		/// </summary>
        public TimeSpan ScheduleReconnectIn { get; set; }

        /// <summary>
        /// Gets the ID of the connection that is replacing this one.
        /// </summary>
        /// <value>A string that contains the <see cref="RpcHubConnection.ConnectionId"/> of the connection that replaced this one.</value>
        public String ReplacedBy
        {
            // Read live from the connection's properties, so this is null unless MarkAsReplaced
            // ran before it is read; reading it also creates the property set if there was none.
            get { return Connection.GetReplacedBy(); }
        }
    }
}
