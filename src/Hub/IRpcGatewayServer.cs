namespace Obrotro.Networking.WebSocket.Hub
{
    using System.ServiceModel;

    /// <summary>
    /// Gateway operations a gateway client calls on its gateway server.
    /// </summary>
    [ServiceContract]
    internal interface IRpcGatewayServer
    {
        [OperationContract(IsOneWay = true)]
        void DispatchFailedOneWay(RpcGatewayDispatchFailedRequest request);
    }
}
