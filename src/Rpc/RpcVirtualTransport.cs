using System;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Transport of a virtual connection: frames carry a <see cref="GatewayHeader"/> and are sent
    /// through the gateway connection the virtual connection is made on. Frame layout: a non-zero
    /// short, the header, the message type short (as in <see cref="RpcWebSocketTransport"/>), payload.
    /// </summary>
    internal sealed class RpcVirtualTransport : IRpcWebSocketTransport
    {
        private readonly RpcConnection m_gateway;
        private GatewayHeader m_header;

        public RpcVirtualTransport(RpcConnection gatewayConnection)
        {
            m_gateway = gatewayConnection;
        }

        /// <summary>
        /// Addresses the frames to the connection with the given id; flags start clear (forward by subject).
        /// </summary>
        public void InitHeader(string connectionId)
        {
            m_header = new GatewayHeader { Subject = new Guid(connectionId) };
        }

        public byte GatewayFlags
        {
            get { return m_header.Flags; }
            set { m_header.Flags = value; }
        }

        public bool IsStarted => !m_gateway.IsClosedOrClosing;

        public bool IsVirtual => true;

        public bool IsGateway => false;

        public bool IsClosedOrClosing => m_gateway.IsClosedOrClosing;

        public RpcConnection Gateway => m_gateway;

        /// <summary>
        /// Hands each stream of the chain to the gateway as its own message. The gateway gets new
        /// streams owning the segments, so the chain and its AckedTcs stay with the virtual connection.
        /// </summary>
        public void EnqueueStream(SegmentedStream segmentedStream)
        {
            for (var s = segmentedStream; s != null; s = s.Next)
                m_gateway.EnqueueWorkItem(new RpcWorkItem { BytesStream = new SendStream(s.GetMessageType(), s.GetSegments()) });
        }

        /// <summary>
        /// No acks are exchanged on a virtual connection; the gateway connection acks its frames.
        /// </summary>
        public void SendAck()
        {
        }

        /// <summary>
        /// No-op: closing a virtual connection must not close the gateway connection.
        /// </summary>
        public Task<bool> CloseAsync(DisconnectedReason reason, string statusDescription = null) => Task.FromResult(false);

        public Task<bool> CloseAsync(DisconnectedReason reason, TimeSpan timeout, string statusDescription = null) => Task.FromResult(false);

        public unsafe int InitForRpcPacket(byte* p) => WriteHeader(p, 0xffff);

        public unsafe int InitForBlob(byte* p) => WriteHeader(p, 0xfffe);

        public unsafe int InitForStreaming(byte* p, int id) => WriteHeader(p, id);

        public unsafe void OverwriteHeader(GatewayHeader* p)
        {
            *p = m_header;
        }

        private unsafe int WriteHeader(byte* p, int messageType)
        {
            // A non-zero first short marks a gateway frame; the message type is big-endian.
            p[0] = 0;
            p[1] = 1;
            *(GatewayHeader*)(p + 2) = m_header;
            p[2 + sizeof(GatewayHeader)] = (byte)((0xff00 & messageType) >> 8);
            p[3 + sizeof(GatewayHeader)] = (byte)(0xff & messageType);
            return 4 + sizeof(GatewayHeader);
        }
    }
}
