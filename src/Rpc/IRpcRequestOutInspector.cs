/*
 * Hook called with the arguments of an outgoing request, so an inspector can examine it.
 */
namespace Obrotro.Networking.WebSocket.Rpc
{
    public interface IRpcRequestOutInspector
    {
        void OnRequestOut(IOnRequestOutArgs onRequestOutArgs);
    }
}
