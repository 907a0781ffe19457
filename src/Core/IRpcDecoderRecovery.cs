using System.Collections.Generic;
using System.IO;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Optional decoder capability: after a decode failure, recovers the identifiers of the items in the
    /// packet so that their callers can be answered with a fault.
    /// </summary>
    public interface IRpcDecoderRecovery
    {
        IEnumerable<RpcDecoderRecoveryItem> Recover(Stream stream);
    }
}
