/*
 * Event data for a closed connection. It adds the close status description and the exception that
 * led to the close to the connection held by the base class. Both values are stored exactly as
 * passed to the internal constructor.
 */
using System;


namespace Obrotro.Networking.WebSocket.Datagram
{
	public sealed class DatagramDisconnectedEventArgs : DatagramConnectionEventArgs
	{
		internal DatagramDisconnectedEventArgs(DatagramConnection datagramConnection, string closeStatusDescription, Exception exceptionCaught)
			: base(datagramConnection)
		{
			ExceptionCaught = exceptionCaught;
			CloseStatusDescription = closeStatusDescription;
		}


		// *****************************************************************************************************
		// The reason why the connection closed
		// *****************************************************************************************************
		public string CloseStatusDescription { get; }


		// *****************************************************************************************************
		// The exception that caused the closing of the connection
		// *****************************************************************************************************
		public Exception ExceptionCaught { get; private set; }
	}
}
