using System;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Flags over Int16, so each source is one bit and sources combine with bitwise OR. Bits 0 to
    /// 14 are usable, because bit 15 is the sign bit of Int16; RpcObjectStreamer at 1 &lt;&lt; 9
    /// leaves room for six more.
    /// </summary>
    [Flags]
    public enum RpcCallCancellationSource : Int16
    {
        /// <summary>
        /// Not specified
        /// </summary>
        None = 0,

        /// <summary>
        /// One sided timeout
        /// </summary>
        Timeout = 1 << 0,

        /// <summary>
        /// RpcConnection.EnumerateCalls (old)
        /// </summary>
        ConnectionEnumerateCalls = 1 << 1,

        /// <summary>
        /// RpcConnection.CancelCalls (old)
        /// </summary>
        ConnectionCancelCalls = 1 << 2,

        /// <summary>
        /// Rpc Connection Disconnected
        /// </summary>
        ConnectionDisconnected = 1 << 3,

        /// <summary>
        /// RpcClient CancelCalls(object, args) (old)
        /// </summary>
        OwnerCancelCalls = 1 << 4,

        /// <summary>
        /// RpcClient.EnumerateCalls(object) (old)
        /// </summary>
        OwnerEnumerateCalls = 1 << 5,

        /// <summary>
        /// Rpc Context
        /// </summary>
        RpcContextCallerSide = 1 << 6,

        /// <summary>
        /// Cancelling an IRpcCall reference (new)
        /// </summary>
        IRpcCall = 1 << 7,

        /// <summary>
        /// Remotecancel service
        /// </summary>
        RpcRemoteCancel = 1 << 8,

        /// <summary>
        /// For object streaming client
        /// </summary>
        RpcObjectStreamer = 1 << 9,

        //.. extend it but keep everything within the sign bit
    }
}
