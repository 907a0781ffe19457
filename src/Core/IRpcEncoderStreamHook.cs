using System.IO;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Wraps the stream an encoder writes to or a decoder reads from, for example to compress it.
    /// Disposing the returned stream must dispose the given one.
    /// </summary>
    public interface IRpcEncoderStreamHook
    {
        Stream InsertWriterStream(Stream stream);

        Stream InsertReaderStream(Stream stream);
    }
}
