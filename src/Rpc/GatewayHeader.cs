using System;
using System.Runtime.InteropServices;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Header of a frame relayed through a gateway, placed after a non-zero short and before the
    /// message type short. Flags: 1 = dispatch at the gateway (clear = forward), 2 = retry when the
    /// destination is not found yet, 4 = route to the call-balancing connection instead of Subject.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct GatewayHeader
    {
        public Guid Subject;
        public byte Flags;
        public byte Reserved1;
        public short Reserved2;
        public int Reserved3;
    }
}
