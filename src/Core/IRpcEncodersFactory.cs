/*
 * Declares the factory of encoder/decoder pairs; the data contract factories pass StreamHook and
 * the root and known types set up by Init into one encoder that fills both halves.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Creates encoder/decoder pairs; Init must run before Create.
    /// </summary>
    public interface IRpcEncodersFactory
    {
        IRpcEncoderStreamHook StreamHook { get; set; }

        void Init(KnownTypesOptions knownTypesOptions = null, IEnumerable<Type> inboundContracts = null, IEnumerable<Type> outboundContracts = null, IEnumerable<Type> additionalEncoderKnownTypes = null, IEnumerable<Type> additionalDecoderKnownTypes = null);

        RpcEncoders Create();
    }
}
