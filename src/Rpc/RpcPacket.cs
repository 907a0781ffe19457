/*
 * Frames either a list of RpcItems or a single connect reply as one packet. The leading count
 * tells them apart: a positive count means that many items follow, each read by
 * RpcItem.Deserialize, while zero means a connect reply follows instead.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc {
    [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
    public class RpcPacket : DataContract, ISelfSerializable {
        [DataMember(EmitDefaultValue = false, Order = 1)]
        public RpcConnectReply ConnectReply;

        [DataMember(EmitDefaultValue = false, Order = 2)]
        public List<RpcItem> Items;
        public void Serialize(ISelfSerializableWriter writer) {
            if (Items == null) {
                // The 0 byte is read back as a 7-bit count of zero, which tells the reader that a
                // connect reply comes next instead of items.
                writer.Write((byte)0);
                writer.WriteObject(ConnectReply);
            }
            else {
                writer.Write7BitEncodedInt(Items.Count);
                foreach (RpcItem item in Items) {
                    item.Serialize(writer);
                }
            }
        }
        public void Deserialize(ISelfSerializableReader reader) {
            // For example, a count of 2 makes the loop below read two items in a row from the same
            // reader.
            int i = reader.Read7BitEncodedInt();
            if (i > 0) {
                Items = new List<RpcItem>();
                do {
                    RpcItem item = new RpcItem();
                    item.Deserialize(reader);
                    Items.Add(item);
                } while (--i > 0);
            }
            else {
                RpcConnectReply connectReply = new RpcConnectReply();
                connectReply.Deserialize(reader);
                ConnectReply = connectReply;
            }
        }
    }
}
