/*
 * Returns the shared client for a name through GetInstance, passing a factory that builds a new
 * RpcHubClient under that same name; the default name is the empty string.
 */
using System.Collections.Concurrent;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Hub;

public partial class RpcHubClient
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static RpcHubClient GetClientInstance(string instanceName = "")
    {
        // create shared instance
        return GetInstance(instanceName, () => new RpcHubClient(instanceName));
    }
}
