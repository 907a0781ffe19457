/*
 * Holds settings for datagram clients and servers: the inbound datagram service, text encoding,
 * maximum message size, and optional hooks for creating the client WebSocket or the server
 * listener. Instance setters throw while IsReadOnly is set. The size and hook setters skip that
 * check when the value is unchanged. Message sizes are kept as whole multiples of the array
 * segment size between LowestMaxMessageSize and HighestMaxMessageSize. The maximum size and both
 * hooks take their static defaults when an instance is constructed, so later changes to the
 * defaults don't reach existing instances.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Datagram
{
	public sealed class DatagramOptions
	{
		/// <summary>
		/// With exception fallbacks, encoding and decoding throw on unencodable characters or
		/// invalid bytes instead of substituting replacement characters.
		/// </summary>
		public static readonly Encoding DefaultEncoding = Encoding.GetEncoding(65001, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);


		// *****************************************************************************************************
		// Gets the receiver for data.
		// *****************************************************************************************************
		internal DatagramService m_datagramService;
		public DatagramService Inbound {
			get {
				return m_datagramService;
			}
			set {
				// Inbound and Encoding have no unchanged-value shortcut, so even reassigning the
				// same value throws while the options are read-only.
				ThrowIfReadOnly();
				m_datagramService = value;
			}
		}


		// *****************************************************************************************************
		// Gets or sets the encoding used for text datagram. The default is UTF8.
		// *****************************************************************************************************
		internal Encoding m_encoding;
		public Encoding Encoding {
			get {
				return m_encoding;
			}
			set {
				ThrowIfReadOnly();
				m_encoding = value;
			}
		}


		// *****************************************************************************************************
		// Gets the bounds for the maximum message size.
		// *****************************************************************************************************
		public static int LowestMaxMessageSize => ArraySegmentPoolSettings.SegmentByteSize;
		/// <summary>
		/// This is the largest multiple of the segment size that fits in an int, computed once,
		/// with -1 meaning not yet computed. For example, a segment size of 1000 gives 2147483000.
		/// The lock with the inner re-check lets only one thread compute it.
		/// </summary>
		public static int HighestMaxMessageSize {
			get {
				if (s_highestMaxMessageSize==-1)
				{
					lock (s_sync)
					{
						if (s_highestMaxMessageSize==-1)
						{
							Interlocked.Exchange(ref s_highestMaxMessageSize, (int.MaxValue/ArraySegmentPoolSettings.SegmentByteSize)*ArraySegmentPoolSettings.SegmentByteSize);
						}
					}
				}
				return s_highestMaxMessageSize;
			}
		}
		private static int s_highestMaxMessageSize = -1;


		// *****************************************************************************************************
		// Gets/sets the default value for maximum message size.
		// *****************************************************************************************************
		private static int s_defaultMaxMessageSize = -1;
		public static int DefaultMaxMessageSize {
			get {
				if (s_defaultMaxMessageSize==-1)
				{
					lock (s_sync)
					{
						if (s_defaultMaxMessageSize==-1)
						{
							// The default starts equal to HighestMaxMessageSize, so sizes are
							// limited only by the int range rounded down to whole segments.
							Interlocked.Exchange(ref s_defaultMaxMessageSize, (int.MaxValue/ArraySegmentPoolSettings.SegmentByteSize)*ArraySegmentPoolSettings.SegmentByteSize);
						}
					}
				}
				return s_defaultMaxMessageSize;
			}
			set {
				// The value is rounded up to whole segments using double and long arithmetic, so
				// it cannot overflow int, then capped at the highest size. For example, with a
				// segment size of 1000, 2500 becomes 3000.
				value = (int)Math.Min((long)Math.Ceiling((double)value/(double)ArraySegmentPoolSettings.SegmentByteSize)*ArraySegmentPoolSettings.SegmentByteSize, HighestMaxMessageSize);
				// Anything below one segment, including zero and negative values, is raised to
				// LowestMaxMessageSize. This static setter has no read-only check and affects only
				// instances created later.
				s_defaultMaxMessageSize = Math.Min(Math.Max(LowestMaxMessageSize, value), HighestMaxMessageSize);
			}
		}


		// *****************************************************************************************************
		// Gets or sets the maximum message size. 
		// Any message length above it will be treated as an error, and the connection may be terminated.
		// *****************************************************************************************************
		internal int m_maxMessageSize = DefaultMaxMessageSize;
		public int MaxMessageSize {
			get {
				return m_maxMessageSize;
			}
			set {
				// The comparison happens before rounding, so only the exact stored value skips the
				// read-only check. For example, assigning 2500 when 3000 is stored still throws
				// while read-only.
				if (value==m_maxMessageSize)
				{
					return;
				}
				ThrowIfReadOnly();
				// This uses the same rounding and clamping as DefaultMaxMessageSize. For example,
				// with a segment size of 1000, 1 becomes 1000.
				value = (int)Math.Min((long)Math.Ceiling((double)value/(double)ArraySegmentPoolSettings.SegmentByteSize)*ArraySegmentPoolSettings.SegmentByteSize, HighestMaxMessageSize);
				if (value<LowestMaxMessageSize)
				{
					value = LowestMaxMessageSize;
				}
				if (value>HighestMaxMessageSize)
				{
					value = HighestMaxMessageSize;
				}
				m_maxMessageSize = value;
			}
		}


		// *****************************************************************************************************
		// Client customization
		// *****************************************************************************************************
		public static Func<DatagramClient, Uri, ConnectOptions, CancellationToken, Task<System.Net.WebSockets.WebSocket>> DefaultCustomConnectWebSocketAsync { get; set; }
		internal Func<DatagramClient, Uri, ConnectOptions, CancellationToken, Task<System.Net.WebSockets.WebSocket>> m_customConnectWebSocketAsync = DefaultCustomConnectWebSocketAsync;
		public Func<DatagramClient, Uri, ConnectOptions, CancellationToken, Task<System.Net.WebSockets.WebSocket>> CustomConnectWebSocketAsync {
			get {
				return m_customConnectWebSocketAsync;
			}
			set {
				// Delegate equality means that reassigning the current hook returns early, even
				// while the options are read-only.
				if (value==m_customConnectWebSocketAsync)
				{
					return;
				}
				ThrowIfReadOnly();
				m_customConnectWebSocketAsync = value;
			}
		}


		// *****************************************************************************************************
		// Server customization
		// *****************************************************************************************************
		public static Func<DatagramServer, string[], Task<IWebSocketListener>> DefaultCustomCreateWebSocketListenerAsync { get; set; }
		internal Func<DatagramServer, string[], Task<IWebSocketListener>> m_customCreateWebSocketListenerAsync = DefaultCustomCreateWebSocketListenerAsync;
		public Func<DatagramServer, string[], Task<IWebSocketListener>> CustomCreateWebSocketListenerAsync {
			get {
				return m_customCreateWebSocketListenerAsync;
			}
			set {
				if (value==m_customCreateWebSocketListenerAsync)
				{
					return;
				}
				ThrowIfReadOnly();
				m_customCreateWebSocketListenerAsync = value;
			}
		}


		// *****************************************************************************************************
		// Toggles the ReadOnly state
		// *****************************************************************************************************
		private void ThrowIfReadOnly()
		{
			if (IsReadOnly)
			{
				throw new InvalidOperationException("Options cannot be changed while started.");
			}
		}
		/// <summary>
		/// typeof returns the same Type object on every call, so every lock on s_sync uses one
		/// shared monitor.
		/// </summary>
		private static object s_sync => typeof(DatagramOptions);
		private int m_readOnlyCounter;
		/// <summary>
		/// This counts outstanding read-only requests: each true adds one and each false removes
		/// one. The options stay frozen until the trues and falses balance, so two trues followed
		/// by one false still leave them read-only.
		/// </summary>
		internal bool IsReadOnly {
			get => m_readOnlyCounter!=0;
			set {
				if (value)
				{
					Interlocked.Increment(ref m_readOnlyCounter);
				}
				else
				{
					Interlocked.Decrement(ref m_readOnlyCounter);
				}
			}
		}
	}
}
