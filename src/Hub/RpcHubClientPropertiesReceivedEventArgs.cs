using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using System;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Provides data for an event raised when properties are received over an <see cref="RpcHubConnection"/>.
    /// </summary>
    public sealed class RpcHubClientPropertiesReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RpcHubClientPropertiesReceivedEventArgs"/> class.
        /// </summary>
        /// <param name="rpcHubConnection">The <see cref="RpcHubConnection"/> object.</param>
        /// <param name="properties">The received <see cref="Properties"/>.</param>
        /// <param name="scenario">The scenario in which the properties were received.</param>
        /// <param name="isOneWay">If this call is one-way, <c>true</c>, otherwise <c>false</c>.</param>
        public RpcHubClientPropertiesReceivedEventArgs(RpcHubConnection rpcHubConnection, DynamicProperties properties, PropertiesReceivedScenario scenario, bool isOneWay)
        {
            // Response starts as null; on a one-way call it can only stay null, because its setter
            // refuses any assignment.
            Connection = rpcHubConnection;
            Properties = properties;
            IsOneWay = isOneWay;
            Scenario = scenario;
        }

        /// <summary>
        /// The <see cref="RpcHubConnection"/> the properties were received on.
        /// </summary>
        public RpcHubConnection Connection { get; }


        /// <summary>
        /// The received <see cref="Properties"/>.
        /// </summary>
        public DynamicProperties Properties { get; }

        /// <summary>
        /// The scenario in which the properties are received.
        /// </summary>
        public PropertiesReceivedScenario Scenario { get; }

        /// <summary>
        /// Returns <c>true</c> if the receive properties did not require any response.
        /// </summary>
        public bool IsOneWay { get; }

        /// <summary>
        /// Stays null unless a handler sets it, and a handler can only do that on a request-reply
        /// call.
        /// </summary>
        DynamicProperties m_response;
        /// <summary>
        /// Gets or sets the response on a request-reply properties call (<see cref="IsOneWay"/> is false).
        /// </summary>
        public DynamicProperties Response { get { return m_response; } set { if (IsOneWay) throw new InvalidOperationException("Responses cannot be sent back to the caller when IsOneWay is True."); m_response = value; } }
    }
}
