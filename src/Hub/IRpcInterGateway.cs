/*
 * Declares the one-way operations that gateways of one mesh call on each other. None of them
 * yields a reply, so each notification is fire-and-forget.
 */
namespace Obrotro.Networking.WebSocket.Hub
{
    using System.ServiceModel;

    /// <summary>
    /// Operations gateways of the same mesh call on each other.
    /// </summary>
    [ServiceContract]
    internal interface IRpcInterGateway
    {
        [OperationContract(IsOneWay = true)]
        void UpdateConnectionsOneWay(RpcInterGatewayUpdateConnectionsRequest request);

        [OperationContract(IsOneWay = true)]
        void DispatchFailedOneWay(RpcGatewayDispatchFailedRequest request);

        /// <summary>
        /// Shares its request type with DispatchFailedOneWay, so only the operation name tells the
        /// two cases apart.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ClientDispatchFailedOneWay(RpcGatewayDispatchFailedRequest request);

        [OperationContract(IsOneWay = true)]
        void BeforeRebalanceOneWay(RpcGatewayBeforeRebalanceRequest request);

        [OperationContract(IsOneWay = true)]
        void ForwardFailedOneWay(RpcGatewayForwardFailedRequest request);
    }
}
