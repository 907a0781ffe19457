namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Result of a hub connection check. The default value means the connection is fine.
    /// </summary>
    internal enum RpcHubCheckConnectionStatus
    {
        Ok = 0,
        Reset
    }
}
