/*
 * Defines the wire contracts for two streaming RPC calls, one that asks for sources and one that
 * sends streams, and the service that dispatches incoming calls to an RpcStreamer's begin and end
 * hooks. Each contract writes its fields through an ISelfSerializable writer in a fixed order, and
 * its Deserialize must read them back in exactly that order. A list goes out as a 7-bit encoded
 * count followed by each item. The service wraps the connection and request in event args, awaits
 * the begin hook and then the end hook, and returns the reply that handlers filled in on those
 * args.
 */
namespace Obrotro.Networking.WebSocket.Rpc
{
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;

    /// <summary>
    /// One available source, sent as its Key followed by its free-form Properties.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
    public class RpcStreamingSource : DataContract, ISelfSerializable
    {
        [DataMember(Order = 1)]
        public string Key { get; set; }

        [DataMember(Order = 2, IsRequired = false, EmitDefaultValue = false)]
        public object Properties { get; set; }

        public void Serialize(ISelfSerializableWriter writer)
        {
            writer.Write(Key);
            // Properties goes through WriteUnknown, so its runtime type is carried with the value
            // and ReadUnknown can rebuild it.
            writer.WriteUnknown(Properties);
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            Key = reader.ReadString();
            Properties = reader.ReadUnknown();
        }
    }

    /// <summary>
    /// Request for sources: optional Criteria, then the optional Other bag, written in that order.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
    public class RpcStreamingGetSourcesRequest : DataContract, ISelfSerializable
    {
        [DataMember(Order = 1, IsRequired = false, EmitDefaultValue = false)]
        public object Criteria { get; set; }

        [DataMember(Order = 2, IsRequired = false, EmitDefaultValue = false)]
        public DynamicProperties Other { get; set; } = null;

        public void Serialize(ISelfSerializableWriter writer)
        {
            writer.WriteUnknown(Criteria);
            // WriteNullable pairs with ReadNullable on the reading side, so a null Other
            // round-trips as null.
            writer.WriteNullable(Other);
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            Criteria = reader.ReadUnknown();
            Other = reader.ReadNullable<DynamicProperties>();
        }
    }

