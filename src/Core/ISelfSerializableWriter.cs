namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Writes the values read by <see cref="ISelfSerializableReader"/>. Callers rely on this exact overload
    /// set: a missing overload would silently bind a call to a wider one and change the wire format.
    /// </summary>
    public interface ISelfSerializableWriter
    {
        void Write(byte value);
        void Write(bool value);
        void Write(short value);
        void Write(ushort value);
        void Write(int value);
        void Write(long value);
        void Write(string value);
        void Write(byte[] buffer);

        /// <summary>
        /// Writes an Int32 7 bits at a time; the high bit of each byte means more bytes follow.
        /// </summary>
        void Write7BitEncodedInt(int value);

        /// <summary>
        /// Writes a type tag followed by the value, with the factory's behaviors.
        /// </summary>
        void WriteUnknown(object obj);
    }
}
