/*
 * Reads values in the tagged binary format that SelfSerializableBinaryWriter produces, on top of
 * BinaryReader. Each dynamically typed value starts with one tag byte: a TypeCode number for
 * primitives, 248 to 254 for extra types, or 255 for a self-serializable object. A 255 tag is
 * followed by a type name, which the factory maps to a registered constructor before the object
 * deserializes itself from this same reader. The factory also supplies the default compression
 * flags and the fallback for unhandled tags, so reader and writer must share both.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;

namespace Obrotro.Networking.WebSocket.Core
{
    public class SelfSerializableBinaryReader : BinaryReader, ISelfSerializableReader
    {
        protected readonly SelfSerializableRpcEncodersFactory m_factory;

        public SelfSerializableRpcEncodersFactory Factory { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_factory; }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public SelfSerializableBinaryReader(Stream input, Encoding encoding, SelfSerializableRpcEncodersFactory factory) :
            base(input, encoding)
        {
            m_factory = factory;
        }
        
        /// <inheritdoc />
        /// <exception cref="FormatException">The stream is corrupted.</exception>
        /// <exception cref="IOException">An I/O error occurs.</exception>
        public int Read7BitEncodedInt()
        {
            // Each byte carries 7 bits, low group first, and a set high bit means another byte
            // follows; bytes 0xAC 0x02 give 44 | (2 << 7) = 300.
            var b = ReadByte();
            var result = b & 127;
            if ((b & 128) != 0)
            {
                var shift = 7;
                while (true)
                {
                    b = ReadByte();
                    result |= (b & 127) << shift;
                    if ((b & 128) == 0)
                        break;
                    shift += 7;
                }
                // Checked once the last byte is read: ending with shift 35 means a sixth byte,
                // more than any Int32 needs, so the data is rejected.
                if (shift >= 35)
                    throw new FormatException("Corrupted stream. Max is 5 bytes.");
            }
            return result;
        }

        /// <inheritdoc />
        /// <exception cref="KeyNotFoundException">Type is unknown. That happens when the type is not found.</exception>
        /// <exception cref="IOException">An I/O error occurs.</exception>
        public object ReadUnknown() => ReadUnknown(m_factory.m_unknownBehavior);

        /// <inheritdoc />
        /// <exception cref="KeyNotFoundException">Type is unknown. That happens when the type is not found.</exception>
        /// <exception cref="IOException">An I/O error occurs.</exception>
        public object ReadUnknown(SelfSerializableUnknownBehaviors behavior)
        {
            // The tag is cast to TypeCode only to share the writer's numbering; 248 to 255 are not
            // TypeCode members and mark this format's own types.
            switch ((TypeCode)ReadByte())
            {
                case (TypeCode)255: // ISelfSerializable
                {
                    // Construct throws KeyNotFoundException for a name never registered with the
                    // factory, so a sender's type must be known on the receiving side.
                    var obj = m_factory.Construct(ReadString());
                    ((ISelfSerializable)obj).Deserialize(this);
                    return obj;
                }
                case TypeCode.Empty:       // Empty
                    return null;
                case TypeCode.String:      // 18
                    return ReadString();
                case TypeCode.Boolean: // 3
                    return ReadBoolean();
                case TypeCode.Byte:        // 6
                    return ReadByte();
                case TypeCode.Char:        // 4
                    return ReadChar();
                case TypeCode.Int16:       // 7
                    return ReadInt16();
                case TypeCode.Int32:       // 9
                    // Compact or fixed width is chosen by the flags alone; the data does not
                    // record which was used, so a mismatch with the writer misreads every later
                    // value.
                    return (behavior & SelfSerializableUnknownBehaviors.CompressInt32) != 0 ? this.ReadZigZagEncodedInt() : ReadInt32();
                case TypeCode.Int64:       // 11
                    return (behavior & SelfSerializableUnknownBehaviors.CompressInt64) != 0 ? this.ReadZigZagEncodedLong() : ReadInt64();
                case TypeCode.Single:      // 13
                    return ReadSingle();
                case TypeCode.Double:      // 14
                    return ReadDouble();
                case TypeCode.Decimal:     // 15
                    return this.ReadCompressedDecimal();
                case TypeCode.SByte:       // 5
                    return ReadSByte();
                case TypeCode.UInt16:      // 8
                    return ReadUInt16();
                case TypeCode.UInt32:      // 10
                    return (behavior & SelfSerializableUnknownBehaviors.CompressUInt32) != 0 ? this.Read7BitEncodedUInt() : ReadUInt32();
                case TypeCode.UInt64:      // 12
                    return (behavior & SelfSerializableUnknownBehaviors.CompressUInt64) != 0 ? this.Read7BitEncodedULong() : ReadUInt64();
                case TypeCode.DBNull:      // 2
                    return DBNull.Value;
                case (TypeCode)254:        // DateTime
                    return DateTime.FromBinary(ReadInt64());
                case (TypeCode)253:        // TimeSpan
                    return TimeSpan.FromTicks((behavior & SelfSerializableUnknownBehaviors.CompressTimeSpan) != 0 ? this.ReadZigZagEncodedLong() : ReadInt64());
                case (TypeCode)252:        // DateTimeOffset
                    // C# evaluates arguments left to right, so the ticks are read before the Int16
                    // offset in minutes, matching the write order.
                    return new DateTimeOffset(ReadInt64(), TimeSpan.FromMinutes(ReadInt16()));
                case (TypeCode)251:        // Guid
                    return new Guid(ReadBytes(16));
                case (TypeCode)250:        // Byte[]
                    return ReadDelimitedBytes(); // Delimited
                case (TypeCode)249:        // IPAddress
                    return new IPAddress(ReadBytes(4));
                case (TypeCode)248:        // IPEndPoint
                    // Address bytes come before the port for the same left-to-right reason; only
                    // four-byte addresses are expected.
                    return new IPEndPoint(new IPAddress(ReadBytes(4)), ReadInt32());
                default:
                    // Any other tag, including the 1 the writer emits before its own fallback,
                    // goes to the factory's read fallback, which throws InvalidOperationException
                    // by default.
                    return m_factory.m_readFallback(this);
            }
        }
        
        /// <inheritdoc />
        /// <exception cref="KeyNotFoundException">Type is unknown. That happens when the type is not found.</exception>
        /// <exception cref="IOException">An I/O error occurs.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T ReadPolymorphic<T>() where T : class, ISelfSerializable
        {
            // There is no tag byte here: the value starts with the type name, as WritePolymorphic
            // writes it, and the cast throws if the registered type is not a T.
            var obj = (T)m_factory.Construct(ReadString());
            obj.Deserialize(this);
            return obj;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T Construct<T>(string typeName) => (T)m_factory.Construct(typeName);

        private byte[] ReadDelimitedBytes()
        {
            const int chunkSize = 81920;
            // The prefix is the writer's 7-bit count. Up to 81920 bytes are read in one call, and
            // larger counts in chunks, so memory grows only with bytes actually present. For
            // 200000 the chunks are 81920, 81920 and 36160; if the stream ends early, the short
            // chunk stops the loop and the bytes read so far are returned.
            var count = Read7BitEncodedInt();
            if (count < 0)
                throw new FormatException("Corrupted stream. Negative length.");
            if (count <= chunkSize)
                return ReadBytes(count);
            // grow with the data actually present instead of trusting the prefix up front
            using (var buffer = new MemoryStream())
            {
                while (count > 0)
                {
                    var requested = Math.Min(count, chunkSize);
                    var chunk = ReadBytes(requested);
                    buffer.Write(chunk, 0, chunk.Length);
                    if (chunk.Length < requested)
                        break;
                    count -= chunk.Length;
                }
                return buffer.ToArray();
            }
        }
    }
}
