/*
 * Describes which files to select with a source path, a search pattern and a SearchOption. It
 * carries them either as a data contract or through the self-serialization writer and reader.
 */
using System.IO;
using System.Runtime.Serialization;

using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    [DataContract(Namespace = "http://schemas.example/Obrotro.Networking.WebSocket")]
    public class RpcFileStreamerCriteria : DataContract, ISelfSerializable
    {
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public string SourcePath { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public string SearchPattern { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public SearchOption SearchOption { get; set; }

        public void Serialize(ISelfSerializableWriter writer)
        {
            writer.WriteNullable(SourcePath);
            writer.WriteNullable(SearchPattern);
            // SearchOption is written as one byte. Deserialize must read the fields in this same
            // order: both strings first, then the byte.
            writer.Write((byte)SearchOption);
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            SourcePath = reader.ReadNullableString();
            SearchPattern = reader.ReadNullableString();
            SearchOption = (SearchOption)reader.ReadByte();
        }
    }
}
