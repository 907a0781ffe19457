namespace Obrotro.Networking.WebSocket.Core
{
    using System.Threading.Tasks;

    /// <summary>
    /// Handler of an asynchronous event; see <see cref="AsyncEventHandlerExtension"/>.
    /// </summary>
    public delegate Task AsyncEventHandler<in TEventArgs>(TEventArgs e);
}
