namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// The inspectors of the caller side: request out and reply in.
    /// </summary>
    public interface IHaveRpcInspectorsCallerSide : IHaveRpcRequestOutInspector, IHaveRpcReplyInInspector
    {
    }
}
