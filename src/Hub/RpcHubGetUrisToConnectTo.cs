namespace Obrotro.Networking.WebSocket.Hub
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Obrotro.Networking.WebSocket.Core;

    /// <summary>
    /// Supplies the uris a hub should connect to. <paramref name="e"/> is null outside of a timer tick.
    /// </summary>
    public delegate Task<IEnumerable<RpcHubUriInfo>> RpcHubGetUrisToConnectTo(SequencedTimerEventArgs e);
}
