/*
 * Represents one RPC message, either a request or a reply, and reads and writes it in a compact
 * binary form through ISelfSerializable, alongside its data-contract attributes. Serialize and
 * Deserialize must mirror each other step for step, because no field names or tags are written and
 * the reader relies on order alone. Both first handle the item type, the message id and the
 * headers. A request then carries service, operation and arguments, and any other item type
 * carries a result and two timings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc {
    [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
    [KnownType(typeof(RpcFaultCode))]
    [KnownType(typeof(RpcFault))]
    [KnownType(typeof(DateTimeOffset))]
    [KnownType(typeof(Exception))]
    public class RpcItem : DataContract, ISelfSerializable {
        /// <summary>
        /// Picks the branch used by Serialize and Deserialize: Request sends the request fields,
        /// and every other value is treated as a reply.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 1)]
        public RpcItemType ItemType;
        [DataMember(EmitDefaultValue = false, Order = 2)]
        public string MessageId;
        //Request Fields
        [DataMember(EmitDefaultValue = false, Order = 3)]
        public string ServiceId;
        [DataMember(EmitDefaultValue = false, Order = 4)]
        public string OperationId;
        [DataMember(EmitDefaultValue = false, Order = 5)]
        public IDictionary<string, string> Headers;
        [DataMember(EmitDefaultValue = false, Order = 6)]
        public object[] Args;
        //Reply Fields
        [DataMember(EmitDefaultValue = false, Order = 7)]
        public object Result;
        [DataMember(EmitDefaultValue = false, Order = 8)]
        public TimeSpan MethodTime;
        [DataMember(EmitDefaultValue = false, Order = 9)]
        public TimeSpan DispatchTime;
        /// <summary>
        /// Writes fields in a fixed order that Deserialize reads back in the same order, so adding
        /// or moving a field here needs the same change there.
        /// </summary>
        public void Serialize(ISelfSerializableWriter writer) {
            RpcItemType itemType = ItemType;
            writer.Write7BitEncodedInt((int)itemType);
            writer.Write(MessageId);
            // A single 0 byte reads back like a 7-bit encoded count of zero, so a null dictionary
            // and an empty one both come back as Headers left unset.
            if (Headers == null) {
                writer.Write((byte)0);
            }
            else {
                writer.Write7BitEncodedInt(Headers.Count);
                foreach (KeyValuePair<string, string> header in Headers) {
                    writer.Write(header.Key);
                    writer.Write(header.Value);
                }
            }
            // Only the fields of the chosen branch reach the stream; for example, a reply with
            // ServiceId set loses that value on the wire.
            switch (itemType) {
                case RpcItemType.Request:
                    writer.Write(ServiceId);
                    writer.Write(OperationId);
                    if (Args == null) {
                        writer.Write((byte)0);
                    }
                    else {
                        writer.Write7BitEncodedInt(Args.Length);
                        foreach (object arg in Args) {
                            // WriteUnknown is used per element, so the array may mix argument
                            // types.
                            writer.WriteUnknown(arg);
                        }
                    }
                    break;
                default:
                    writer.WriteUnknown(Result);
                    writer.WritePositiveTimeSpan(MethodTime);
                    writer.WritePositiveTimeSpan(DispatchTime);
                    break;
            }
        }
        /// <summary>
        /// Fills fields in the order Serialize wrote them; fields outside the chosen branch keep
        /// whatever value the instance already had.
        /// </summary>
        public void Deserialize(ISelfSerializableReader reader) {
            int i;
            RpcItemType itemType = (RpcItemType)reader.Read7BitEncodedInt();
            ItemType = itemType;
            MessageId = reader.ReadString();
            i = reader.Read7BitEncodedInt();
            if (i > 0) {
                // Keys are compared ordinally, so they are case-sensitive; Add throws if the
                // stream repeats a key.
                Headers = new Dictionary<string, string>(StringComparer.Ordinal);
                // The do-while runs exactly count times: a count of 3 reads three key/value string
                // pairs.
                do {
                    Headers.Add(reader.ReadString(), reader.ReadString());
                } while (--i > 0);
            }
            switch (itemType) {
                case RpcItemType.Request:
                    ServiceId = reader.ReadString();
                    OperationId = reader.ReadString();
                    i = reader.Read7BitEncodedInt();
                    // A zero count leaves Args untouched, which is null on a fresh instance rather
                    // than an empty array.
                    if (i > 0) {
                        List<object> args = new List<object>();
                        for (int l = 0; l < i; l++) {
                            args.Add(reader.ReadUnknown());
                        }
                        Args = args.ToArray();
                    }
                    break;
                default:
                    Result = reader.ReadUnknown();
                    MethodTime = reader.ReadPositiveTimeSpan();
                    DispatchTime = reader.ReadPositiveTimeSpan();
                    break;
            }
        }
    }
}
