namespace Obrotro.Networking.WebSocket.Core
{
    using System;

    /// <summary>
    /// Operating system helpers.
    /// </summary>
    public static class Os
    {
        public static int GetCurrentThreadId()
        {
            // This is the managed thread id, not the operating system's thread id.
            return Environment.CurrentManagedThreadId;
        }
    }
}
