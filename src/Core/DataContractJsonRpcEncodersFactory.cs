using System;
using System.Runtime.Serialization.Json;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Factory for the JSON encoding, through <see cref="DataContractJsonSerializer"/> with the known types found by Init.
    /// </summary>
    public class DataContractJsonRpcEncodersFactory : RpcEncodersFactory
    {
        /// <inheritdoc/>
        public override RpcEncoders Create()
        {
            var encoder = new DataContractRpcEncoder(StreamHook,
                new DataContractJsonSerializer(EncoderRootType, EncoderKnownTypes ?? Type.EmptyTypes),
                new DataContractJsonSerializer(DecoderRootType, DecoderKnownTypes ?? Type.EmptyTypes));
            return new RpcEncoders
            {
                Encoder = encoder,
                Decoder = encoder
            };
        }
    }
}
