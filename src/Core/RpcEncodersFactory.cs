/*
 * Builds the lists of types that an encoder and a decoder must know, for subclasses that create
 * the actual encoders. In Init, each contract set feeds both lists: outbound contracts give
 * encoder types via ScanOutbound and decoder types via ScanInbound, and inbound contracts the
 * other way round. Any extra types are then appended, duplicates are removed, and each list is
 * stored as an array, or as null when it is empty. StreamHook is held for subclasses to pass to
 * the encoders they create.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using Obrotro.Networking.WebSocket.Datagram;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Core
{
    public abstract class RpcEncodersFactory : IRpcEncodersFactory
    {
        private IRpcEncoderStreamHook m_streamHook;

        protected Type EncoderRootType { get; private set; } = typeof(RpcPacket);
        protected Type DecoderRootType { get; private set; } = typeof(RpcPacket);
        
        public abstract RpcEncoders Create();
        public virtual void Init(KnownTypesOptions knownTypesOptions = null, IEnumerable<Type> inboundContracts = null, IEnumerable<Type> outboundContracts = null, IEnumerable<Type> additionalEncoderKnownTypes = null, IEnumerable<Type> additionalDecoderKnownTypes = null)
        {
            // Cleared first, so calling Init again with fewer or no inputs keeps no types from an
            // earlier call.
            EncoderKnownTypes = DecoderKnownTypes = null;
            
            IEnumerable<Type> encoderKnownTypes = null;
            IEnumerable<Type> decoderKnownTypes = null;
            if (outboundContracts != null)
            {
                encoderKnownTypes = KnownTypesHelper.ScanOutbound(outboundContracts, knownTypesOptions);
                decoderKnownTypes = KnownTypesHelper.ScanInbound(outboundContracts, knownTypesOptions);
            }

            if (inboundContracts != null)
            {
                // Results are only chained with Concat here; the combined sequence is enumerated
                // later, by Any and by the array conversion below.
                encoderKnownTypes = encoderKnownTypes != null ? encoderKnownTypes.Concat(KnownTypesHelper.ScanInbound(inboundContracts, knownTypesOptions)) : KnownTypesHelper.ScanInbound(inboundContracts, knownTypesOptions);
                decoderKnownTypes = decoderKnownTypes != null ? decoderKnownTypes.Concat(KnownTypesHelper.ScanOutbound(inboundContracts, knownTypesOptions)) : KnownTypesHelper.ScanOutbound(inboundContracts, knownTypesOptions);
            }

            if (additionalEncoderKnownTypes != null)
                encoderKnownTypes = encoderKnownTypes != null ? encoderKnownTypes.Concat(additionalEncoderKnownTypes) : additionalEncoderKnownTypes;
            
            if (additionalDecoderKnownTypes != null)
                decoderKnownTypes = decoderKnownTypes != null ? decoderKnownTypes.Concat(additionalDecoderKnownTypes) : additionalDecoderKnownTypes;

            // more efficient to Distinct() before ToArray()
            if (encoderKnownTypes != null)
            {
                encoderKnownTypes = encoderKnownTypes.Distinct();
                // A list that is empty after Distinct becomes null, so subclasses see null rather
                // than a zero-length array; contracts that yield no types leave EncoderKnownTypes
                // null.
                if (!encoderKnownTypes.Any())
                    encoderKnownTypes = null;
            }
            if (decoderKnownTypes != null)
            {
                decoderKnownTypes = decoderKnownTypes.Distinct();
                if (!decoderKnownTypes.Any())
                    decoderKnownTypes = null;
            }
            
            if (encoderKnownTypes != null)
            {
                // The resulting array is also traced at verbose level, one full type name per
                // line.
                EncoderKnownTypes = encoderKnownTypes.EnumerableToVector();
                Log.Core.TraceVerbose("RpcEncodersFactory.ctor - RequestEncoderKnownTypes = {\n   " + string.Join(",\n   ", EncoderKnownTypes.Select(t => t.FullName)) + "\n}");
            }

            if (decoderKnownTypes != null)
            {
                DecoderKnownTypes = decoderKnownTypes.EnumerableToVector();
                Log.Core.TraceVerbose("RpcEncodersFactory.ctor - ReplyDecoderKnownTypes = {\n   " + string.Join(",\n   ", DecoderKnownTypes.Select(t => t.FullName)) + "\n}");
            }
        }

        public IRpcEncoderStreamHook StreamHook { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_streamHook; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => m_streamHook = value; }
        
        /// <summary>
        /// Null when Init was not called or found no types, so subclasses must check before
        /// looping, as the self-serializable factory does.
        /// </summary>
        protected Type[] EncoderKnownTypes { get; set; } = null;

        protected Type[] DecoderKnownTypes { get; set; } = null;
    }
}
