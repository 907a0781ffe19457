/*
 * Event data for a datagram connection. The one-argument constructor records only the connection,
 * and the three-argument constructor also records a received stream and whether it is text.
 * GetBlob copies that stream into bytes, and GetText and TryGetText decode it with the owning
 * client's encoding.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Obrotro.Networking.WebSocket.Datagram
{
	public class DatagramConnectionEventArgs : EventArgs
	{
		internal DatagramConnectionEventArgs(DatagramConnection datagramConnection)
		{
			Connection = datagramConnection;
		}

		internal DatagramConnectionEventArgs(DatagramConnection datagramConnection, Stream message, bool isText)
		{
			Connection = datagramConnection;
			Datagram = message;
			IsText = isText;
		}


		// *****************************************************************************************************
		// Gets the associate connection
		// *****************************************************************************************************
		public DatagramConnection Connection { get; private set; }


		// *****************************************************************************************************
		// Gets the data received
		// *****************************************************************************************************
		public Stream Datagram { get; private set; }


		// *****************************************************************************************************
		// Gets whether this is a text datagram
		// *****************************************************************************************************
		public bool IsText { get; private set; }


		// *****************************************************************************************************
		// Makes a copy of the message data to a byte array
		// *****************************************************************************************************
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public byte[] GetBlob()
		{
			// The buffer is sized from Length, so Datagram must support Length. It is filled with
			// a single Read starting at the stream's current position.
			byte[] buffer = new byte[Datagram.Length];
			Datagram.Read(buffer, 0, buffer.Length);
			return buffer;
		}
		
		// *****************************************************************************************************
		// Transforms the message data into text
		// *****************************************************************************************************
		public string GetText()
		{
			// Binary datagrams throw here even if their bytes would decode, whereas TryGetText
			// attempts any datagram.
			if (!IsText)
			{
				throw new InvalidOperationException("The datagram received is not of type WebSocketMessageType.Text.");
			}
			return TryGetText();
		}
		public string TryGetText()
		{
			try
			{
				// Disposing the StreamReader also disposes Datagram, so the stream cannot be read
				// again after this call.
				using (StreamReader streamReader = new StreamReader(Datagram, Connection.m_owner.m_encoding))
				{
					return streamReader.ReadToEnd();
				}
			}
			catch
			{
			}
			// Any failure ends here as null, such as invalid bytes under an exception-fallback
			// encoding or a stream that is already disposed.
			return null;
		}
	}
}
