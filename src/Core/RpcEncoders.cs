namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// An encoder and its matching decoder.
    /// </summary>
    public sealed class RpcEncoders
    {
        public IRpcEncoder Encoder { get; set; }

        public IRpcDecoder Decoder { get; set; }
    }
}
