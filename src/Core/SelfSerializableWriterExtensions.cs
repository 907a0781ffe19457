/*
 * Encodes values onto an ISelfSerializableWriter, mirroring the reader extensions byte for byte.
 * Integers are cut into 7-bit groups with a continuation bit, and signed ones are zigzag-mapped
 * first so small negatives stay short. Decimals get a header byte of per-part widths, so zero and
 * small parts cost little. Higher-level writers for times, GUIDs, addresses and nullable objects
 * combine these with the writer's fixed-width Write overloads, and each fixes a field order the
 * matching reader depends on.
 */
using System;
using System.Net;
using System.Runtime.CompilerServices;

namespace Obrotro.Networking.WebSocket.Core
{
    public static class SelfSerializableWriterExtensions
    {
        /// <summary>
        /// The byte cast keeps only the low 8 bits, so OR-ing 128 sets the continuation bit over
        /// the low 7 bits. For example, 300 writes 0xAC and then 0x02.
        /// </summary>
        public static void Write7BitEncodedUInt(this ISelfSerializableWriter writer, uint value)
        {
            while (value >= 128u)
            {
                writer.Write((byte)(value | 128u));
                value >>= 7;
            }

            writer.Write((byte)value);
        }
        public static void Write7BitEncodedLong(this ISelfSerializableWriter writer, long value)
        {
            // A negative value reinterprets as a huge unsigned number, so -1 always takes ten
            // bytes.
            ulong num = (ulong)value;
            while (num >= 128ul)
            {
                writer.Write((byte)((num & 0x7FuL) | 0x80uL));
                num >>= 7;
            }

            writer.Write((byte)num);
        }

        public static void Write7BitEncodedULong(this ISelfSerializableWriter writer, ulong value)
        {
            // This loop produces the same bytes as the long version, without the reinterpreting
            // cast.
            while (value > 127ul)
            {
                writer.Write((byte)((value & 0x7F) | 0x80));
                value >>= 7;
            }

            writer.Write((byte)value);
        }

        public static void WriteZigZagEncodedInt(this ISelfSerializableWriter writer, int value)
        {
            // The arithmetic shift gives all ones for negatives, so -2 becomes (-4) ^ (-1) = 3 and
            // 2 becomes 4. Small magnitudes of either sign then fit one byte.
            uint num = (uint)((value << 1) ^ (value >> 31));
            while (num >= 128u)
            {
                writer.Write((byte)(num | 0x80u));
                num >>= 7;
            }
            
            writer.Write((byte)num);
        }

        public static void WriteZigZagEncodedLong(this ISelfSerializableWriter writer, long value)
        {
            // This is the 64-bit zigzag, which needs at most ten bytes.
            ulong num = (ulong)((value << 1) ^ (value >> 63));
            while (num >= 128ul)
            {
                writer.Write((byte)((uint)(num & 0x7F) | 0x80u));
                num >>= 7;
            }
            
            writer.Write((byte)num);
        }

