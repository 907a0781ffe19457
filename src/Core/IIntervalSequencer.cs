namespace Obrotro.Networking.WebSocket.Core
{
    using System;

    /// <summary>
    /// A sequence of growing intervals, capped at <see cref="MaxInterval"/>.
    /// </summary>
    public interface IIntervalSequencer
    {
        TimeSpan MaxInterval { get; }

        bool IsReset { get; }

        void Reset();

        TimeSpan GetNext();
    }
}
