namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// The inspectors of the dispatch side: request in and reply out.
    /// </summary>
    public interface IHaveRpcInspectorsDispatchSide : IHaveRpcRequestInInspector, IHaveRpcReplyOutInspector
    {
    }
}
