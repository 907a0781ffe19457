using System;
using System.Collections.Generic;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Accepts WebSocket connections on its prefixes and hands them to the handler.
    /// </summary>
    public interface IWebSocketListener : IDisposable
    {
        IEnumerable<string> Prefixes { get; }

        int ListenerThreads { get; }

        void SetHandler(IWebSocketListenerHandler webSocketListenerHandler);

        /// <summary>
        /// Starts listening with the given number of pump threads (0 means the default) and socket backlog (0 means the default).
        /// </summary>
        void Start(int listenerThreads, int backlog = 0);
    }
}
