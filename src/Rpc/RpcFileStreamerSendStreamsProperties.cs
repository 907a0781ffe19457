/*
 * Empty data contract: both self-serialization methods write and read nothing, so an instance adds
 * no bytes to the stream.
 */
using System.Runtime.Serialization;

using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    [DataContract(Namespace = "http://schemas.example/Obrotro.Networking.WebSocket")]
    public class RpcFileStreamerSendStreamsProperties : DataContract, ISelfSerializable
    {
        public void Serialize(ISelfSerializableWriter writer)
        {
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
        }
    }
}
