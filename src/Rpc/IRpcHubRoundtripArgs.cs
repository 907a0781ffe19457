/*
 * Gives hub-side round-trip data: the RpcHubConnection used, request and reply info, plus
 * inspector call state.
 */
using Obrotro.Networking.WebSocket.Hub;

namespace Obrotro.Networking.WebSocket.Rpc
{
    public interface IRpcHubRoundtripArgs : IRpcInspectorState
    {
        RpcHubConnection Connection { get; }
        IRpcRequestInfo RequestInfo { get; }
        IRpcReplyInfo ReplyInfo { get; }
    }
}
