namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Reads the values written by <see cref="ISelfSerializableWriter"/>.
    /// </summary>
    public interface ISelfSerializableReader
    {
        byte ReadByte();
        bool ReadBoolean();
        short ReadInt16();
        ushort ReadUInt16();
        int ReadInt32();
        long ReadInt64();
        string ReadString();
        byte[] ReadBytes(int count);

        /// <summary>
        /// Reads an Int32 written 7 bits at a time.
        /// </summary>
        int Read7BitEncodedInt();

        /// <summary>
        /// Reads a value written by <see cref="ISelfSerializableWriter.WriteUnknown(object)"/>, with the factory's behaviors.
        /// </summary>
        object ReadUnknown();
    }
}
