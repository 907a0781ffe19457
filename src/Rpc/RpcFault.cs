/*
 * Defines the RPC fault and connect-reply messages, each with two wire forms: DataContract
 * serialization driven by the member attributes, and a compact hand-written form through
 * ISelfSerializable. In the compact form Deserialize must read fields in exactly the order
 * Serialize writes them, so a field added to one method must go in the same position in the other.
 */
namespace Obrotro.Networking.WebSocket.Rpc
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using Obrotro.Networking.WebSocket.Core;

    [DataContract(Namespace = DataContract.Namespace)]
    public class RpcFault : DataContract, ISelfSerializable
    {
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public RpcFaultCode Code;

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public string Message;

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public Exception Exception;

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public Dictionary<string, object> Dictionary;

        public void Serialize(ISelfSerializableWriter writer)
        {
            writer.Write7BitEncodedInt((int)Code);
            writer.WriteNullable(Message);
            writer.WriteUnknown(Exception);

            // A null dictionary is written as a lone zero byte, which a 7-bit encoded integer
            // reads back as zero. An empty dictionary also writes a count of zero, so in both
            // cases Dictionary stays null after Deserialize.
            if (Dictionary != null)
            {
                writer.Write7BitEncodedInt(Dictionary.Count);
                foreach (var pair in Dictionary)
                {
                    writer.Write(pair.Key);
                    writer.WriteUnknown(pair.Value);
                }
            }
            else
            {
                writer.Write((byte)0);
            }
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            Code = (RpcFaultCode)reader.Read7BitEncodedInt();
            Message = reader.ReadNullableString();
            Exception = (Exception)reader.ReadUnknown();

            int count = reader.Read7BitEncodedInt();
            if (count > 0)
            {
                // Keys compare ordinally, and Add throws if the stream holds the same key twice.
                Dictionary = new Dictionary<string, object>(StringComparer.Ordinal);
                do
                {
                    Dictionary.Add(reader.ReadString(), reader.ReadUnknown());
                }
                while (--count > 0);
            }
        }
    }

    [DataContract(Namespace = DataContract.Namespace)]
    public class RpcConnectReply : DataContract, ISelfSerializable
    {
        [DataMember(Order = 1)]
        public string ConnectionId;

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public object AcceptData;

        public void Serialize(ISelfSerializableWriter writer)
        {
            writer.Write(ConnectionId);
            writer.WriteUnknown(AcceptData);
        }

        /// <summary>
        /// Reads the connection id and then the accept data, matching the order Serialize writes
        /// them.
        /// </summary>
        public void Deserialize(ISelfSerializableReader reader)
        {
            ConnectionId = reader.ReadString();
            AcceptData = reader.ReadUnknown();
        }
    }
}
