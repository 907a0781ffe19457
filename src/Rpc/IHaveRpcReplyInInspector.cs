namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Holds the inspector called on the caller side when a reply arrives.
    /// </summary>
    public interface IHaveRpcReplyInInspector
    {
        IRpcReplyInInspector ReplyInInspector { get; set; }
    }
}
