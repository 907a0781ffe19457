/*
 * Hook called with the arguments of an outgoing reply, so an inspector can examine it.
 */
namespace Obrotro.Networking.WebSocket.Rpc
{
    public interface IRpcReplyOutInspector
    {
        void OnReplyOut(IOnReplyOutArgs onReplyOutArgs);
    }
}
