/*
 * Message payloads exchanged between hub gateways: connection checks and their replies,
 * server-list refreshes, batches of added and removed virtual connections, failure notices and
 * rebalance requests. Each type pairs data-contract attributes with hand-written Serialize and
 * Deserialize methods that write fields positionally in declaration order, so the two methods of a
 * type must change together. Collections are written as a 7-bit encoded count followed by their
 * entries, with null written as a single zero byte, and on reading a zero count leaves the field
 * unassigned. The connection-update requests embed RpcInterGatewayVirtualConnectionInfo records by
 * calling their own Serialize and Deserialize inline.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Hub
{
    [DataContract(Namespace = "http://schemas.example/Networking.WebSocket")]
    internal class RpcHubCheckConnectionRequest : DataContract, ISelfSerializable
    {
        [DataMember(Order = 1, EmitDefaultValue = false)] public TimeSpan NextCallIn;
        [DataMember(Order = 2, EmitDefaultValue = false)] public long ServersListRevisionNumber;
        [DataMember(Order = 3, EmitDefaultValue = false)] public KeyValuePair<string, int>[] GatewayClientsByGroup;
    
        public void Serialize(ISelfSerializableWriter writer)
        {
            // NextCallIn uses WriteTimeSpan and ServersListRevisionNumber the Int64 overload, and
            // ReadTimeSpan and ReadInt64 must take them in the same order.
            writer.WriteTimeSpan(NextCallIn);
            writer.Write(ServersListRevisionNumber);

            // A null array becomes a lone zero byte, read back as count zero, so null and empty
            // arrays both arrive as an unassigned field.
            if (GatewayClientsByGroup == null)
            {
                writer.Write((byte)0);
            }
            else
            {
                writer.Write7BitEncodedInt(GatewayClientsByGroup.Length);
                foreach (var pair in GatewayClientsByGroup)
                {
                    writer.Write(pair.Key);
                    // Group counts are written as 7-bit encoded integers, so values below 128 take
                    // a single byte.
                    writer.Write7BitEncodedInt(pair.Value);
                }
            }
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            NextCallIn = reader.ReadTimeSpan();
            ServersListRevisionNumber = reader.ReadInt64();
            var count = reader.Read7BitEncodedInt();
            // A zero count leaves GatewayClientsByGroup unassigned; otherwise entries are gathered
            // in a list and turned into an array, keeping wire order and any repeated keys.
            if (count > 0)
            {
                var newGatewayClientsByGroup = new List<KeyValuePair<string, int>>();
                for (int i = 0; i < count; i++)
                {
                    // The key is read before the value because C# evaluates constructor arguments
                    // left to right, which matches the write order.
                    newGatewayClientsByGroup.Add(new KeyValuePair<string, int>(reader.ReadString(), reader.Read7BitEncodedInt()));
                }
                GatewayClientsByGroup = newGatewayClientsByGroup.ToArray();
            }
        }
    }
}
namespace Obrotro.Networking.WebSocket.Hub
{
    [DataContract(Namespace = "http://schemas.example/Networking.WebSocket")]
    internal class RpcHubCheckConnectionReply : DataContract, ISelfSerializable
    {
        [DataMember(Order = 1, EmitDefaultValue = false)] public RpcHubCheckConnectionStatus Status;
        [DataMember(Order = 2, EmitDefaultValue = false)] public Dictionary<string, Uri> ServersList;
        [DataMember(Order = 3, EmitDefaultValue = false)] public long ServersListRevisionNumber;
        [DataMember(Order = 4, EmitDefaultValue = false)] public int ConnectedClients;
        [DataMember(Order = 5, EmitDefaultValue = false)] public KeyValuePair<string, int>[] GatewayClientsByGroup;

        public void Serialize(ISelfSerializableWriter writer)
        {
            // Status is sent as its integer value, and Deserialize casts that number straight back
            // to RpcHubCheckConnectionStatus.
            writer.Write7BitEncodedInt((int)Status);

            if (ServersList == null)
            {
                writer.Write((byte)0);
            }
            else
            {
                writer.Write7BitEncodedInt(ServersList.Count);
                foreach (var pair in ServersList)
                {
                    writer.Write(pair.Key);
                    // Each Uri travels as its ToString form and is rebuilt on reading with the Uri
                    // string constructor.
                    writer.Write(pair.Value.ToString());
                }
            }

            // The revision number and connected-client count sit between the two collections, so
            // the reader must take them after the ServersList entries and before the group array.
            writer.Write(ServersListRevisionNumber);
            writer.Write7BitEncodedInt(ConnectedClients);

            if (GatewayClientsByGroup == null)
            {
                writer.Write((byte)0);
            }
            else
            {
                writer.Write7BitEncodedInt(GatewayClientsByGroup.Length);
                foreach (var pair in GatewayClientsByGroup)
                {
                    writer.Write(pair.Key);
                    writer.Write7BitEncodedInt(pair.Value);
                }
            }
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            Status = (RpcHubCheckConnectionStatus)reader.Read7BitEncodedInt();
            var count = reader.Read7BitEncodedInt();
            if (count > 0)
            {
                // Server names compare by ordinal; a duplicate name in the stream makes Add throw,
                // and a string the Uri constructor cannot parse throws UriFormatException.
                ServersList = new Dictionary<string, Uri>(StringComparer.Ordinal);
                do
                {
                    // With count 2 the body runs twice: one add, count drops to 1, a second add,
                    // count reaches 0 and the loop ends.
                    ServersList.Add(reader.ReadString(), new Uri(reader.ReadString()));
                } while (--count > 0);
            }
            ServersListRevisionNumber = reader.ReadInt64();
            ConnectedClients = reader.Read7BitEncodedInt();
            count = reader.Read7BitEncodedInt();
            if (count > 0)
            {
                var newGatewayClientsByGroup = new List<KeyValuePair<string, int>>();
                for (int i = 0; i < count; i++)
                {
                    newGatewayClientsByGroup.Add(new KeyValuePair<string, int>(reader.ReadString(), reader.Read7BitEncodedInt()));
                }
                GatewayClientsByGroup = newGatewayClientsByGroup.ToArray();
            }
        }
    }
}
namespace Obrotro.Networking.WebSocket.Hub
{
    [DataContract(Namespace = "http://schemas.example/Networking.WebSocket")]
    internal class RpcHubRefreshServersListRequest : DataContract, ISelfSerializable
    {
        [DataMember(Order = 1, EmitDefaultValue = false)] public long NewRevisionNumber;
        [DataMember(Order = 2, EmitDefaultValue = false)] public TimeSpan Delay;
        [DataMember(Order = 3, EmitDefaultValue = false)] public bool Force;

        /// <summary>
        /// Fixed layout with no collections: an Int64, a TimeSpan and a Boolean, read back in the
        /// same order.
        /// </summary>
        public void Serialize(ISelfSerializableWriter writer)
        {
            writer.Write(NewRevisionNumber);
            writer.WriteTimeSpan(Delay);
            writer.Write(Force);
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            NewRevisionNumber = reader.ReadInt64();
            Delay = reader.ReadTimeSpan();
            Force = reader.ReadBoolean();
        }
    }
}
namespace Obrotro.Networking.WebSocket.Hub
{
    [DataContract(Namespace = "http://schemas.example/Networking.WebSocket")]
    internal class RpcHubRefreshServersListReply : DataContract, ISelfSerializable
    {
        [DataMember(Order = 1, EmitDefaultValue = false)] public long CurrentRevisionNumber;

        public void Serialize(ISelfSerializableWriter writer)
        {
            // CurrentRevisionNumber is the only field, written as a fixed Int64.
            writer.Write(CurrentRevisionNumber);
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            CurrentRevisionNumber = reader.ReadInt64();
        }
    }
}
namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Describes one connection for exchange between gateways; it is written inline inside the
    /// connection-update requests, which use the parameterless constructor to create each instance
    /// before calling Deserialize.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/Networking.WebSocket")]
    internal sealed class RpcInterGatewayVirtualConnectionInfo: DataContract, ISelfSerializable
    {
        [DataMember(Order = 1, IsRequired = true)] public string          HostId;
        [DataMember(Order = 2, IsRequired = true)] public string          ConnectionId;
        [DataMember(Order = 3, IsRequired = true)] public int             ConnectSequence;
        [DataMember(Order = 4, IsRequired = true)] public DateTime        ConnectTime;
        /// <summary>
        /// RpcHubVersion has an internal setter and is assigned by the five-argument constructor or
        /// by Deserialize.
        /// </summary>
        [DataMember(Order = 5)] public                    string RpcHubVersion {  get; internal set; }
        [DataMember(Order = 6, EmitDefaultValue = false)] public KeyValuePair<string, object>[] ConnectionProperties;

        public RpcInterGatewayVirtualConnectionInfo() { }

        /// <summary>
        /// Sets the identifying fields; ConnectionProperties stays null until assigned separately,
        /// so it serializes as a zero byte.
        /// </summary>
        public RpcInterGatewayVirtualConnectionInfo(string hostId, string connectionId, string rpcHubVersion, int connectSequence, DateTime connectTime)
        {
            HostId = hostId;
            ConnectionId = connectionId;
            RpcHubVersion = rpcHubVersion;
            ConnectSequence = connectSequence;
            ConnectTime = connectTime;
        }

        /// <summary>
        /// Produces text such as HostId="h1", ConnectionId="c7", using only those two fields.
        /// </summary>
        public override string ToString()
        {
            return ThreadStaticStringBuilder.Acquire("HostId=\"").Append(HostId).Append("\", ConnectionId=\"").Append(ConnectionId).Append('"').ReleaseToString();
        }

        /// <summary>
        /// Write order is HostId, ConnectionId, ConnectSequence as a 7-bit integer, ConnectTime
        /// through WriteUtcDateTime, RpcHubVersion, then the property array, and Deserialize
        /// mirrors it field for field.
        /// </summary>
        public void Serialize(ISelfSerializableWriter writer)
        {
            writer.Write(HostId);
            writer.Write(ConnectionId);
            writer.Write7BitEncodedInt(ConnectSequence);
            writer.WriteUtcDateTime(ConnectTime);
            writer.Write(RpcHubVersion);

            // Properties here are an array of pairs rather than a dictionary, so repeated keys
            // survive both directions; null is the usual lone zero byte.
            if (ConnectionProperties == null)
            {
                writer.Write((byte)0);
            }
            else
            {
                writer.Write7BitEncodedInt(ConnectionProperties.Length);
                foreach (var pair in ConnectionProperties)
                {
                    writer.Write(pair.Key);
                    writer.WriteUnknown(pair.Value);
                }
            }
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            HostId = reader.ReadString();
            ConnectionId = reader.ReadString();
            ConnectSequence = reader.Read7BitEncodedInt();
            ConnectTime = reader.ReadUtcDateTime();
            RpcHubVersion = reader.ReadString();

            // A zero count leaves ConnectionProperties unassigned, so an empty array arrives as
            // null.
            var connectionPropertiesCount = reader.Read7BitEncodedInt();
            if (connectionPropertiesCount > 0)
            {
                var newConnectionProperties = new List<KeyValuePair<string, object>>();
                for (int i = 0; i < connectionPropertiesCount; i++)
                {
                    newConnectionProperties.Add(new KeyValuePair<string, object>(reader.ReadString(), reader.ReadUnknown()));
                }
                ConnectionProperties = newConnectionProperties.ToArray();
            }
        }
    }
}
namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Shared payload for the two empty subclasses below, which add no members and so produce the
    /// same bytes for the same field values.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/Networking.WebSocket")]
    internal abstract class RpcHubGatewayUpdateConnectionsRequest : DataContract, ISelfSerializable
    {
        [DataMember(Order = 1, EmitDefaultValue = false)] public string                    SourceName;
        [DataMember(Order = 2, EmitDefaultValue = false)] public string                    SourceRole;
        [DataMember(Order = 3, EmitDefaultValue = false)] public long                      Revision;
        [DataMember(Order = 4, EmitDefaultValue = false)] public RpcInterGatewayVirtualConnectionInfo[] Added;
        [DataMember(Order = 5, EmitDefaultValue = false)] public RpcInterGatewayVirtualConnectionInfo[] Removed;

        public void Serialize(ISelfSerializableWriter writer)
        {
            // SourceName and SourceRole use the nullable pair WriteNullable and
            // ReadNullableString, unlike the plain Write and ReadString used for other strings
            // here, and the two sides must keep that pairing.
            writer.WriteNullable(SourceName);
            writer.WriteNullable(SourceRole);
            writer.Write(Revision);

            // Each Added entry is written with its own Serialize and no per-entry length, so the
            // reader has to consume every entry's fields exactly to stay aligned with the Removed
            // section that follows.
            if (Added == null)
            {
                writer.Write((byte)0);
            }
            else
            {
                writer.Write7BitEncodedInt(Added.Length);
                foreach (var connection in Added)
                {
                    connection.Serialize(writer);
                }
            }

            if (Removed == null)
            {
                writer.Write((byte)0);
            }
            else
            {
                writer.Write7BitEncodedInt(Removed.Length);
                foreach (var connection in Removed)
                {
                    connection.Serialize(writer);
                }
            }
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            SourceName = reader.ReadNullableString();
            SourceRole = reader.ReadNullableString();
            Revision = reader.ReadInt64();

            // For each counted entry a fresh info object is created and fills itself from the
            // stream; with count 2 the loop reads two complete records before Added is set.
            var count = reader.Read7BitEncodedInt();
            if (count > 0)
            {
                var newAdded = new List<RpcInterGatewayVirtualConnectionInfo>();
                {
                    for (int i = 0; i < count; i++)
                    {
                        var connection = new RpcInterGatewayVirtualConnectionInfo();
                        connection.Deserialize(reader);
                        newAdded.Add(connection);
                    }
                }
                Added = newAdded.ToArray();
            }

            // Removed is read the same way, after all Added records.
            count = reader.Read7BitEncodedInt();
            if (count > 0)
            {
                var newRemoved = new List<RpcInterGatewayVirtualConnectionInfo>();
                {
                    for (int i = 0; i < count; i++)
                    {
                        var connection = new RpcInterGatewayVirtualConnectionInfo();
                        connection.Deserialize(reader);
                        newRemoved.Add(connection);
                    }
                }
                Removed = newRemoved.ToArray();
            }
        }
    }
}
namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Adds no members; its bytes match RpcGatewayClientUpdateConnectionsRequest with the same
    /// field values.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/Networking.WebSocket")]
    internal class RpcInterGatewayUpdateConnectionsRequest : RpcHubGatewayUpdateConnectionsRequest { }
}
namespace Obrotro.Networking.WebSocket.Hub
{
    [DataContract(Namespace = "http://schemas.example/Networking.WebSocket")]
    internal sealed class RpcGatewayDispatchFailedRequest : DataContract, ISelfSerializable
    {
        [DataMember(Order = 1, EmitDefaultValue = false)] public string ConnectionId;

        /// <summary>
        /// The whole payload is the ConnectionId string.
        /// </summary>
        public void Serialize(ISelfSerializableWriter writer)
        {
            writer.Write(ConnectionId);
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            ConnectionId = reader.ReadString();
        }
    }
}
namespace Obrotro.Networking.WebSocket.Hub
{
    [DataContract(Namespace = "http://schemas.example/Networking.WebSocket")]
    internal sealed class RpcGatewayBeforeRebalanceRequest : DataContract, ISelfSerializable
    {
        [DataMember(Order = 1, IsRequired = true)] public DateTime Timestamp;

        /// <summary>
        /// The timestamp is written with WriteUtcDateTime and read with ReadUtcDateTime, and the
        /// payload holds nothing else.
        /// </summary>
        public void Serialize(ISelfSerializableWriter writer)
        {
            writer.WriteUtcDateTime(Timestamp);
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            Timestamp = reader.ReadUtcDateTime();
        }
    }
}
namespace Obrotro.Networking.WebSocket.Hub
{
    [DataContract(Namespace = "http://schemas.example/Networking.WebSocket")]
    internal sealed class RpcGatewayForwardFailedRequest : DataContract, ISelfSerializable
    {
        [DataMember(Order = 1, EmitDefaultValue = false)] public string ConnectionId;

        /// <summary>
        /// Byte layout matches RpcGatewayDispatchFailedRequest: one ConnectionId string.
        /// </summary>
        public void Serialize(ISelfSerializableWriter writer)
        {
            writer.Write(ConnectionId);
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            ConnectionId = reader.ReadString();
        }
    }
}
namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Like its sibling subclass, adds nothing to the base layout.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/Networking.WebSocket")]
    internal class RpcGatewayClientUpdateConnectionsRequest : RpcHubGatewayUpdateConnectionsRequest { }
}
namespace Obrotro.Networking.WebSocket.Hub
{
    [DataContract(Namespace = "http://schemas.example/Networking.WebSocket")]
    internal sealed class RpcGatewayClientRebalanceRequest : DataContract, ISelfSerializable
    {
        [DataMember(Order = 1, IsRequired = true, EmitDefaultValue = false)] public string SuggestedServer;
        [DataMember(Order = 2, EmitDefaultValue = false)] public Dictionary<string, object> Properties;

        public void Serialize(ISelfSerializableWriter writer)
        {
            // SuggestedServer is marked required and is written first, before the property
            // dictionary.
            writer.Write(SuggestedServer);

            // Properties follow the dictionary layout used across these payloads: null as a zero
            // byte, otherwise a 7-bit count then key and WriteUnknown value pairs.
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
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            SuggestedServer = reader.ReadString();

            // A zero count leaves Properties unassigned; keys compare by ordinal and a repeated
            // key throws from Add.
            int count = reader.Read7BitEncodedInt();
            if (count > 0)
            {
                Properties = new Dictionary<string, object>(StringComparer.Ordinal);
                do
                {
                    Properties.Add(reader.ReadString(), reader.ReadUnknown());
                } while (--count > 0);
            }
        }
    }
}
