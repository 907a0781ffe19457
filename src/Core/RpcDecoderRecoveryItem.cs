using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// The identifiers of one item of a packet that failed to decode; a null ItemType means a request.
    /// </summary>
    public sealed class RpcDecoderRecoveryItem
    {
        public string MessageId { get; set; }

        public string ServiceId { get; set; }

        public string OperationId { get; set; }

        public RpcItemType? ItemType { get; set; }
    }
}
