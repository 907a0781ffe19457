using System;
using System.Threading;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Provides data for the <see cref="RpcHubClient.ConnectionAccepted"/> event.
    /// </summary>
    public sealed class RpcHubClientConnectionAcceptedEventArgs : EventArgs
    {
        private readonly RpcClientConnectionAcceptedEventArgs m_rpcClientConnectionAcceptedEventArgs;
        private readonly RpcHubAcceptData m_rpcHubAcceptData;

        /// <summary>
        /// Initializes a new instance of the <see cref="RpcHubClientConnectionAcceptedEventArgs"/> class with the specified <see cref="RpcClientConnectionAcceptedEventArgs"/> instance.
        /// </summary>
        /// <param name="rpcConnectionAcceptedEventArgs">An <see cref="RpcClientConnectionAcceptedEventArgs"/> object.</param>
        /// <exception cref="ArgumentNullException"><paramref name="rpcConnectionAcceptedEventArgs"/> is <c>null</c>.</exception>
        public RpcHubClientConnectionAcceptedEventArgs(RpcClientConnectionAcceptedEventArgs rpcConnectionAcceptedEventArgs)
        {
            if (rpcConnectionAcceptedEventArgs == null)
                throw new ArgumentNullException(nameof(rpcConnectionAcceptedEventArgs));
            m_rpcClientConnectionAcceptedEventArgs = rpcConnectionAcceptedEventArgs;
            // The accept data must be an RpcHubAcceptData; any other type makes this cast throw
            // InvalidCastException, and null passes the cast but makes the later property reads
            // throw.
            m_rpcHubAcceptData = (RpcHubAcceptData)rpcConnectionAcceptedEventArgs.AcceptData;
        }

        /// <summary>
        /// Returns the <see cref="Uri"/> used when establishing the connection.
        /// </summary>
        public Uri RequestUri { get { return m_rpcClientConnectionAcceptedEventArgs.RequestUri; } }

        /// <summary>
        /// Returns the connect options used when establishing the connection.
        /// </summary>
        public ConnectOptions ConnectOptions { get { return m_rpcClientConnectionAcceptedEventArgs.ConnectOptions; } }

        /// <summary>
        /// Gets the ID of the connection.
        /// </summary>
        public string ConnectionId { get { return m_rpcClientConnectionAcceptedEventArgs.ConnectionId; } }

        /// <summary>
        /// Gets a value indicating whether the connection was accepted.
        /// </summary>
        /// <value><c>true</c> if connection has been accepted, otherwise, <c>false</c>.</value>
        public bool IsAccepted { get { return m_rpcClientConnectionAcceptedEventArgs.IsAccepted; } }

        /// <summary>
        /// Gets the reason string set by <see cref="Reject"/>.
        /// </summary>
        internal string RejectReason { get { return m_rpcClientConnectionAcceptedEventArgs.RejectReason; } }

        /// <summary>
        /// Rejects the request for a connection.
        /// </summary>
        /// <param name="rejectReason">The reason to be sent to the party that initiated the connection.</param>
        public void Reject(string rejectReason) { m_rpcClientConnectionAcceptedEventArgs.Reject(rejectReason); }

        /// <summary>
        /// Returns the host ID carried by the accept data.
        /// </summary>
        /// <value>The remote host ID, or <c>null</c> if none was set.</value>
        public String HostId
        {
            get { return m_rpcHubAcceptData.HostId; }
        }

        /// <summary>
        /// Returns the connection properties carried by the accept data, creating them when absent.
        /// </summary>
        /// <value>The <see cref="DynamicProperties"/> object.</value>
        public DynamicProperties ConnectionProperties
        {
            get
            {
                if (m_rpcHubAcceptData.ConnectionProperties == null)
                {
                    // Locks the accept data itself, so creation is serialized per accept and not
                    // per event args instance.
                    lock (m_rpcHubAcceptData)
                    {
                        if (m_rpcHubAcceptData.ConnectionProperties == null)
                        {
                            var connectionProperties = new DynamicProperties();
                            // The barrier keeps the new set fully built before other threads can
                            // see it through the unlocked null check.
                            Thread.MemoryBarrier();
                            m_rpcHubAcceptData.ConnectionProperties = connectionProperties;
                        }
                    }
                }
                // The cast assumes the stored value is a DynamicProperties; any other type
                // assigned from elsewhere would throw here.
                return (DynamicProperties)m_rpcHubAcceptData.ConnectionProperties;
            }
        }

        /// <summary>
        /// Returns the accept properties carried by the accept data, creating them when absent.
        /// </summary>
        /// <value>The <see cref="DynamicProperties"/> object.</value>
        public DynamicProperties AcceptProperties
        {
            get
            {
                if (m_rpcHubAcceptData.Properties == null)
                {
                    // Same double-checked creation as ConnectionProperties, on the same lock
                    // object.
                    lock (m_rpcHubAcceptData)
                    {
                        if (m_rpcHubAcceptData.Properties == null)
                        {
                            var acceptProperties = new DynamicProperties();
                            Thread.MemoryBarrier();
                            m_rpcHubAcceptData.Properties = acceptProperties;
                        }
                    }
                }
                return (DynamicProperties)m_rpcHubAcceptData.Properties;
            }
        }

        /// <summary>
        /// Returns the application data carried by the accept data.
        /// </summary>
        /// <value>A free-to-use object.</value>
        public object AcceptData
        {
            get { return m_rpcHubAcceptData.AppData; }
        }
    }
}
