namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Holds the inspector called on the caller side before a request is sent.
    /// </summary>
    public interface IHaveRpcRequestOutInspector
    {
        IRpcRequestOutInspector RequestOutInspector { get; set; }
    }
}
