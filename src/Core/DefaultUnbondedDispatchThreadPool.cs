namespace Obrotro.Networking.WebSocket.Core
{
    using System;

    /// <summary>
    /// The shared pool of dedicated threads without a concurrency limit: a thread is added whenever
    /// all are busy, and idle threads leave after a minute.
    /// </summary>
    public static class DefaultUnbondedDispatchThreadPool
    {
        public static IDispatchThreadPool GetInstance()
        {
            return DefaultBondedDispatchThreadPool.GetInstance(int.MaxValue, TimeSpan.FromMinutes(1));
        }
    }
}
