/*
 * Hook called with the arguments of an incoming request, so an inspector can examine it.
 */
namespace Obrotro.Networking.WebSocket.Rpc
{
    public interface IRpcRequestInInspector
    {
        void OnRequestIn(IOnRequestInArgs onRequestInArgs);
    }
}
