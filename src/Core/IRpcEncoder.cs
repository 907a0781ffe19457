using System.IO;

namespace Obrotro.Networking.WebSocket.Core
{
    public interface IRpcEncoder
    {
        /// <summary>
        /// Writes the packet to the stream, and disposes the stream.
        /// </summary>
        void Encode<T>(Stream stream, T packet) where T : ISelfSerializable;

        /// <summary>
        /// Returns a readable form of the packet for tracing.
        /// </summary>
        string ToText<T>(T packet) where T : ISelfSerializable;
    }
}
