namespace Obrotro.Networking.WebSocket.Core
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Receives the datagrams and the disconnect of a <see cref="WebSocketTransport"/>.
    /// </summary>
    internal interface IDatagramHandler
    {
        bool IsClient { get; }

        int MaxMessageSize { get; }

        string Tcms { get; }

        /// <summary>
        /// Called on the receive pump for each whole message. The stream and its segments are
        /// reused for the next message unless the handler sets
        /// <see cref="ReceiveStream.IsSegmentsOwner"/>, and then must clean it up.
        /// </summary>
        void DatagramReceived(ReceiveStream receiveStream);

        Task DisconnectedAsync(DisconnectedReason reason, string closeStatusDescription = null, Exception exceptionCaught = null);

        void AddBytesSent(long count);
    }
}
