/*
 * Defines a service contract for cancelling remote calls and listing remote registrations, plus
 * the identifiers each registration carries.
 */
using System.ServiceModel;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Rpc
{
    [ServiceContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
    public interface IRpcRemoteCancel
    {
        /// <summary>
        /// Because it is marked one-way, the caller gets no reply and cannot tell whether the
        /// cancel took effect.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void CancelCallOneWay(RpcCancelCallRequest request);

        [OperationContract]
        Task<GetRemoteRegistrationsReply> GetRemoteRegistrationsAsync(GetRemoteRegistrationsRequest request);
    }

    /// <summary>
    /// Each registration is identified by its own Id and by the service and operation it belongs
    /// to.
    /// </summary>
    public interface IRpcRemoteCancelRegistrationInfo
    {
        string Id { get; }

        string ServiceId { get; }
        string OperationId { get; }
    }
}
