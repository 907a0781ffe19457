/*
 * Extension methods copy a SecureString's content into managed memory, as a char array or as a
 * string. Both marshal the SecureString into an unmanaged Unicode buffer and copy out of it, then
 * zero and free that buffer in a finally block, so it is released even when the copy throws. The
 * managed result is not cleared here; the caller owns it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security;

namespace Obrotro.Networking.WebSocket.Core
{
    internal static class SecureStringExtensions
    {
        public static char[] ToCharArray(this SecureString secureString)
        {
            // based on: https://msdn.microsoft.com/en-us/library/system.runtime.interopservices.marshal.securestringtoglobalallocunicode.aspx

            if (secureString == null)
                throw new ArgumentNullException(nameof(secureString));

            var ptr = IntPtr.Zero;
            // Sized from Length, so an empty SecureString gives an empty array.
            var charArray = new char[secureString.Length];

            try
            {
                ptr = Marshal.SecureStringToGlobalAllocUnicode(secureString);

                // Copies exactly Length characters, leaving out the terminating null of the
                // unmanaged buffer.
                Marshal.Copy(ptr, charArray, 0, secureString.Length);
            }
            finally
            {
                //securely destroy the unmanaged string
                if (ptr != IntPtr.Zero)
                    Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }

            return charArray;
        }

        public static string ToUnsecureString(this SecureString secureString)
        {
            // based on: https://msdn.microsoft.com/en-us/library/system.runtime.interopservices.marshal.securestringtoglobalallocunicode.aspx

            if (secureString == null)
                throw new ArgumentNullException(nameof(secureString));

            var ptr = IntPtr.Zero;

            try
            {
                ptr = Marshal.SecureStringToGlobalAllocUnicode(secureString);

                // Reads characters up to the null terminator that the marshalled buffer ends with.
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                //securely destroy the unmanaged string
                if (ptr != IntPtr.Zero)
                    Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }
    }
}
