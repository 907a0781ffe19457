namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// A type that writes and reads its own fields; Deserialize must read them in the order Serialize wrote them.
    /// </summary>
    public interface ISelfSerializable
    {
        void Serialize(ISelfSerializableWriter writer);

        void Deserialize(ISelfSerializableReader reader);
    }
}
