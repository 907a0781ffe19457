namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// The HTTP response to an incoming WebSocket upgrade; a status other than 200 rejects it.
    /// </summary>
    public interface IHttpListenerResponse
    {
        int StatusCode { get; set; }

        string StatusDescription { get; set; }
    }
}
