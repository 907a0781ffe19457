namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Holds the inspector called on the dispatch side when a request arrives.
    /// </summary>
    public interface IHaveRpcRequestInInspector
    {
        IRpcRequestInInspector RequestInInspector { get; set; }
    }
}
