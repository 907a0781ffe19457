using System.Linq;

namespace Obrotro.Networking.WebSocket.Core
{
    internal static class BitConverter2
    {
        public static string ToString(byte[] value)
        {
            return ToString(value, 0, value.Length);
        }

        public static string ToString(byte[] value, int startIndex)
        {
            return ToString(value, startIndex, value.Length-startIndex);
        }

        /// <summary>
        /// Convert an array of byte to a string by writing every byte as three
        /// decimal digits and separating the bytes with a dash.
        /// For example: {0x00, 0x00, 0x00, 0xff} ==> "000-000-000-255"
        /// </summary>
        /// <param name="value">Array of byte.</param>
        /// <param name="startIndex">Start index (inclusive).</param>
        /// <param name="length">The number of bytes to convert from start index.</param>
        /// <returns>The string representation of the byte array.</returns>
        public static string ToString(byte[] value, int startIndex, int length)
        {
            // Each byte takes three digits plus a dash, so three bytes need twelve characters. The
            // trailing dash is dropped at the end.
            var stringLength = length * 4;
            var result = new char[stringLength];
            int sourceIndex = startIndex;

            for (int resultIndex = 0; resultIndex < stringLength; resultIndex += 4)
            {
                // Byte to int so we can use div and mod to calculate character codes
                int intValue = value[sourceIndex++]; 
                // For 255, the hundreds digit is 2 and the remainder is 55, which gives 5 and 5.
                int intValue2 = intValue % 100;

                result[resultIndex] = (char)('0' + intValue / 100); // Output first digit
                result[resultIndex + 1] = (char)('0' + intValue2 / 10); // Output second digit
                result[resultIndex + 2] = (char)('0' + intValue2 % 10); // Output third digit
                result[resultIndex + 3] = '-';
            }

            // A length of zero yields an empty array, and trimming one character from it would
            // give a negative length.
            if (result.Length == 0)
                return string.Empty;

            return new string(result, 0, result.Length - 1);
        }
    }
}
