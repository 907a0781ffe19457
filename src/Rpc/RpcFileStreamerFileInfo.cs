/*
 * File metadata record that travels either as a data contract or through the self-serialization
 * writer. It holds the name, directory name, length, attributes and three UTC timestamps.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    [DataContract(Namespace = "http://schemas.example/Obrotro.Networking.WebSocket")]
    public class RpcFileStreamerFileInfo : DataContract, ISelfSerializable
    {
        [DataMember(Order = 1)]
        public string Name { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public string DirectoryName { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public long Length { get; set; }

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public FileAttributes Attributes { get; set; }

        [DataMember(Order = 5, EmitDefaultValue = false)]
        public DateTime CreationTimeUtc { get; set; }

        [DataMember(Order = 6, EmitDefaultValue = false)]
        public DateTime LastAccessTimeUtc { get; set; }

        [DataMember(Order = 7, EmitDefaultValue = false)]
        public DateTime LastWriteTimeUtc { get; set; }

        /// <summary>
        /// The field order here is the wire format. Deserialize reads the same seven values in the
        /// same order, so adding or moving a field needs both methods changed together.
        /// </summary>
        public void Serialize(ISelfSerializableWriter writer)
        {
            // Uses the plain string writes, unlike the criteria class, which uses WriteNullable
            // for its strings.
            writer.Write(Name);
            writer.Write(DirectoryName);
            writer.Write(Length);
            // Attributes is sent as its int value and cast back from ReadInt32 on the receiving
            // side.
            writer.Write((int)Attributes);
            writer.WriteUtcDateTime(CreationTimeUtc);
            writer.WriteUtcDateTime(LastAccessTimeUtc);
            writer.WriteUtcDateTime(LastWriteTimeUtc);
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            Name = reader.ReadString();
            DirectoryName = reader.ReadString();
            Length = reader.ReadInt64();
            Attributes = (FileAttributes)reader.ReadInt32();
            CreationTimeUtc = reader.ReadUtcDateTime();
            LastAccessTimeUtc = reader.ReadUtcDateTime();
            LastWriteTimeUtc = reader.ReadUtcDateTime();
        }
    }
}
