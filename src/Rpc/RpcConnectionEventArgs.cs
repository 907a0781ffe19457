using System;
using Obrotro.Networking.WebSocket.Core;
using System.Runtime.CompilerServices;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// A base class for classes carrying information about RPC events.
    /// </summary>
    public class RpcConnectionEventArgs : EventArgs
    {
        protected RpcConnectionEventArgs(RpcConnection rpcConnection)
        {
            // The connection the event concerns; shared by every derived event args type.
            Connection = rpcConnection;
        }

        public RpcConnection Connection { get; }
    }

    /// <summary>
    /// Passed to the RpcServer.Connected event, once the server-side component of the client is connected. This class cannot be inherited.
    /// </summary>
    public sealed class RpcServerConnectedEventArgs : RpcConnectionEventArgs
    {
        internal RpcServerConnectedEventArgs(RpcConnection rpcConnection)
            : base(rpcConnection)
        {
        }

        internal RpcServerConnectedEventArgs(RpcConnection rpcConnection, RpcServerAcceptConnectionEventArgs rpcServerAcceptConnectionEventArgs, System.Net.WebSockets.WebSocketContext webSocketContext)
            : base(rpcConnection)
        {
            Context = webSocketContext;

            // Both values are copied from the accept event, so a tag set there reaches the
            // connected handler.
            AcceptData = rpcServerAcceptConnectionEventArgs.AcceptData;
            AcceptTag = rpcServerAcceptConnectionEventArgs.AcceptTag;
        }

        /// <summary>
        /// This property is the same as the one passed to the RpcServer.AcceptConnection event.
        /// </summary>
        public System.Net.WebSockets.WebSocketContext Context { get; }

        /// <summary>
        /// This property is the same as the one passed to the RpcServer.AcceptConnection event.
        /// </summary>
        public object AcceptData { get; }

        /// <summary>
        /// This property can be set to any object. It will be passed to the connection's AcceptTag should you want to remember things about the <see cref="RpcServer.AcceptConnection"/> that triggered this event.
        /// </summary>
        public object AcceptTag { get; set; }
    }

    /// <summary>
    /// Passed to the RpcClient.Connected event, once the client is connected to the RpcServer. This class cannot be inherited.
    /// </summary>
    public sealed class RpcClientConnectedEventArgs : RpcConnectionEventArgs
    {
        internal RpcClientConnectedEventArgs(RpcConnection rpcConnection)
            : base(rpcConnection)
        {
        }

        internal RpcClientConnectedEventArgs(RpcConnection rpcConnection, RpcClientConnectionAcceptedEventArgs rpcConnectionAcceptedEventArgs)
            : base(rpcConnection)
        {
            // Each value is a snapshot taken from the accept event at construction; later changes
            // to that object are not seen here.
            RequestUri = rpcConnectionAcceptedEventArgs.RequestUri;
            ConnectOptions = rpcConnectionAcceptedEventArgs.ConnectOptions;
            ConnectTag = rpcConnectionAcceptedEventArgs.ConnectTag;
            AcceptData = rpcConnectionAcceptedEventArgs.AcceptData;
            AcceptTag = rpcConnectionAcceptedEventArgs.AcceptTag;
            CancellationToken = rpcConnectionAcceptedEventArgs.CancellationToken;
        }

        /// <summary>
        /// A <see cref="Uri"/> that has been used attempted to connect to RPC endpoint.
        /// </summary>
        public Uri RequestUri { get; }

        public ConnectOptions ConnectOptions { get; }

        public object ConnectTag { get; }

        /// <summary>
        /// This property is the same as the one passed to the ConnectionAccepted event.
        /// </summary>
        public object AcceptData { get; }

        /// <summary>
        /// The value that was assigned to AcceptTag during the ConnectionAccepted event.
        /// </summary>
        public object AcceptTag { get; }

        /// <summary>
        /// Cancelled when ConnectAsync timeout elapses, or virtual connection is closed externally.
        /// </summary>
        public System.Threading.CancellationToken CancellationToken { get; }
    }

    /// <summary>
    /// Passed to both the RpcClient.Connection.Disconnected and RpcServer.Connection.Disconnected events.
    /// </summary>
    public class RpcClientDisconnectedEventArgs : RpcConnectionEventArgs
    {
        internal RpcClientDisconnectedEventArgs(RpcConnection rpcConnection, DisconnectedReason reason, string closeStatusDescription, Exception exceptionCaught)
            : base(rpcConnection)
        {
            // The exception may be null, depending on the reason.
            Reason = reason;
            ExceptionCaught = exceptionCaught;
            CloseStatusDescription = closeStatusDescription;
        }

        /// <summary>
        /// Gets the reason of the disconnection.
        /// </summary>
        public DisconnectedReason Reason { get; }

        /// <summary>
        /// Gets the CloseStatusDescription of the disconnection. The status description of the close
        /// frame that was received from the remote party when closing the RPC connection.
        /// </summary>
        public string CloseStatusDescription { get; }

        /// <summary>
        /// May be null depending on the disconnected reason.
        /// </summary>
        public Exception ExceptionCaught { get; }
    }

    /// <summary>
    /// Passed to both the RpcClient.Connection.Disconnected and RpcServer.Connection.Disconnected events. This class cannot be inherited.
    /// </summary>
    public sealed class RpcServerDisconnectedEventArgs : RpcClientDisconnectedEventArgs
    {
        internal RpcServerDisconnectedEventArgs(RpcConnection rpcConnection, DisconnectedReason reason, string closeStatusDescription, Exception exceptionCaught)
          : base(rpcConnection, reason, closeStatusDescription, exceptionCaught)
        {
        }
    }


    /// <summary>
    /// Passed to the RpcClient.Connection.BytesReceived and RpcServer.Connection.BytesReceived events. This class cannot be inherited.
    /// </summary>
    public sealed class RpcBytesReceivedEventArgs : RpcConnectionEventArgs
    {
        /// <summary>
        /// The stream is read from its current position; GetBlob and GetText both consume it, so
        /// only one of them gives the data.
        /// </summary>
        internal RpcBytesReceivedEventArgs(RpcConnection rpcConnection, System.IO.Stream bytes)
            : base(rpcConnection)
        {
            Bytes = bytes;
        }

        public System.IO.Stream Bytes { get; }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public byte[] GetBlob()
        {
            // Only the bytes left after Position are read, so an earlier read shortens the result;
            // lengths above int range would overflow the cast.
            var count = (int)(Bytes.Length - Bytes.Position);
            var blob = new byte[count];

            // A single Read call is trusted to fill the whole buffer; the returned count is not
            // checked.
            Bytes.Read(blob, 0, count);

            return blob;
        }

        public string GetText(System.Text.Encoding encoding)
        {
            // Disposing the reader also disposes Bytes, so the stream cannot be used again after
            // this.
            using (var reader = new System.IO.StreamReader(Bytes, encoding))
                return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// Passed to the RpcClient.Connection.CallCancelled and RpcServer.Connection.CallCancelled events. This class cannot be inherited.
    /// </summary>
    public sealed class RpcCallCancelledEventArgs : RpcConnectionEventArgs
    {
        internal RpcCallCancelledEventArgs(RpcConnection rpcConnection, RpcCallCancellationSource cancellationSource, IRpcRequestInfo rpcRequestInfo, string message, Exception exception) :
            base(rpcConnection)
        {
            CancellationSource = cancellationSource;
            RpcRequestInfo = rpcRequestInfo;
            Message = message;
            Exception = exception;
        }

        public RpcCallCancellationSource CancellationSource { get; }

        public IRpcRequestInfo RpcRequestInfo { get; }

        public string Message { get; }

        public Exception Exception { get; }
    }

    /// <summary>
    /// Passed to the RpcClient.Connection.CallFailed and RpcServer.Connection.CallFailed events. This class cannot be inherited.
    /// </summary>
    public sealed class RpcCallFailedEventArgs : RpcConnectionEventArgs
    {
        internal RpcCallFailedEventArgs(RpcConnection rpcConnection, IRpcRequestInfo rpcRequestInfo, Exception exception) : base(rpcConnection)
        {
            RpcRequestInfo = rpcRequestInfo;
            Exception = exception;
        }

        /// <summary>
        /// True when the failure came from the remote side as a forwarded or fault exception rather
        /// than a local error.
        /// </summary>
        public bool IsForwarded => Exception is RpcForwardedException || Exception is System.ServiceModel.FaultException;

        public IRpcRequestInfo RpcRequestInfo { get; }

        public Exception Exception { get; }

        /// <summary>
        /// Should the connection be closed because an error has
        /// been encountered in parsing or sending messages.
        /// </summary>
        public bool CloseConnection { get; set; }
    }
}
