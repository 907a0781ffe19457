namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// A work item that an <see cref="IDispatchThreadPool"/> runs on one of its threads.
    /// </summary>
    public interface IDispatchThreadPoolTarget
    {
        void Dispatch();
    }
}
