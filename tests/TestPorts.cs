namespace Obrotro.Networking.WebSocket.Tests
{
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// Free loopback ports and the prefixes and URIs built on them.
    /// </summary>
    internal static class TestPorts
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        // Test classes run side by side; a port is handed out once per run, so two tests never
        // get the same one before either listens.
        private static readonly HashSet<int> s_handedOut = new HashSet<int>();

        public static int GetFreePort()
        {
            while (true)
            {
                using var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                lock (s_handedOut)
                {
                    if (s_handedOut.Add(port))
                        return port;
                }
            }
        }

        public static string HttpPrefix(int port) => $"http://127.0.0.1:{port}/";

        public static Uri WsUri(int port) => new Uri($"ws://127.0.0.1:{port}/");

        public static async Task<T> Within<T>(this Task<T> task) => await task.WaitAsync(Timeout);

        public static async Task Within(this Task task) => await task.WaitAsync(Timeout);
    }
}