        public static void WriteCompressedDecimal(this ISelfSerializableWriter writer, decimal value)
        {
            // GetBits yields lo, mid, hi and flags, where flags carries the scale and the sign
            // bit.
            var bits = decimal.GetBits(value);

            byte parts = 0;
            for (int i = 0; i < 4; ++i)
            {
                // Parts are compared as uint, so a negative int, such as flags with the sign bit
                // set, falls to the 4-byte default. For example, 1.5m has parts {15, 0, 0,
                // 0x10000}, which gives header 0xC1, then one byte 15, then four flag bytes: six
                // bytes in place of sixteen.
                switch (bits[i])
                {
                    case 0:
                        parts |=(byte)(0b00 << (i * 2));
                        break;
                    case var v when (uint)v <= Byte.MaxValue:
                        parts |= (byte)(0b01 << (i * 2));
                        break;
                    case var v when (uint)v <= UInt16.MaxValue:
                        parts |= (byte)(0b10 << (i * 2));
                        break;
                    default:
                        parts |= (byte)(0b11 << (i * 2));
                        break;
                }
            }
            // The header must come first because the reader needs every width before it reads any
            // part.
            writer.Write(parts);

            // The second pass takes the widths back from the header, so the data bytes always
            // agree with the codes written.
            for (int i = 0; i < 4; ++i)
            {
                switch ((parts >> (i * 2)) & 3)
                {
                    case 0: //0b00 (0)
                        break;
                    case 1: //0b01 (1)
                        // The truncating casts lose nothing, since the first pass placed each part
                        // in a range that fits.
                        writer.Write((byte)bits[i]);
                        break;
                    case 2: //0b10 (2)
                        writer.Write((ushort)bits[i]);
                        break;
                    case 3: //0b11 (3)
                        writer.Write(bits[i]);
                        break;
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void WriteObject<T>(this ISelfSerializableWriter writer, T selfSerializable) where T : ISelfSerializable, new()
        {
            // No marker or type tag is written, so the reader must call ReadObject with the same
            // type at the same point.
            selfSerializable.Serialize(writer);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void WriteNullable<T>(this ISelfSerializableWriter writer, T selfSerializableOrNull) where T : class, ISelfSerializable, new()
        {
            // One marker byte precedes the object: 0x00 for null, and 0xFF followed by the
            // object's own fields otherwise.
            if (selfSerializableOrNull == null)
            {
                writer.Write((byte)0x00);
            }
            else
            {
                writer.Write((byte)0xFF);
                selfSerializableOrNull.Serialize(writer);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void WriteNullable(this ISelfSerializableWriter writer, string value)
        {
            if (value == null)
            {
                writer.Write((byte)0x00);
            }
            else
            {
                // The prefix only flags non-null and is never used as a length, since
                // Write(string) adds its own length. An empty string gets prefix 1 so it is not
                // read back as null.
                writer.Write7BitEncodedInt(value.Length == 0 ? 1 : value.Length);
                writer.Write(value);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void WriteByteArray(this ISelfSerializableWriter writer, byte[] bytes)
        {
            // The length prefix lets ReadByteArray know how many raw bytes follow.
            writer.Write7BitEncodedInt(bytes.Length);
            writer.Write(bytes);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void WriteUtcDateTime(this ISelfSerializableWriter writer, DateTime dateTime)
        {
            // Only ticks are written and the Kind is dropped, so the value reads back as UTC; it
            // keeps its meaning only if it already was UTC.
            writer.Write(dateTime.Ticks);    
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void WriteDateTime(this ISelfSerializableWriter writer, DateTime dateTime)
        {
            // ToBinary packs the Kind with the ticks, so ReadDateTime restores both.
            writer.Write(dateTime.ToBinary());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void WritePositiveTimeSpan(this ISelfSerializableWriter writer, TimeSpan timeSpan)
        {
            // Negative spans still encode, but as ten bytes, because the long is reinterpreted as
            // unsigned.
            writer.Write7BitEncodedLong(timeSpan.Ticks);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void WriteTimeSpan(this ISelfSerializableWriter writer, TimeSpan timeSpan)
        {
            // The zigzag form is used for spans that may be negative.
            writer.WriteZigZagEncodedLong(timeSpan.Ticks);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void WriteDateTimeOffset(this ISelfSerializableWriter writer, DateTimeOffset value)
        {
            // These are clock-time ticks, with the offset written after them in whole minutes.
            // Valid offsets are whole minutes within ±14 hours, so they fit in a short.
            writer.Write(value.Ticks);
            writer.Write((short)value.Offset.TotalMinutes);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void WriteGuid(this ISelfSerializableWriter writer, Guid guid)
        {
            // Exactly 16 bytes with no prefix. The reader reads a fixed 16.
            writer.Write(guid.ToByteArray());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void WriteIPAddress(this ISelfSerializableWriter writer, IPAddress ipAddress)
        {
            // The length-prefixed form covers both 4-byte IPv4 and 16-byte IPv6 addresses.
            writer.WriteByteArray(ipAddress.GetAddressBytes());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void WriteIPEndPoint(this ISelfSerializableWriter writer, IPEndPoint ipEndPoint)
        {
             writer.WriteIPAddress(ipEndPoint.Address);
             // The port goes out as a full 4-byte int after the address.
             writer.Write(ipEndPoint.Port);
        }
    }
}
