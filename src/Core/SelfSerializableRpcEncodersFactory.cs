/*
 * Supplies encoders for the tagged binary format and keeps what readers and writers share: the
 * encoding, the compression flags, the fallbacks and a map from short type names to compiled
 * parameterless constructors. Init runs the base known-type scan, then tries to register a
 * constructor for RpcFault and for each known non-array class that lacks one. Create returns one
 * object as both encoder and decoder. That object wraps the given stream with the optional hook,
 * serializes or deserializes the root packet, then disposes what it wrapped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text;
using Obrotro.Networking.WebSocket.Datagram;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Core
{
    public class SelfSerializableRpcEncodersFactory : RpcEncodersFactory
    {
        /// <summary>
        /// Each factory starts from the static defaults, so later changes to a default skip
        /// existing factories. Readers and writers consult these fields on every call, so a change
        /// applies to encoders already created.
        /// </summary>
        internal Func<ISelfSerializableReader, object> m_readFallback = DefaultReadFallback;
        internal Action<ISelfSerializableWriter, Type, object> m_writeFallback = DefaultWriteFallback;
        internal SelfSerializableUnknownBehaviors m_unknownBehavior = DefaultUnknownBehavior;

        /// <summary>
        /// Keys come from GetTypeName and are compared ordinally, so sender and receiver must
        /// produce exactly the same string.
        /// </summary>
        private readonly Dictionary<string, Func<object>> m_dictionary = new(StringComparer.Ordinal);

        public static SelfSerializableUnknownBehaviors DefaultUnknownBehavior { get; set; } = SelfSerializableUnknownBehaviors.CompressInt32 | SelfSerializableUnknownBehaviors.CompressUInt32 | SelfSerializableUnknownBehaviors.CompressUInt64;
        public static Func<ISelfSerializableReader, object> DefaultReadFallback { get; set; } = reader =>
        {
            throw new InvalidOperationException("Cannot deserialize object.");
        };
        public static Action<ISelfSerializableWriter, Type, object> DefaultWriteFallback { get; set; } = (writer, type, obj) =>
        {
            throw new InvalidOperationException($"Cannot serialize object: {obj}.");
        };

        public Encoding Encoding { get; set; } = DatagramOptions.DefaultEncoding;
        public SelfSerializableUnknownBehaviors UnknownBehavior { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_unknownBehavior; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => m_unknownBehavior = value; }
        public Func<ISelfSerializableReader, object> ReadFallback { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_readFallback; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => m_readFallback = value; }
        public Action<ISelfSerializableWriter, Type, object> WriteFallback { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_writeFallback; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => m_writeFallback = value; }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string GetTypeName(Type type)
        {
            var v = type.AssemblyQualifiedName;
            // Keeps the text up to the second comma, the type and assembly names, dropping the
            // rest; 'A.B, Lib, Version=..., Culture=...' becomes 'A.B, Lib'. With no second comma,
            // the whole string is kept.
            var separator = v.IndexOf(',', v.IndexOf(',') + 1); // NoneAssemblyQualifiedName came the second ','
            return separator > 0 ? v.Substring(0, separator) : v;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal object TryConstruct(string typeName)
        {
            // An unregistered name yields null here, where Construct throws instead.
            if (!m_dictionary.TryGetValue(typeName, out var v))
                return null;
            return v();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal object Construct(string typeName)
        {
            if (!m_dictionary.TryGetValue(typeName, out var v))
                throw new KeyNotFoundException("Type '" + typeName + "' not found.");
            return v();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal bool HaveConstructor(Type type)
        {
            return m_dictionary.ContainsKey(GetTypeName(type));
        }

        internal bool AddConstructor(Type type)
        {
            NewExpression nex;
            try
            {
                 // When Expression.New rejects the type with ArgumentException, the type is
                 // skipped, and a later Construct for its name throws KeyNotFoundException.
                 nex = Expression.New(type);
            }
            catch (ArgumentException)
            {
                return false; // type maybe internal
            }
            // Compiled once per type, so each later construction is a delegate call.
            var func = Expression.Lambda<Func<object>>(nex).Compile();
            // Add throws on a duplicate name, so callers check HaveConstructor first.
            m_dictionary.Add(GetTypeName(type), func);
            return true;
        }

        /// <inheritdoc/>
        public override void Init(KnownTypesOptions knownTypesOptions = null, IEnumerable<Type> inboundContracts = null,
            IEnumerable<Type> outboundContracts = null, IEnumerable<Type> additionalEncoderKnownTypes = null,
            IEnumerable<Type> additionalDecoderKnownTypes = null)
        {
            // The base call runs first so the known-type arrays are filled before they are scanned
            // below.
            base.Init(knownTypesOptions, inboundContracts, outboundContracts, additionalEncoderKnownTypes, additionalDecoderKnownTypes);
            
            Type[] builtin = new[] {
                typeof(RpcFault)
            };
            foreach (var type in builtin)
            {
                // The map is never cleared, so repeated Init calls keep constructors registered by
                // earlier ones.
                if (type.IsClass && !type.IsArray && !HaveConstructor(type))
                    AddConstructor(type);
            }

            if (EncoderKnownTypes != null)
            {
                foreach (var type in EncoderKnownTypes)
                {
                    if (type.IsClass && !type.IsArray && !HaveConstructor(type))
                        AddConstructor(type);
                }
            }
            if (DecoderKnownTypes != null)
            {
                foreach (var type in DecoderKnownTypes)
                {
                    if (type.IsClass && !type.IsArray && !HaveConstructor(type))
                        AddConstructor(type);
                }
            }
        }

        /// <inheritdoc/>
        public override RpcEncoders Create()
        {
            // The hook and encoding are captured now, so setting StreamHook or Encoding later
            // affects only encoders created afterwards.
            var encoder = new SelfSerializableRpcEncoder(StreamHook, Encoding, this);
            return new RpcEncoders
            {
                Encoder = encoder,
                Decoder = encoder
            };
        }
    }

    internal class SelfSerializableRpcEncoder : IRpcEncoder, IRpcDecoder
    {
        protected readonly IRpcEncoderStreamHook m_streamHook;
        protected readonly Encoding m_encoding;
        protected readonly SelfSerializableRpcEncodersFactory m_factory;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public SelfSerializableRpcEncoder(IRpcEncoderStreamHook streamHook, Encoding encoding, SelfSerializableRpcEncodersFactory factory)
        {
            m_streamHook = streamHook;
            m_encoding = encoding;
            m_factory = factory;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Encode<T>(Stream stream, T packet) where T : ISelfSerializable
        {
            // With no hook, the caller's stream is used directly. The writer is disposed before
            // the wrapper, flushing its data into the hook stream first. BinaryWriter without
            // leaveOpen closes the stream beneath it, and a DeflateStream closes its own base
            // stream, so with no hook or the Deflate hook the caller's stream is closed on return.
            using (var secondStream = m_streamHook != null ? m_streamHook.InsertWriterStream(stream) : stream)
            {
                using (var writer = new SelfSerializableBinaryWriter(secondStream, m_encoding, m_factory))
                {
                    packet.Serialize(writer);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T Decode<T>(Stream stream) where T : ISelfSerializable, new()
        {
            using (var secondStream = m_streamHook != null ? m_streamHook.InsertReaderStream(stream) : stream)
            {
                using (var reader = new SelfSerializableBinaryReader(secondStream, m_encoding, m_factory))
                {
                    // The root packet carries no tag or type name: T is created directly and reads
                    // its own fields, matching Encode, which only calls Serialize.
                    T packet = new();
                    packet.Deserialize(reader);
                    return packet;
                }
            }
        }

        public string ToText<T>(T packet) where T : ISelfSerializable
        {
            return string.Empty;
        }

        public string ToText<T>(Stream stream) where T : ISelfSerializable
        {
            return string.Empty;
        }

        protected virtual string FormatText(Stream utf8Stream)
        {
            return string.Empty;
        }
    }
}
