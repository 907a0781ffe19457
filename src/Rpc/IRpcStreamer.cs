/*
 * Declares asynchronous streaming operations that fetch available sources and send streams, each
 * as a request/reply pair.
 */
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Rpc
{
    public interface IRpcStreamer
    {
        Task<RpcStreamingGetSourcesReply> GetSourcesAsync(RpcStreamingGetSourcesRequest request);

        Task<RpcStreamingSendStreamsReply> SendStreamsAsync(RpcStreamingSendStreamsRequest request);
    }
}
