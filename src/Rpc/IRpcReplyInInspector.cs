/*
 * Hook called with the arguments of an incoming reply, so an inspector can examine it.
 */
namespace Obrotro.Networking.WebSocket.Rpc
{
    public interface IRpcReplyInInspector
    {
        void OnReplyIn(IOnReplyInArgs onReplyInArgs);
    }
}
