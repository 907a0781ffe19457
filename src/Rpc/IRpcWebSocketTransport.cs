/*
 * Lists what the RPC layer needs from a transport: lifecycle flags, queuing segmented streams,
 * acks, closing with a reason and an optional timeout, and header writing into raw memory.
 */
using Obrotro.Networking.WebSocket.Core;
using System;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Defines what a Transport must support for Rpc
    /// </summary>
    internal interface IRpcWebSocketTransport
    {
        bool IsStarted { get; }

        bool IsVirtual { get; }

        bool IsGateway { get; }

        void EnqueueStream(SegmentedStream segmentedStream);

        void SendAck();

        /// <summary>
        /// The second overload adds a timeout, and both return a bool from the close task.
        /// </summary>
        Task<bool> CloseAsync(DisconnectedReason reason, string statusDescription = null);
        Task<bool> CloseAsync(DisconnectedReason reason, TimeSpan timeout, string statusDescription = null);

        bool IsClosedOrClosing { get; }

        /// <summary>
        /// These members take raw pointers, so callers must pin the buffer and call them from an
        /// unsafe context.
        /// </summary>
        unsafe int InitForRpcPacket(byte* p);

        unsafe int InitForBlob(byte* p);

        unsafe int InitForStreaming(byte* p, int id);

        unsafe void OverwriteHeader(GatewayHeader* p);

        RpcConnection Gateway { get; }
    }
}
