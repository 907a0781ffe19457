using System;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Provides data for the <see cref="RpcHubClient.Connecting"/> event.
    /// </summary>
    public sealed class RpcHubClientConnectingEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RpcHubClientConnectingEventArgs"/> class with the specified information.
        /// </summary>
        /// <param name="uri">The URI of the remote host.</param>
        /// <param name="connectOptions">The <see cref="ConnectOptions"/> to use when connecting.</param>
        /// <param name="isAdditionalServer">Whether the URI is an additional server connection.</param>
        /// <param name="hostId">The remote host ID.</param>
        /// <param name="uriProperties">The properties for the specified <paramref name="uri"/> value.</param>
        /// <param name="connectSequence">The order of the connection maintained by the client.</param>
        /// <param name="connectTime">The UTC date and time at which the connection is requested.</param>
		public RpcHubClientConnectingEventArgs(Uri uri, ConnectOptions connectOptions, bool isAdditionalServer, string hostId, DynamicProperties uriProperties, int connectSequence, DateTime connectTime)
		{
            // Uri and ConnectOptions are settable, so handlers may redirect or reconfigure the
            // attempt; the remaining values are fixed by the client.
            Uri = uri;
            ConnectOptions = connectOptions;
            IsAdditionalServer = isAdditionalServer;
            HostId = hostId;
            UriProperties = uriProperties;
            ConnectSequence = connectSequence;
            ConnectTime = connectTime;
        }

        /// <summary>
        /// Gets or sets the URI of the remote host to communicate with. You can assign a different URI if needed.
        /// </summary>
        /// <value>The URI of the remote host.</value>
        public Uri Uri { get; set; }

        /// <summary>
        /// The options to use when connecting to the remote host.
        /// </summary>
        public ConnectOptions ConnectOptions { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the connection should be skipped.
        /// </summary>
        public bool Skip { get; set; }

        /// <summary>
        /// Gets a value indicating whether the connection is an additional server connection.
        /// </summary>
        public bool IsAdditionalServer { get; }

        /// <summary>
        /// Gets the remote host ID.
        /// </summary>
        public String HostId { get; }

        /// <summary>
        /// Gets the properties for the specified <see cref="Uri"/> value.
        /// </summary>
        public DynamicProperties UriProperties { get; }

        /// <summary>
        /// Gets the order of the connection maintained by the client.
        /// </summary>
        public int ConnectSequence { get; }

        /// <summary>
        /// Gets the UTC date and time at which the connection is requested.
        /// </summary>
        public DateTime ConnectTime { get; }
    }
}
