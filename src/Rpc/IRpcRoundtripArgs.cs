/*
 * Gives the connection, request info and reply info of a round trip, plus inspector call state.
 */
namespace Obrotro.Networking.WebSocket.Rpc
{
    public interface IRpcRoundtripArgs : IRpcInspectorState
    {
        RpcConnection Connection { get; }

        IRpcRequestInfo RequestInfo { get; }
        IRpcReplyInfo ReplyInfo { get; }
    }
}
