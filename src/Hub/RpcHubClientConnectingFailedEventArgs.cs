using System;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Provides data for the <see cref="RpcHubClient.ConnectingFailed"/> event.
    /// </summary>
    public sealed class RpcHubClientConnectingFailedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RpcHubClientConnectingFailedEventArgs"/> class with the specified information.
        /// </summary>
        /// <param name="uri">The URI to connect to.</param>
        /// <param name="connectOptions">The <see cref="ConnectOptions"/> used when connecting.</param>
        /// <param name="isAdditionalServer">Whether the URI is an additional server connection.</param>
        /// <param name="exceptionCaught">The exception that was caught.</param>
        /// <param name="connectSequence">The order of the connection maintained by the client.</param>
        /// <param name="connectTime">The UTC date and time at which the connection is requested.</param>
		public RpcHubClientConnectingFailedEventArgs(Uri uri, ConnectOptions connectOptions, bool isAdditionalServer, Exception exceptionCaught, int connectSequence, DateTime connectTime)
		{
			// ResetDelay is left at zero here; a handler may set it to change how long the client
			// waits before retrying.
			Uri = uri;
            ConnectOptions = connectOptions;
            IsAdditionalServer = isAdditionalServer;
            ExceptionCaught = exceptionCaught;
            ConnectSequence = connectSequence;
            ConnectTime = connectTime;
        }

        /// <summary>
        /// Gets the URI of the remote host to communicate with.
        /// </summary>
        /// <value>The URI of the remote host.</value>
        public Uri Uri { get; }

        /// <summary>
        /// The options used when connecting to the remote host.
        /// </summary>
        public ConnectOptions ConnectOptions { get; }

        /// <summary>
        /// Gets a value indicating whether the connection is an additional server connection.
        /// </summary>
        public bool IsAdditionalServer { get; }

        /// <summary>
        /// Gets or sets the delay before retrying to connect.
        /// </summary>
        public TimeSpan ResetDelay { get; set; }

        /// <summary>
        /// Gets the exception that was caught.
        /// </summary>
        public Exception ExceptionCaught { get; }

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