    [DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
    public class RpcStreamingGetSourcesReply : DataContract, ISelfSerializable
    {
        [DataMember(Order = 1, IsRequired = false, EmitDefaultValue = false)]
        public List<RpcStreamingSource> Sources { get; set; }

        [DataMember(Order = 2, IsRequired = false, EmitDefaultValue = false)]
        public object Properties { get; set; }

        [DataMember(Order = 3, IsRequired = false, EmitDefaultValue = false)]
        public DynamicProperties Other { get; set; } = null;

        public void Serialize(ISelfSerializableWriter writer)
        {
            // Serialize sources

            if (Sources == null)
            {
                // A null list is written as a single zero byte, the same byte a 7-bit encoded
                // count of zero takes, so the reader sees a count of zero.
                writer.Write((byte)0);
            }
            else
            {
                // For example, three sources write the count byte 3 followed by three Key and
                // Properties records, each in the order RpcStreamingSource.Serialize uses.
                writer.Write7BitEncodedInt(Sources.Count);
                foreach (var source in Sources)
                {
                    source.Serialize(writer);
                }
            }

            // Serialize properties

            writer.WriteUnknown(Properties);

            // Serialize other

            writer.WriteNullable(Other);
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            // Read sources

            var sourcesCount = reader.Read7BitEncodedInt();
            // A count of zero leaves Sources untouched, so on a new instance both a null list and
            // an empty list read back as null.
            if (sourcesCount > 0)
            {
                var sources = new List<RpcStreamingSource>();
                // The do-while runs exactly count times: with a count of 2 it reads one item and
                // decrements to 1, then reads another and decrements to 0, then stops.
                do
                {
                    var source = new RpcStreamingSource();
                    source.Deserialize(reader);
                    sources.Add(source);
                } while (--sourcesCount > 0);
                Sources = sources;
            }

            // Read properties

            Properties = reader.ReadUnknown();

            // Read other

            Other = reader.ReadNullable<DynamicProperties>();
        }
    }

    /// <summary>
    /// One stream target, sent as Key, a one-byte Id and free-form Properties.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
    public class RpcStreamingTarget : DataContract, ISelfSerializable
    {
        [DataMember(Order = 1)]
        public string Key { get; set; }

        [DataMember(Order = 2)]
        public int Id { get; set; }

        [DataMember(Order = 3, IsRequired = false, EmitDefaultValue = false)]
        public object Properties { get; set; }

        public void Serialize(ISelfSerializableWriter writer)
        {
            writer.Write(Key);
            // Id travels as one byte, so only values 0 to 255 come back unchanged. In an unchecked
            // context 300 is written as 44, and -1 is written as 255 and read back as 255.
            writer.Write((byte)Id);
            writer.WriteUnknown(Properties);
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            Key = reader.ReadString();
            Id = reader.ReadByte();
            Properties = reader.ReadUnknown();
        }
    }

    /// <summary>
    /// Reports a target that was not streamed: Key, a one-byte Id and an optional Reason string.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
    public class RpcStreamingCancelledTarget : DataContract, ISelfSerializable
    {
        [DataMember(Order = 1)]
        public string Key { get; set; }

        [DataMember(Order = 2)]
        public int Id { get; set; }

        [DataMember(Order = 3, IsRequired = false, EmitDefaultValue = false)]
        public string Reason { get; set; }

        public void Serialize(ISelfSerializableWriter writer)
        {
            writer.Write(Key);
            // The same one-byte limit on Id applies here as in RpcStreamingTarget.
            writer.Write((byte)Id);
            writer.Write(Reason);
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            Key = reader.ReadString();
            Id = reader.ReadByte();
            Reason = reader.ReadString();
        }
    }

    /// <summary>
    /// Request to send streams: the list of targets, then Properties, then Other. Deserialize reads
    /// the three parts in that order.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
    public class RpcStreamingSendStreamsRequest : DataContract, ISelfSerializable
    {
        [DataMember(Order = 1, IsRequired = false, EmitDefaultValue = false)]
        public List<RpcStreamingTarget> Targets { get; set; }

        [DataMember (Order = 2, IsRequired = false, EmitDefaultValue = false)]
        public object Properties { get; set; }

        [DataMember(Order = 3, IsRequired = false, EmitDefaultValue = false)]
        public DynamicProperties Other { get; set; } = null;

        public void Serialize(ISelfSerializableWriter writer)
        {
            // Serialize targets

            if (Targets == null)
            {
                writer.Write((byte)0);
            }
            else
            {
                // Targets are framed like sources in the get-sources reply: a 7-bit count, then
                // each target's own record.
                writer.Write7BitEncodedInt(Targets.Count);
                foreach (var target in Targets)
                {
                    target.Serialize(writer);
                }
            }

            // Serialize properties

            writer.WriteUnknown(Properties);

            // Serialize other

            writer.WriteNullable(Other);
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            // Read targets

            var targetsCount = reader.Read7BitEncodedInt();
            // As with sources, a zero count leaves Targets null rather than creating an empty
            // list.
            if (targetsCount > 0)
            {
                var targets = new List<RpcStreamingTarget>();
                do
                {
                    var target = new RpcStreamingTarget();
                    target.Deserialize(reader);
                    targets.Add(target);
                } while (--targetsCount > 0);
                Targets = targets;
            }

            // Read properties

            Properties = reader.ReadUnknown();

            // Read other

            Other = reader.ReadNullable<DynamicProperties>();
        }
    }

    /// <summary>
    /// The reply carries only the cancelled targets. No Properties or Other are written, so the
    /// reader must expect nothing after the list.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
    public class RpcStreamingSendStreamsReply : DataContract, ISelfSerializable
    {
        [DataMember(Order = 1, IsRequired = false, EmitDefaultValue = false)]
        public List<RpcStreamingCancelledTarget> CancelledTargets { get; set; }

        public void Serialize(ISelfSerializableWriter writer)
        {
            // Serialize cancelled targets

            if (CancelledTargets == null)
            {
                writer.Write((byte)0);
                // Returning early after the zero byte is what keeps a null list and an empty list
                // identical on the wire.
                return;
            }

            writer.Write7BitEncodedInt(CancelledTargets.Count);
            foreach (var target in CancelledTargets)
            {
                target.Serialize(writer);
            }
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            // Read cancelled targets

            var targetsCount = reader.Read7BitEncodedInt();
            // A zero count leaves CancelledTargets unset, which is null on a freshly created
            // reply.
            if (targetsCount > 0)
            {
                var targets = new List<RpcStreamingCancelledTarget>();
                do
                {
                    var target = new RpcStreamingCancelledTarget();
                    target.Deserialize(reader);
                    targets.Add(target);
                } while (--targetsCount > 0);
                CancelledTargets = targets;
            }
        }
    }

    /// <summary>
    /// Server-side implementation of IRpcStreamer. RpcStreamer's constructor creates one through
    /// the factory it hands to its RpcService, which supplies the RpcConnection. The instance
    /// stores the owning streamer and that connection, and routes each call into the streamer's
    /// hooks.
    /// </summary>
    internal class RpcStreamerService : IRpcStreamer, IDisposable
    {
        internal RpcStreamerService(RpcStreamer rpcStreamer, RpcConnection connection)
        {
            using (Tracing.Log.RpcDebug.TraceEntryExit(new Diagnostics.Tracing.TC(), "RpcStreamerService.Ctor"))
            {
                m_streamer = rpcStreamer;
                m_connection = connection;
            }
        }

        /// <summary>
        /// Builds event args holding this connection and the request, so handlers can tell which
        /// peer asked. It then runs the begin hook, then the end hook, and returns whatever Reply
        /// the handlers left on the args.
        /// </summary>
        async Task<RpcStreamingGetSourcesReply> IRpcStreamer.GetSourcesAsync(RpcStreamingGetSourcesRequest request)
        {
            using (Tracing.Log.RpcDebug.TraceEntryExit(new Diagnostics.Tracing.TC(), "RpcStreamerService.GetSourcesAsync"))
            {
                var eventArgs = new GetSourcesEventArgs() { Connection = m_connection, Request = request };
                try
                {
                    await m_streamer.OnBeginHandleGetSourcesAsync(eventArgs).ConfigureAwait(false);
                }
                finally
                {
                    // Putting the end hook in finally makes it run even if an overridden begin
                    // hook throws. The base On* methods in RpcStreamer catch and log exceptions
                    // from their handlers themselves.
                    await m_streamer.OnEndHandleGetSourcesAsync(eventArgs).ConfigureAwait(false);
                }

                // Reply starts with an empty Sources list. If no handler adds to it, the caller
                // receives a count of zero and reads Sources back as null.
                return eventArgs.Reply;
            }
        }

        /// <summary>
        /// Follows the same begin-then-end order as GetSourcesAsync, but uses the send-streams
        /// hooks and event args.
        /// </summary>
        async Task<RpcStreamingSendStreamsReply> IRpcStreamer.SendStreamsAsync(RpcStreamingSendStreamsRequest request)
        {
            using (Tracing.Log.RpcDebug.TraceEntryExit(new Diagnostics.Tracing.TC(), "RpcStreamerService.SendStreamsAsync"))
            {
                var eventArgs = new SendStreamsEventArgs() { Connection = m_connection, Request = request };
                try
                {
                    await m_streamer.OnBeginHandleSendStreamsAsync(eventArgs).ConfigureAwait(false);
                }
                finally
                {
                    await m_streamer.OnEndHandleSendStreamsAsync(eventArgs).ConfigureAwait(false);
                }

                // CancelledTargets is null unless a handler assigned it, which serializes as a
                // single zero byte.
                return eventArgs.Reply;
            }
        }

        /// <summary>
        /// Standard dispose pattern. Dispose(true) runs before the finalizer is suppressed, and the
        /// finally makes sure suppression happens even if Dispose(true) throws.
        /// </summary>
        public void Dispose()
        {
            using (Tracing.Log.RpcDebug.TraceEntryExit(new Diagnostics.Tracing.TC(), "RpcStreamingService.Dispose"))
            {
                try
                {
                    Dispose(true);
                }
                finally
                {
                    GC.SuppressFinalize(this);
                }
            }
        }

        /// <summary>
        /// Runs only when Dispose was never called, and passes false so that no managed objects are
        /// touched.
        /// </summary>
        ~RpcStreamerService()
        {
            using (Tracing.Log.RpcDebug.TraceEntryExit(new Diagnostics.Tracing.TC(), "RpcStreamingService.~RpcStreamingService"))
            {
                Dispose(false);
            }
        }

        /// <summary>
        /// Releases nothing beyond tracing. Its only work is to log which path, explicit dispose or
        /// finalizer, reached it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            using (Tracing.Log.RpcDebug.TraceEntryExit(new Diagnostics.Tracing.TC(), "RpcStreamingService.Dispose({0})", disposing))
            {
            }
        }

        /// <summary>
        /// Set once in the constructor. Every event args object this service builds carries this
        /// connection.
        /// </summary>
        private readonly RpcConnection m_connection;
        private readonly RpcStreamer m_streamer;
    }

