namespace Obrotro.Networking.WebSocket.Datagram
{
    using System.IO;

    /// <summary>
    /// Receives the messages of a <see cref="DatagramConnection"/>.
    /// </summary>
    public interface IDatagramReceiver
    {
        void DatagramReceived(DatagramConnection datagramConnection, Stream stream, bool isText);
    }
}
