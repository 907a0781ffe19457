/*
 * Declares the one-way operations a gateway server calls on its gateway clients. Because IsOneWay
 * is set, no reply comes back, so the caller cannot learn from the call whether the client handled
 * it.
 */
namespace Obrotro.Networking.WebSocket.Hub
{
    using System.ServiceModel;

    /// <summary>
    /// Gateway operations a gateway server calls on its gateway clients.
    /// </summary>
    [ServiceContract]
    internal interface IRpcGatewayClient
    {
        [OperationContract(IsOneWay = true)]
        void UpdateConnectionsOneWay(RpcGatewayClientUpdateConnectionsRequest request);

        [OperationContract(IsOneWay = true)]
        void ForwardFailedOneWay(RpcGatewayForwardFailedRequest request);

        [OperationContract(IsOneWay = true)]
        void DispatchFailedOneWay(RpcGatewayDispatchFailedRequest request);

        [OperationContract(IsOneWay = true)]
        void RebalanceOneWay(RpcGatewayClientRebalanceRequest request);
    }
}
