namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// All four inspectors, of both the caller and the dispatch side.
    /// </summary>
    public interface IHaveRpcRequestReplyInspectors : IHaveRpcInspectorsCallerSide, IHaveRpcInspectorsDispatchSide
    {
    }
}