    /// <summary>
    /// Arguments for the get-sources hooks. The constructor creates the Reply with an empty Sources
    /// list, so handlers can add sources directly without creating the list first.
    /// </summary>
    public class GetSourcesEventArgs : EventArgs
    {
        internal GetSourcesEventArgs()
        {
            Reply = new RpcStreamingGetSourcesReply()
            {
                Sources = new List<RpcStreamingSource>()
            };
        }

        public RpcConnection Connection { get; internal set; }
        public RpcStreamingGetSourcesRequest Request { get; internal set; }
        public RpcStreamingGetSourcesReply Reply { get; private set; }
        public bool IsHandled { get; private set; }
    }

    /// <summary>
    /// Arguments for the send-streams hooks. Unlike GetSourcesEventArgs, the Reply starts with
    /// CancelledTargets null, so a handler must assign a list before it can add cancelled targets.
    /// </summary>
    public class SendStreamsEventArgs : EventArgs
    {
        internal SendStreamsEventArgs()
        {
            Reply = new RpcStreamingSendStreamsReply();
        }

        public RpcConnection Connection { get; internal set; }
        public RpcStreamingSendStreamsRequest Request { get; internal set; }
        public RpcStreamingSendStreamsReply Reply { get; private set; }
        public bool IsHandled { get; private set; }
    }
}
