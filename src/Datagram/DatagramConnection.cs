/*
 * Wraps one WebSocket transport as a datagram connection owned by a DatagramClient. Outgoing data
 * is either written into a SendStream or passed as a byte array or string, then queued on the
 * transport. Incoming messages arrive through the IDatagramHandler methods, which update the
 * owner's byte counters and forward each message to the receiver obtained from the owner's
 * datagram service at construction. The transport field is the shared connection state: it is
 * non-null while connected, and DisconnectAsync or the disconnect callback swaps it to null
 * atomically, so at most one of them closes it. Sends that then hit the null field are reported as
 * ObjectDisposedException.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;


namespace Obrotro.Networking.WebSocket.Datagram
{
	[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
	[SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification="It is not")]
	public sealed class DatagramConnection : IDatagramHandler
	{
		public static TimeSpan DefaultDisconnectTimeout => Rpc.Constants.TimeSpanTenSeconds;


		// *****************************************************************************************************
		// Creates the datagram connection over the given WebSocket transport.
		// *****************************************************************************************************
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal DatagramConnection(DatagramClient datagramClient, bool isClient, DatagramWebSocketTransport webSocketTransport)
		{
			m_owner = datagramClient;
			m_isClient = isClient;
			m_webSocketTransport = webSocketTransport;
			// The owner's datagram service supplies the receiver for this connection. That
			// receiver may be the owner itself, which DisconnectedAsync checks before disposing
			// it.
			m_datagramReceiver = m_owner.m_datagramService.GetTarget(this);
		}
		internal readonly DatagramClient m_owner;


		// *****************************************************************************************************
		// Gets the data communication interface
		// *****************************************************************************************************
		private IDatagramReceiver m_datagramReceiver;


		// *****************************************************************************************************
		// Gets the data interface
		// *****************************************************************************************************
		private DatagramWebSocketTransport m_webSocketTransport;


		// *****************************************************************************************************
		// Gets the owner of this connection.
		// *****************************************************************************************************
		public DatagramClient Owner {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => m_owner;
		}


		// *****************************************************************************************************
		// Gets the role of this connection
		// *****************************************************************************************************
		private readonly bool m_isClient;
		public bool IsClient {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => m_isClient;
		}


		// *****************************************************************************************************
		// Gets whether this connection is currently connected
		// *****************************************************************************************************
		public bool IsConnected {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => m_webSocketTransport!=null;
		}


		// *****************************************************************************************************
		// Asynchronously disconnects the underlying transport
		// *****************************************************************************************************
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Task<bool> DisconnectAsync(string statusDescription = null)
		{
			return DisconnectAsync(DisconnectedReason.LocalClose, DefaultDisconnectTimeout, statusDescription);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Task<bool> DisconnectAsync(TimeSpan timeout, string statusDescription = null)
		{
			return DisconnectAsync(DisconnectedReason.LocalClose, timeout, statusDescription);
		}
		internal async Task<bool> DisconnectAsync(DisconnectedReason reason, TimeSpan timeout, string statusDescription = null)
		{
			// This is only a quick early exit; the Interlocked.Exchange below decides which caller
			// owns the close.
			if (m_webSocketTransport==null)
			{
				return false;
			}
			// Taking the transport and leaving null in one atomic step means concurrent callers
			// and the disconnect callback find nothing to close, so the transport is never closed
			// twice.
			WebSocketTransport webSocketTransport = Interlocked.Exchange(ref m_webSocketTransport, null);
			// A transport that is already closing is still detached but is not closed again, and
			// the call returns false. True means this call performed the close and awaited its
			// completion.
			if (webSocketTransport==null || webSocketTransport.IsClosedOrClosing)
			{
				return false;
			}
			await webSocketTransport.CloseAsync(reason, timeout, statusDescription).ConfigureAwait(continueOnCapturedContext: false);
			return true;
		}


		// *****************************************************************************************************
		// Gets or sets a user-defined object that contains information about this connection.
		// *****************************************************************************************************
		private object m_tag;
		public object Tag {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => m_tag;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set {
				m_tag = value;
			}
		}


		// *****************************************************************************************************
		// Sends a datagram.
		// An internal copy of the data is made during the send
		// *****************************************************************************************************
		public void Send(Action<Stream> fillInData)
		{
			SendStream sendStream = null;
			try
			{
				sendStream = new SendStream(WebSocketMessageType.Binary);
				// The caller's delegate writes the whole message. Seal and enqueue run only if the
				// delegate returns without throwing.
				fillInData.Invoke(sendStream);
				sendStream.Seal();
				m_webSocketTransport.EnqueueStream(sendStream);
			}
			catch (Exception exception)
			{
				// On failure the stream is never queued, so it is cleaned up here. sendStream is
				// still null only when its constructor threw.
				sendStream?.Cleanup();
				// A NullReferenceException raised after disconnect, when the transport field is
				// already null, is replaced by ObjectDisposedException. Any other exception is
				// rethrown unchanged.
				ThrowObjectDisposedExceptionIfApplicable(exception);
				throw;
			}
		}
		public void Send(Action<Stream> fillInData, bool isText)
		{
			SendStream sendStream = null;
			try
			{
				sendStream = new SendStream(isText ? WebSocketMessageType.Text : WebSocketMessageType.Binary);
				fillInData.Invoke(sendStream);
				sendStream.Seal();
				m_webSocketTransport.EnqueueStream(sendStream);
			}
			catch (Exception exception)
			{
				sendStream?.Cleanup();
				ThrowObjectDisposedExceptionIfApplicable(exception);
				throw;
			}
		}
		public Task SendAsync(Func<Stream, Task> fillInData, bool isText = false)
		{
			SendStream sendStream = null;
			try
			{
				sendStream = new SendStream(isText ? WebSocketMessageType.Text : WebSocketMessageType.Binary);
				// The caller gets this continuation, so awaiting it covers filling, sealing and
				// enqueuing, and surfaces their exceptions. ExecuteSynchronously runs the
				// continuation on the thread that completed the fill task, with no captured
				// context.
				return fillInData.Invoke(sendStream).ContinueWith(delegate(Task task)
				{
					try
					{
						// Wait rethrows the delegate's failure, wrapped in AggregateException. The
						// catch below then cleans up the stream instead of sealing and queuing it.
						if (task.IsFaulted || task.IsCanceled)
						{
							task.Wait();
						}
						sendStream.Seal();
						m_webSocketTransport.EnqueueStream(sendStream);
					}
					catch (Exception ex)
					{
						sendStream?.Cleanup();
						ThrowObjectDisposedExceptionIfApplicable(ex);
						throw;
					}
				}, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
			}
			catch (Exception exception)
			{
				// This catches synchronous failures: stream construction, or the delegate throwing
				// before it returns a task.
				sendStream?.Cleanup();
				ThrowObjectDisposedExceptionIfApplicable(exception);
				throw;
			}
		}
		public void Send(byte[] blob)
		{
			try
			{
				// Byte arrays and strings bypass SendStream and go straight to the transport
				// queue, so there is no stream to clean up on failure.
				m_webSocketTransport.EnqueueBlob(blob, WebSocketMessageType.Binary);
			}
			catch (Exception exception)
			{
				ThrowObjectDisposedExceptionIfApplicable(exception);
				throw;
			}
		}
		public void Send(byte[] blob, bool isText)
		{
			try
			{
				m_webSocketTransport.EnqueueBlob(blob, isText ? WebSocketMessageType.Text : WebSocketMessageType.Binary);
			}
			catch (Exception exception)
			{
				ThrowObjectDisposedExceptionIfApplicable(exception);
				throw;
			}
		}
		public void Send(string text)
		{
			try
			{
				// Text is encoded with the owner's encoding before queuing. An encoding failure is
				// not a NullReferenceException, so it propagates unchanged.
				m_webSocketTransport.EnqueueBlob(m_owner.m_encoding.GetBytes(text), WebSocketMessageType.Text);
			}
			catch (Exception exception)
			{
				ThrowObjectDisposedExceptionIfApplicable(exception);
				throw;
			}
		}
		private void ThrowObjectDisposedExceptionIfApplicable(Exception exception)
		{
			// The field is read once, so the null check and the member access see the same
			// transport.
			WebSocketTransport webSocketTransport = m_webSocketTransport;
			// A NullReferenceException counts as a disposal only when the transport is gone or its
			// send queue thread pool is null. In every other case the caller rethrows the original
			// exception.
			if ((webSocketTransport==null || webSocketTransport.m_sendQueueThreadPool==null) && exception is NullReferenceException)
			{
				// Throwing here replaces the original exception, so the caller's own throw
				// statement is never reached.
				throw new ObjectDisposedException(ToString());
			}
		}

		int IDatagramHandler.MaxMessageSize => m_owner.Options.MaxMessageSize;


		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		void IDatagramHandler.DatagramReceived(ReceiveStream receiveStream)
		{
			// The counter belongs to the owner rather than to this connection, so the length is
			// added atomically.
			Interlocked.Add(ref m_owner.m_transportBytesReceived, receiveStream.GetLength());
			m_datagramReceiver.DatagramReceived(this, receiveStream, receiveStream.GetMessageType()==WebSocketMessageType.Text);
		}


		async Task IDatagramHandler.DisconnectedAsync(DisconnectedReason reason, String closeStatusDescription, Exception exceptionCaught)
		{
			if (exceptionCaught==null)
			{
				Log.Datagram.TraceEntry(new TC(), "DatagramConnection.DisconnectedAsync - Reason: {0}", reason);
			}
			else
			{
				Log.Datagram.TraceEntry(new TC(), "DatagramConnection.DisconnectedAsync - Reason: {0}, Caused by: {1}", reason, exceptionCaught.GetBaseException().Message);
			}
			try
			{
				// When the owner is itself the receiver, it outlives this connection and is
				// neither disposed nor detached. Any other receiver is disposed and dropped.
				if (m_datagramReceiver!=m_owner)
				{
					if (m_datagramReceiver is IDisposable disposable)
					{
						// Dispose failures are only logged, so closing the transport and notifying
						// the owner still happen.
						try
						{
							disposable.Dispose();
						}
						catch (Exception exception)
						{
							Log.Datagram.TraceError(new TC(), "DatagramConnection.DisconnectedAsync - Error: {0}", exception);
						}
					}
					m_datagramReceiver = null;
				}
				if (m_webSocketTransport!=null)
				{
					// This is the same atomic take as in DisconnectAsync: if a local
					// DisconnectAsync already took the transport, this finds null and skips the
					// close.
					DatagramWebSocketTransport webSocketTransport = Interlocked.Exchange(ref m_webSocketTransport, null);
					if (webSocketTransport!=null)
					{
						try
						{
							// The transport is closed before the owner is notified, so IsConnected
							// is already false when OnDisconnectedAsync runs.
							await webSocketTransport.CloseAsync(reason).ConfigureAwait(continueOnCapturedContext: false);
						}
						catch (Exception exception)
						{
							Log.Datagram.TraceError(new TC(), "DatagramConnection.DisconnectedAsync - WebSocketTransport.CloseAsync failed. Error: {0}", exception);
						}
					}
				}
				try
				{
					// The owner is notified even when disposing the receiver or closing the
					// transport failed, since both of those steps only log their errors.
					await m_owner.OnDisconnectedAsync(this, closeStatusDescription, exceptionCaught).ConfigureAwait(continueOnCapturedContext: false);
				}
				catch (Exception exception)
				{
					Log.Datagram.TraceError(new TC(), "DatagramConnection.DisconnectedAsync - Error: {0}", exception);
				}
			}
			finally
			{
				Log.Datagram.TraceExit(new TC(), "DatagramConnection.DisconnectedAsync");
			}
		}


		void IDatagramHandler.AddBytesSent(long count)
		{
			Interlocked.Add(ref m_owner.m_transportBytesSent, count);
		}


		string IDatagramHandler.Tcms => m_owner.m_tcms;
	}
}
