namespace Obrotro.Networking.WebSocket.Hub
{
    using System.ServiceModel;
    using System.Threading.Tasks;

    /// <summary>
    /// Contract of the hub client as seen by its server.
    /// </summary>
    [ServiceContract]
    internal interface IRpcHubClient : IRpcHub
    {
        [OperationContract]
        Task<RpcHubRefreshServersListReply> RefreshServersListAsync(RpcHubRefreshServersListRequest request);

        [OperationContract]
        Task PreDisconnectAsync(Properties properties);
    }
}
