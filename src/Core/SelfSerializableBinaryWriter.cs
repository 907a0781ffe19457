/*
 * Writes values in the tagged binary format that SelfSerializableBinaryReader reads, on top of
 * BinaryWriter. WriteUnknown picks a tag from the value's runtime type and writes the tag, then
 * the payload. Integers use a compact variable-length form when the behavior flags ask for it.
 * Objects implementing ISelfSerializable get tag 255 and their type name, then write themselves
 * through this same writer. Values with no tag go out as tag 1 followed by whatever the factory's
 * write fallback writes, which by default throws.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;

namespace Obrotro.Networking.WebSocket.Core
{
    public class SelfSerializableBinaryWriter : BinaryWriter, ISelfSerializableWriter
    {
        protected readonly SelfSerializableRpcEncodersFactory m_factory;

        public SelfSerializableRpcEncodersFactory Factory { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_factory; }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public SelfSerializableBinaryWriter(Stream output, Encoding encoding, SelfSerializableRpcEncodersFactory factory) :
            base(output, encoding)
        {
            m_factory = factory;
        }

        /// <inheritdoc />
        /// <exception cref="ObjectDisposedException">The stream is closed.</exception>
        /// <exception cref="IOException">An I/O error occurs.</exception>
        public void Write7BitEncodedInt(int value)
        {
            // Casting to uint lets the shifts bring every value down to zero, so a negative number
            // such as -1 takes five bytes. For 300, 300 | 128 writes 0xAC, and 300 >> 7 leaves 2,
            // written as the last byte.
            var v = (uint)value;
            // Write out an int 7 bits at a time. The high bit of the byte,
            // when on, tells reader to continue reading more bytes.
            while (v >= 128)
            {
                Write((byte)(v | 128));
                v >>= 7;
            }
            Write((byte)v);
        }

        /// <inheritdoc />
        /// <exception cref="InvalidOperationException">Object type not supported.</exception>
        /// <exception cref="ObjectDisposedException">The stream is closed.</exception>
        /// <exception cref="IOException">An I/O error occurs.</exception>
        public void WriteUnknown(object obj) => WriteUnknown(obj, m_factory.m_unknownBehavior);

        /// <inheritdoc />
        /// <exception cref="InvalidOperationException">Object type not supported.</exception>
        /// <exception cref="ObjectDisposedException">The stream is closed.</exception>
        /// <exception cref="IOException">An I/O error occurs.</exception>
        public void WriteUnknown(object obj, SelfSerializableUnknownBehaviors behavior)
        {
            // Null is tag 0 with no payload, which the reader returns as null.
            if (obj == null)
            {
                Write((byte)TypeCode.Empty);
                return;
            }

            // Checked before the TypeCode switch, so any ISelfSerializable is written as an object
            // with its type name, which the reading factory must have registered.
            if (obj is ISelfSerializable selfSerializable)
            {
                Write((byte)255);
                Write(SelfSerializableRpcEncodersFactory.GetTypeName(obj.GetType()));
                selfSerializable.Serialize(this);
                return;
            }

            var type = obj.GetType();
            // Type.GetTypeCode reports an enum as its underlying integer type, so an enum is
            // written, and read back, as that plain integer.
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.String:        // 18
                    Write((byte)TypeCode.String);
                    Write((string)obj);
                    break;
                case TypeCode.Boolean: // 3
                    Write((byte)TypeCode.Boolean);
                    Write((bool)obj);
                    break;
                case TypeCode.Byte:        // 6
                    Write((byte)TypeCode.Byte);
                    Write((byte)obj);
                    break;
                case TypeCode.Char:        // 4
                    Write((byte)TypeCode.Char);
                    Write((char)obj);
                    break;
                case TypeCode.Int16:       // 7
                    Write((byte)TypeCode.Int16);
                    Write((short)obj);
                    break;
                case TypeCode.Int32:       // 9
                    Write((byte)TypeCode.Int32);
                    // The flags choose compact or fixed width and are not recorded in the data, so
                    // the reader must use the same flags; the factory's default compacts Int32,
                    // UInt32 and UInt64 but not Int64.
                    if ((behavior & SelfSerializableUnknownBehaviors.CompressInt32) != 0)
                        this.WriteZigZagEncodedInt((int)obj);
                    else
                        Write((int)obj);
                    break;
                case TypeCode.Int64:       // 11
                    Write((byte)TypeCode.Int64);
                    if ((behavior & SelfSerializableUnknownBehaviors.CompressInt64) != 0)
                        this.WriteZigZagEncodedLong((long)obj);
                    else
                        Write((long)obj);
                    break;
                case TypeCode.Single:      // 13
                    Write((byte)TypeCode.Single);
                    Write((float)obj);
                    break;
                case TypeCode.Double:      // 14
                    Write((byte)TypeCode.Double);
                    Write((double)obj);
                    break;
                case TypeCode.Decimal:     // 15
                    Write((byte)TypeCode.Decimal);
                    this.WriteCompressedDecimal((decimal)obj);
                    break;
                case TypeCode.SByte:       // 5
                    Write((byte)TypeCode.SByte);
                    Write((sbyte)obj);
                    break;
                case TypeCode.UInt16:      // 8
                    Write((byte)TypeCode.UInt16);
                    Write((ushort)obj);
                    break;
                case TypeCode.UInt32:      // 10
                    Write((byte)TypeCode.UInt32);
                    if ((behavior & SelfSerializableUnknownBehaviors.CompressUInt32) != 0)
                        this.Write7BitEncodedUInt((uint)obj);
                    else
                        Write((uint)obj);
                    break;
                case TypeCode.UInt64:      // 12
                    Write((byte)TypeCode.UInt64);
                    if ((behavior & SelfSerializableUnknownBehaviors.CompressUInt64) != 0)
                        this.Write7BitEncodedULong((ulong)obj);
                    else
                        Write((ulong)obj);
                    break;
                case TypeCode.DBNull:      // 2
                    Write((byte)TypeCode.DBNull);
                    break;
                // DateTime has its own TypeCode, which no case handles, so it lands here with all
                // TypeCode.Object types. Matching is by exact type, so derived types fall through
                // to the fallback.
                default:
                    if (type == typeof(DateTime))              // 254
                    {
                        Write((byte)254);
                        // ToBinary keeps the DateTimeKind with the ticks, and the reader restores
                        // it with DateTime.FromBinary.
                        Write(((DateTime)obj).ToBinary());
                    }
                    else if (type == typeof(TimeSpan))      // 253
                    {
                        Write((byte)253);
                        if ((behavior & SelfSerializableUnknownBehaviors.CompressTimeSpan) != 0)
                            this.WriteZigZagEncodedLong(((TimeSpan)obj).Ticks);
                        else
                            Write(((TimeSpan)obj).Ticks);
                    }
                    else if (type == typeof(DateTimeOffset))   // 252
                    {
                        Write((byte)252);
                        var v = (DateTimeOffset)obj;
                        Write(v.Ticks);
                        // Ticks are the clock time, and the offset is truncated to whole minutes
                        // in an Int16; the reader passes both to the DateTimeOffset constructor.
                        Write((short)v.Offset.TotalMinutes);
                    }
                    else if (type == typeof(Guid))             // 251
                    {
                        Write((byte)251);
                        // A Guid is always 16 bytes, so no length is written.
                        Write(((Guid)obj).ToByteArray());
                    }
                    else if (type == typeof(byte[]))           // 250
                    {
                        Write((byte)250);
                        // The prefix tells the reader where the array ends; an empty array is just
                        // the tag and a single 0 byte.
                        Write7BitEncodedInt(((byte[])obj).Length);
                        Write((byte[])obj); // Delimited
                    }
                    else if (type == typeof(IPAddress))        // 249
                    {
                        var bytes = ((IPAddress)obj).GetAddressBytes();
                        // The bytes are written with no length prefix, so only 4-byte addresses
                        // match the reader; other addresses are rejected before anything is written.
                        if (bytes.Length != 4)
                            throw new InvalidOperationException("Only 4-byte IP addresses are supported.");
                        Write((byte)249);
                        Write(bytes);
                    }
                    else if (type == typeof(IPEndPoint))       // 248
                    {
                        var v = (IPEndPoint)obj;
                        var addressBytes = v.Address.GetAddressBytes();
                        // Only 4-byte addresses match the reader.
                        if (addressBytes.Length != 4)
                            throw new InvalidOperationException("Only 4-byte IP addresses are supported.");
                        Write((byte)248);
                        Write(addressBytes);
                        // The port follows the address as a fixed four-byte Int32.
                        Write(v.Port);
                    }
                    else // not supported
                    {
                        // The reader's switch has no case for tag 1, so it hands the value to its
                        // read fallback; a custom write fallback therefore needs a matching read
                        // fallback.
                        Write((byte)1);
                        m_factory.m_writeFallback(this, type, obj);
                    }
                    break;
            }
        }

        /// <inheritdoc />
        /// <exception cref="ObjectDisposedException">The stream is closed.</exception>
        /// <exception cref="IOException">An I/O error occurs.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WritePolymorphic(ISelfSerializable selfSerializable)
        {
            // Only the type name and the object's own data are written, with no tag byte, so this
            // must be read back with ReadPolymorphic, not ReadUnknown.
            Write(SelfSerializableRpcEncodersFactory.GetTypeName(selfSerializable.GetType()));
            selfSerializable.Serialize(this);
        }
    }
}
