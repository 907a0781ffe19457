namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// The HTTP request and response of an incoming WebSocket upgrade.
    /// </summary>
    public interface IHttpListenerContext
    {
        IHttpListenerRequest Request { get; }

        IHttpListenerResponse Response { get; }
    }
}
