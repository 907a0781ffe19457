namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// The wire encodings of Rpc packets.
    /// </summary>
    public enum EncodingTypes
    {
        Json,
        Xml,
        SelfSerializable
    }
}
