using System;
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Factory for the XML encoding, through <see cref="DataContractSerializer"/> with the known types found by Init.
    /// </summary>
    public class DataContractRpcEncodersFactory : RpcEncodersFactory
    {
        /// <inheritdoc/>
        public override RpcEncoders Create()
        {
            var encoder = new DataContractRpcEncoder(StreamHook,
                new DataContractSerializer(EncoderRootType, EncoderKnownTypes ?? Type.EmptyTypes),
                new DataContractSerializer(DecoderRootType, DecoderKnownTypes ?? Type.EmptyTypes));
            return new RpcEncoders
            {
                Encoder = encoder,
                Decoder = encoder
            };
        }
    }
}
