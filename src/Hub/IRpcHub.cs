/*
 * Declares the contract that IRpcHubClient and IRpcHubServer both extend. It has request-reply
 * tasks for connection checks and for exchanging properties, plus one-way property sends that
 * return nothing.
 */
namespace Obrotro.Networking.WebSocket.Hub
{
    using System.ServiceModel;
    using System.Threading.Tasks;

    /// <summary>
    /// Operations both hub ends expose to each other: connection checks and properties exchange.
    /// </summary>
    [ServiceContract]
    internal interface IRpcHub
    {
        [OperationContract]
        Task<RpcHubCheckConnectionReply> CheckConnectionAsync(RpcHubCheckConnectionRequest request);

        [OperationContract]
        Task<Properties> ExchangePropertiesAsync(Properties properties);

        /// <summary>
        /// Multicast comes in two forms: this awaited one, which returns Properties, and a one-way
        /// form below, which returns nothing.
        /// </summary>
        [OperationContract]
        Task<Properties> MulticastPropertiesAsync(Properties properties);

        [OperationContract(IsOneWay = true)]
        void SendPropertiesOneWay(Properties properties);

        [OperationContract(IsOneWay = true)]
        void MulticastPropertiesOneWay(Properties properties);
    }
}
