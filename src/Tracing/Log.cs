namespace Obrotro.Networking.WebSocket.Tracing
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// The library's trace sources. Each is a <see cref="TraceSource"/> named after its property
    /// ("Obrotro.Networking.WebSocket.Core", ...), configurable by that name (for example through
    /// <see cref="TraceSource.Initializing"/>). Errors and warnings are traced by default; the debug sources are off.
    /// </summary>
    public static class Log
    {
        public static LogSource Core { get; } = new LogSource("Obrotro.Networking.WebSocket.Core", SourceLevels.Warning);
        public static LogSource Rpc { get; } = new LogSource("Obrotro.Networking.WebSocket.Rpc", SourceLevels.Warning);
        public static LogSource Hub { get; } = new LogSource("Obrotro.Networking.WebSocket.Hub", SourceLevels.Warning);
        public static LogSource Datagram { get; } = new LogSource("Obrotro.Networking.WebSocket.Datagram", SourceLevels.Warning);
        public static LogSource RpcDebug { get; } = new LogSource("Obrotro.Networking.WebSocket.RpcDebug", SourceLevels.Off);
        public static LogSource HubDebug { get; } = new LogSource("Obrotro.Networking.WebSocket.HubDebug", SourceLevels.Off);
    }
}
