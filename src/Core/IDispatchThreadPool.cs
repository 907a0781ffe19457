namespace Obrotro.Networking.WebSocket.Core
{
    using System.Threading.Tasks;

    /// <summary>
    /// A pool of threads that runs queued <see cref="IDispatchThreadPoolTarget"/>s, and tasks
    /// through its <see cref="TaskScheduler"/>.
    /// </summary>
    public interface IDispatchThreadPool
    {
        TaskScheduler TaskScheduler { get; }

        void Enqueue(IDispatchThreadPoolTarget target);

        /// <summary>
        /// Makes the pool ready to run work; true means the caller uses the pool and, for an
        /// <see cref="IRefCountedDisposable"/> pool, takes a reference on it.
        /// </summary>
        bool Start();

        /// <summary>
        /// A short description of the pool's threads, or null when the pool has none of its own.
        /// </summary>
        string PrettyPrintThreads();
    }
}
