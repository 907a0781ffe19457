/*
 * Decodes values from an ISelfSerializableReader in the exact byte layout that the writer
 * extensions produce. Variable-length integers arrive as 7-bit groups, least significant group
 * first, and the high bit of each byte says another byte follows. Signed values pass through
 * zigzag mapping so that small magnitudes of either sign stay short. Composite readers such as
 * date-time offsets, IP endpoints and nullable objects are built from these and from the reader's
 * fixed-width calls, so fields must be read in the same order the writer emitted them.
 */
using System;
using System.Net;
using System.Runtime.CompilerServices;

namespace Obrotro.Networking.WebSocket.Core
{
    public static class SelfSerializableReaderExtensions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static uint Read7BitEncodedUInt(this ISelfSerializableReader reader)
        {
            // The cast reinterprets the signed bits, so a value above int.MaxValue written by
            // Write7BitEncodedUInt comes back intact.
            return (uint)reader.Read7BitEncodedInt();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long Read7BitEncodedLong(this ISelfSerializableReader reader)
        {
            // The cast reinterprets the unsigned bits, so a negative long written by
            // Write7BitEncodedLong round-trips, even though it took ten bytes.
            return (long)Read7BitEncodedULong(reader);
        }

        public static ulong Read7BitEncodedULong(this ISelfSerializableReader reader)
        {
            ulong result = 0uL;
            int num = 0;
            byte b;
            do
            {
                // Shifts 0 through 63 allow ten bytes, and an eleventh byte throws. For example,
                // bytes 0xAC 0x02 give 44 | (2 << 7) = 300.
                if (num >= 64)
                {
                    throw new FormatException("Corrupted stream. 7-bit encoded value is too large.");
                }

                b = reader.ReadByte();
                // The byte is widened to long before the shift so that groups landing above bit 31
                // are not lost.
                result |= (ulong)((long)(b & 0x7F) << num);
                num += 7;
            }
            while ((b & 0x80) != 0);

            return result;
        }

        public static int ReadZigZagEncodedInt(this ISelfSerializableReader reader)
        {
            int num = 0;
            int num2 = 0;
            byte b;
            do
            {
                b = reader.ReadByte();
                num |= (b & 0x7F) << num2;
                num2 += 7;

                // This is checked after the shift, so a sixth byte pushes num2 to 42 and throws,
                // while five bytes (35) are allowed.
                if (num2 > 35)
                {
                    throw new FormatException("Corrupted stream. Max is 5 bytes.");
                }
            }
            while ((b & 0x80) != 0);

            // Zigzag decode: 4 gives (4 >> 1) ^ 0 = 2, and 3 gives (3 >> 1) ^ -1 = -2. Odd encoded
            // values are negative.
            return (int)((uint)num >> 1) ^ -(num & 1);
        }

        public static long ReadZigZagEncodedLong(this ISelfSerializableReader reader)
        {
            ulong num = 0uL;
            int num2 = 0;
            byte b;
            do
            {
                b = reader.ReadByte();
                num |= (ulong)((long)(b & 0x7F) << num2);
                num2 += 7;

                // Ten bytes reach 70 and pass. An eleventh reaches 77 and throws.
                if (num2 > 70)
                {
                    throw new FormatException("Corrupted stream. Max is 10 bytes.");
                }
            }
            while ((b & 0x80) != 0);

            // This is the same zigzag decode as the int version, applied to 64 bits.
            return (long)(num >> 1) ^ -(long)(num & 1);
        }



