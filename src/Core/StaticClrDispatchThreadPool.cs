namespace Obrotro.Networking.WebSocket.Core
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Dispatches on the CLR thread pool. A process-wide singleton that needs no start or release.
    /// </summary>
    public sealed class StaticClrDispatchThreadPool : IDispatchThreadPool
    {
        public static IDispatchThreadPool Instance { get; } = new StaticClrDispatchThreadPool();

        private StaticClrDispatchThreadPool()
        {
        }

        public TaskScheduler TaskScheduler => TaskScheduler.Default;

        public void Enqueue(IDispatchThreadPoolTarget target)
        {
            ThreadPool.UnsafeQueueUserWorkItem(t => t.Dispatch(), target, false);
        }

        public bool Start() => true;

        public string PrettyPrintThreads() => null;
    }
}
