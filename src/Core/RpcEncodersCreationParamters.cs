using System;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Holds the root types used to create encoders and decoders.
    /// </summary>
    public sealed class RpcEncodersCreationParamters
    {
        public Type EncoderRootType { get; set; }
        public Type DecoderRootType { get; set; }
    }
}
