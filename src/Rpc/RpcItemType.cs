/*
 * Tags a wire item as a request, reply or fault; any new member also needs EnumMember.
 */
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Rpc
{
    [DataContract (Namespace = WireProperties.CONTRACTNAMESPACE)]
    public enum RpcItemType
    {
        [EnumMember] Request,
        [EnumMember] Reply,
        [EnumMember] Fault,
    }
}
