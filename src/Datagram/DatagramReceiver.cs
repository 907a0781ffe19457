/*
 * Base class for user receivers, which implement DatagramReceived to get each connection's message
 * stream and text flag.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Datagram
{
	public abstract class DatagramReceiver : IDatagramReceiver
	{
		public abstract void DatagramReceived(DatagramConnection datagramConnection, Stream stream, bool isText);
	}
}
