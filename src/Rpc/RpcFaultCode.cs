/*
 * Lists fault categories sent under the shared contract namespace; with DataContract
 * serialization, only members marked EnumMember can be serialized.
 */
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Rpc
{
    [DataContract(Namespace = WireProperties.CONTRACTNAMESPACE)]
    public enum RpcFaultCode
    {
        [EnumMember]
        Other,
        [EnumMember]
        InvalidServiceId,
        [EnumMember]
        InvalidOperationId,
        [EnumMember]
        ApplicationFault,
        [EnumMember]
        Exception,
        [EnumMember]
        Custom,
    }
}
