/*
 * Two payload types carry string-keyed property bags in a hand-written binary format alongside
 * their data-contract attributes. Serialize writes fields in a fixed order with no tags, and
 * Deserialize must read them back in exactly that order, so adding or reordering a field means
 * changing both methods together. Each dictionary is written as a 7-bit encoded count followed by
 * key and value pairs, and a null dictionary as a single zero byte.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Hub
{
    [DataContract(Namespace = "http://schemas.example/Networking.WebSocket")]
    internal class Properties : ISelfSerializable
    {
        [DataMember(Order = 1, EmitDefaultValue = false)] public Dictionary<string, object> Dictionary;

        public void Serialize(ISelfSerializableWriter writer)
        {
            // A null dictionary becomes one zero byte, which Read7BitEncodedInt on the reading
            // side takes as a count of zero.
            if (Dictionary == null)
            {
                writer.Write((byte) 0);
                return;
            }

            writer.Write7BitEncodedInt(Dictionary.Count);

            foreach (KeyValuePair<string, object> pair in Dictionary)
            {
                writer.Write(pair.Key);
                // Values go through WriteUnknown so any type it supports can appear, and
                // ReadUnknown recovers them on the other side.
                writer.WriteUnknown(pair.Value);
            }
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            int count = reader.Read7BitEncodedInt();
            // A count of zero leaves Dictionary unassigned, so null and empty both arrive as null
            // on a fresh instance. The do-while runs count times: with 3 it adds, drops to 2,
            // adds, drops to 1, adds, then stops at 0.
            if (count > 0)
            {
                // Keys compare by ordinal, case-sensitively, and a repeated key in the stream
                // makes Add throw.
                Dictionary = new Dictionary<string, object>(StringComparer.Ordinal);
                do
                {
                    Dictionary.Add(reader.ReadString(), reader.ReadUnknown());
                } while (--count > 0);
            }
        }
    }
}
namespace Obrotro.Networking.WebSocket.Hub
{
    [DataContract(Namespace = "http://schemas.example/Networking.WebSocket")]
    internal class RpcHubAcceptData : DataContract, ISelfSerializable
    {

        [DataMember(Order = 1, IsRequired = true, Name = "Version")] public string RpcHubVersion { get; internal set; }
        [DataMember(Order = 2, IsRequired = false)] public string        HostId;
        [DataMember(Order = 3, EmitDefaultValue = false)] public  Dictionary<string, object> ConnectionProperties;
        [DataMember(Order = 4, EmitDefaultValue = false)] public  Dictionary<string, object> Properties;
        [DataMember(Order = 5, EmitDefaultValue = false)] public object    AppData;


        public void Serialize(ISelfSerializableWriter writer)
        {
            // Version and HostId lead, then ConnectionProperties, Properties and AppData, and
            // Deserialize reads in that same sequence.
            writer.Write(RpcHubVersion);
            writer.Write(HostId);
            
            if (ConnectionProperties == null)
            {
                writer.Write((byte) 0);
            }
            else
            {
                writer.Write7BitEncodedInt(ConnectionProperties.Count);

                foreach (KeyValuePair<string, object> pair in ConnectionProperties)
                {
                    writer.Write(pair.Key);
                    writer.WriteUnknown(pair.Value);
                }
            }
            if (Properties == null)
            {
                writer.Write((byte) 0);
            }
            else
            {
                writer.Write7BitEncodedInt(Properties.Count);

                foreach (KeyValuePair<string, object> pair in Properties)
                {
                    writer.Write(pair.Key);
                    writer.WriteUnknown(pair.Value);
                }
            }
            
            writer.WriteUnknown(AppData);
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            RpcHubVersion = reader.ReadString();
            HostId        = reader.ReadString();
            int count = reader.Read7BitEncodedInt();
            if (count > 0)
            {
                ConnectionProperties = new Dictionary<string, object>(StringComparer.Ordinal);
                do
                {
                    ConnectionProperties.Add(reader.ReadString(), reader.ReadUnknown());
                } while (--count > 0);
            }
            // This second count belongs to Properties and is read only after all
            // ConnectionProperties entries, since the stream has no field markers.
            count = reader.Read7BitEncodedInt();
            if (count > 0)
            {
                Properties = new Dictionary<string, object>(StringComparer.Ordinal);
                do
                {
                    Properties.Add(reader.ReadString(), reader.ReadUnknown());
                } while (--count > 0);
            }
            AppData = reader.ReadUnknown();
        }
    }
}
