/*
 * Lists why a connection ended; IDatagramHandler.DisconnectedAsync receives one with an optional
 * close description and the exception caught.
 */
namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Why a connection ended.
    /// </summary>
    public enum DisconnectedReason
    {
        LocalClose,
        RemoteClose,
        ErrorReceiving,
        ErrorSending,
        ExceededMaxSizeReceiving,
        ErrorConnecting,
        ErrorAcceptingConnection,
        OwnerStop,
        ClientDisposed,
        CallFailed,
        Timeout,
        Rebalancing,
        VirtualConnectionFaulted,
        VirtualConnectionRemoved,
        VirtualConnectionReplaced
    }
}
