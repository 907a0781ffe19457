using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Encoder and decoder over the framework's data contract serializers (XML or JSON); both write UTF-8 text,
    /// which ToText returns. The serializers are thread safe, so one instance serves every connection.
    /// </summary>
    internal sealed class DataContractRpcEncoder : IRpcEncoder, IRpcDecoder
    {
        private readonly IRpcEncoderStreamHook m_streamHook;
        private readonly XmlObjectSerializer m_encoderSerializer;
        private readonly XmlObjectSerializer m_decoderSerializer;

        public DataContractRpcEncoder(IRpcEncoderStreamHook streamHook, XmlObjectSerializer encoderSerializer, XmlObjectSerializer decoderSerializer)
        {
            m_streamHook = streamHook;
            m_encoderSerializer = encoderSerializer;
            m_decoderSerializer = decoderSerializer;
        }

        public void Encode<T>(Stream stream, T packet) where T : ISelfSerializable
        {
            // Disposing the hooked stream flushes any Deflate trailer, as the self-serializable encoder does.
            using (var secondStream = m_streamHook != null ? m_streamHook.InsertWriterStream(stream) : stream)
            {
                m_encoderSerializer.WriteObject(secondStream, packet);
            }
        }

        public T Decode<T>(Stream stream) where T : ISelfSerializable, new()
        {
            using (var secondStream = m_streamHook != null ? m_streamHook.InsertReaderStream(stream) : stream)
            {
                return (T)m_decoderSerializer.ReadObject(secondStream);
            }
        }

        public string ToText<T>(T packet) where T : ISelfSerializable
        {
            using (var memoryStream = new MemoryStream())
            {
                m_encoderSerializer.WriteObject(memoryStream, packet);
                return Encoding.UTF8.GetString(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
            }
        }

        public string ToText<T>(Stream stream) where T : ISelfSerializable
        {
            // The caller's stream is left open, so it can be rewound for the real decode.
            var secondStream = m_streamHook != null ? m_streamHook.InsertReaderStream(stream) : stream;
            using (var reader = new StreamReader(secondStream, Encoding.UTF8, false, 1024, leaveOpen: true))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
