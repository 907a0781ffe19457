namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// The context of the current call. DispatchSide is null outside a dispatch.
    /// </summary>
    public interface IRpcContext
    {
        RpcSemantics Semantic { get; }

        IRpcContextCallerSide CallerSide { get; }

        IRpcContextDispatchSide DispatchSide { get; }
    }
}
