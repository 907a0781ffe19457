namespace Obrotro.Diagnostics.Tracing
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Name-based GUIDs (RFC 4122 version 5: SHA-1 over a namespace GUID and the name).
    /// </summary>
    public static class Rfc4122
    {
        // Fixed namespace of this library, so the same name always gives the same GUID.
        private static readonly Guid s_namespace = new Guid("7f7533b3-fc40-4c2e-a148-111e7f529638");

        public static Guid GenerateGuidFromName(string name)
        {
            byte[] nameBytes = Encoding.UTF8.GetBytes(name ?? string.Empty);
            byte[] data = new byte[16 + nameBytes.Length];
            s_namespace.TryWriteBytes(data, bigEndian: true, out _);
            nameBytes.CopyTo(data, 16);

            byte[] hash = SHA1.HashData(data);
            hash[6] = (byte)((hash[6] & 0x0F) | 0x50);
            hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
            return new Guid(hash.AsSpan(0, 16), bigEndian: true);
        }
    }
}