        public static decimal ReadCompressedDecimal(this ISelfSerializableReader reader)
        {
            // The header holds four 2-bit width codes, lowest bits for part 0. Codes 0, 1, 2 and 3
            // mean 0, 1, 2 and 4 bytes. Header 0xC1 means part 0 is one byte, parts 1 and 2 are
            // zero, and part 3 is a full Int32.
            byte b = reader.ReadByte();
            var bits = new int[4] { 0, 0, 0, 0 };
            for (int i = 0; i < 4; ++i)
            {
                switch ((b >> (i * 2)) & 3)
                {
                    case 0: //0b00 (0)
                        bits[i] = 0;
                        break;
                    case 1: //0b01 (1)
                        bits[i] = reader.ReadByte();
                        break;
                    case 2: //0b10 (2)
                        bits[i] = reader.ReadUInt16();
                        break;
                    case 3: //0b11 (3)
                        bits[i] = reader.ReadInt32();
                        break;
                }
            }

            // The four ints are lo, mid, hi and flags, in the order decimal.GetBits returns them.
            // The constructor rejects flags that are not a valid scale and sign.
            return new decimal(bits);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static T ReadObject<T>(this ISelfSerializableReader reader) where T : ISelfSerializable, new()
        {
            // The new() constraint lets the method create the instance, and the object then reads
            // its own fields from the current position.
            var selfSerializable = new T();
            selfSerializable.Deserialize(reader);

            return selfSerializable;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static T ReadNullable<T>(this ISelfSerializableReader reader) where T : class, ISelfSerializable, new()
        {
            // Any nonzero marker means an object follows. The writer uses 0xFF.
            byte isNotNull = reader.ReadByte();
            if (isNotNull == 0)
            {
                return default;
            }

            var selfSerializable = new T();
            selfSerializable.Deserialize(reader);

            return selfSerializable;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string ReadNullableString(this ISelfSerializableReader reader)
        {
            // The prefix only marks null when it is 0. The string then carries its own length, and
            // an empty non-null string is written with prefix 1.
            int size = reader.Read7BitEncodedInt();
            if (size == 0)
            {
                return null;
            }

            return reader.ReadString();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] ReadByteArray(this ISelfSerializableReader reader)
        {
            // The 7-bit length prefix is followed by exactly that many bytes, and a length of 0
            // reads nothing.
            int length = reader.Read7BitEncodedInt();

            return reader.ReadBytes(length);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static DateTime ReadUtcDateTime(this ISelfSerializableReader reader)
        {
            // Only ticks are stored, so the value is marked Utc on read whatever kind it had when
            // written.
            return new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static DateTime ReadDateTime(this ISelfSerializableReader reader)
        {
            // FromBinary restores the Kind that ToBinary packed into the same 64-bit value.
            return DateTime.FromBinary(reader.ReadInt64());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TimeSpan ReadPositiveTimeSpan(this ISelfSerializableReader reader)
        {
            // Ticks use the unsigned 7-bit form, so a negative span still decodes but cost ten
            // bytes to write.
            return new TimeSpan(reader.Read7BitEncodedLong());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TimeSpan ReadTimeSpan(this ISelfSerializableReader reader)
        {
            // Zigzag keeps negative spans as short as positive ones of the same size.
            return new TimeSpan(reader.ReadZigZagEncodedLong());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static DateTimeOffset ReadDateTimeOffset(this ISelfSerializableReader reader)
        {
            // Clock-time ticks come first, then the offset in whole minutes as Int16. C# evaluates
            // arguments left to right, which matches the write order.
            return new DateTimeOffset(reader.ReadInt64(), TimeSpan.FromMinutes(reader.ReadInt16()));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Guid ReadGuid(this ISelfSerializableReader reader)
        {
            // The 16 bytes have no length prefix and are in Guid.ToByteArray layout.
            return new Guid(reader.ReadBytes(16));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IPAddress ReadIPAddress(this ISelfSerializableReader reader)
        {
            // The address length is prefixed because IPv4 uses 4 bytes and IPv6 uses 16.
            return new IPAddress(reader.ReadBytes(reader.Read7BitEncodedInt()));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IPEndPoint ReadIPEndPoint(this ISelfSerializableReader reader)
        {
            // The address is read before the port, which is a full Int32, as WriteIPEndPoint emits
            // them.
            return new IPEndPoint(reader.ReadIPAddress(), reader.ReadInt32());
        }
    }
}
