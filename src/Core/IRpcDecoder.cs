using System.IO;

namespace Obrotro.Networking.WebSocket.Core
{
    public interface IRpcDecoder
    {
        /// <summary>
        /// Reads a packet from the stream, and disposes the stream.
        /// </summary>
        T Decode<T>(Stream stream) where T : ISelfSerializable, new();

        /// <summary>
        /// Returns a readable form of the encoded packet in the stream for tracing.
        /// </summary>
        string ToText<T>(Stream stream) where T : ISelfSerializable;
    }
}
