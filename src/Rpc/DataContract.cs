/*
 * Abstract base for RPC data contracts. It gives every derived type one shared contract namespace
 * and keeps unrecognized serialized members in ExtensionData across a round trip.
 */
namespace Obrotro.Networking.WebSocket.Rpc
{
    using System.Runtime.Serialization;

    using Obrotro.Diagnostics.Tracing;
    using Obrotro.Networking.WebSocket.Core;

    [DataContract(Namespace = DataContract.Namespace)]
    public abstract class DataContract : System.Runtime.Serialization.IExtensibleDataObject
    {
        public const string Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket";

        public ExtensionDataObject ExtensionData { get; set; }
    }
}
