/*
 * Event data for a newly opened connection. It adds the WebSocket context supplied by the internal
 * constructor to the connection held by the base class.
 */
using System.Net.WebSockets;
using System.Runtime.CompilerServices;


namespace Obrotro.Networking.WebSocket.Datagram
{
	public sealed class DatagramConnectedEventArgs : DatagramConnectionEventArgs
	{
		internal DatagramConnectedEventArgs(DatagramConnection datagramConnection, WebSocketContext webSocketContext)
			: base(datagramConnection)
		{
			Context = webSocketContext;
		}

		public WebSocketContext Context { get; }
	}
}
