using System.IO;
using System.IO.Compression;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Wraps encoder streams in Deflate compression at the instance's level, and decoder streams in
    /// Deflate decompression, unless the level is NoCompression. Both sides must agree, since the
    /// reader decides from its own level alone.
    /// </summary>
    public sealed class DeflateStreamHook : IRpcEncoderStreamHook
    {
        /// <summary>
        /// Copied from the static default when the hook is created, so changing the default later
        /// leaves existing hooks unchanged.
        /// </summary>
        private CompressionLevel m_compressionLevel = DefaultCompressionLevel;

        public CompressionLevel CompressionLevel
        {
            get { return m_compressionLevel; }
            set { m_compressionLevel = value; }
        }

        public static CompressionLevel DefaultCompressionLevel { get; set; } = CompressionLevel.Fastest;
        
        public Stream InsertWriterStream(Stream stream)
        {
            if (m_compressionLevel != CompressionLevel.NoCompression)
                return new DeflateStream(stream, m_compressionLevel);
            return stream;
        }

        public Stream InsertReaderStream(Stream stream)
        {
            if (m_compressionLevel != CompressionLevel.NoCompression)
                return new DeflateStream(stream, CompressionMode.Decompress);
            return stream;
        }
    }
}
