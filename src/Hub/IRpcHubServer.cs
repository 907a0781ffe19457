namespace Obrotro.Networking.WebSocket.Hub
{
    using System.ServiceModel;

    /// <summary>
    /// Contract of the hub server as seen by its clients.
    /// </summary>
    [ServiceContract]
    internal interface IRpcHubServer : IRpcHub
    {
    }
}
