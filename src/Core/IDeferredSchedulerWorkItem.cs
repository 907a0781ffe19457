namespace Obrotro.Networking.WebSocket.Core
{
    using System;

    /// <summary>
    /// Work scheduled on <see cref="StaticThreadPoolDeferredScheduler"/>.
    /// </summary>
    public interface IDeferredSchedulerWorkItem
    {
        /// <summary>
        /// When the work is due to run (UTC).
        /// </summary>
        DateTime StartTime { get; }
    }
}
