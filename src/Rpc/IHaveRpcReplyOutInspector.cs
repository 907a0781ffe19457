namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Holds the inspector called on the dispatch side before a reply is sent.
    /// </summary>
    public interface IHaveRpcReplyOutInspector
    {
        IRpcReplyOutInspector ReplyOutInspector { get; set; }
    }
}
