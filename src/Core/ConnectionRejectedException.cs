using System;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// The server refused the connection. Derives from Exception directly, so its HResult is COR_E_EXCEPTION.
    /// </summary>
    public class ConnectionRejectedException : Exception
    {
        public ConnectionRejectedException(string message) : base(message)
        {
        }

        public ConnectionRejectedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
