namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// A call in progress on the caller side; it can be inspected and canceled.
    /// </summary>
    public interface IRpcCall
    {
        RpcConnection Connection { get; }

        IRpcRequestInfo RequestInfo { get; }

        IRpcReplyInfo ReplyInfo { get; }

        IRpcTimesCallerSide TimesCallerSide { get; }

        IRpcTimesDispatchSide TimesDispatchSide { get; }

        bool TrySetCanceled(string message);
    }
}
