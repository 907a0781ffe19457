namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// The context of the current call; its caller side holds the settings of the next outgoing call.
    /// </summary>
    public interface IRpcContext
    {
        IRpcContextCallerSide CallerSide { get; }
    }
}
