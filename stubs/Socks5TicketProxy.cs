// Stand-in for the SOCKS5 proxy that WebSocketConnector reaches through ProxyUri "socks5://..." and
// ProxyArgs "StaTicket=<ticket>"; no such proxy can be had here. It accepts "no authentication",
// takes the CONNECT request's domain name as a ticket, maps each ticket it was given to a host and
// port (the request's port is ignored), answers an unknown ticket with status 0x02 ("connection
// not allowed by ruleset") and relays bytes both ways.
namespace Obrotro.Networking.WebSocket.Stubs
{
    using System.Collections.Concurrent;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;

    public sealed class Socks5TicketProxy : IDisposable
    {
        private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly ConcurrentDictionary<string, IPEndPoint> m_tickets = new ConcurrentDictionary<string, IPEndPoint>();

        public Socks5TicketProxy()
        {
            m_listener.Start();
            _ = AcceptPumpAsync();
        }

        public int Port => ((IPEndPoint)m_listener.LocalEndpoint).Port;

        public void AddTicket(string ticket, IPEndPoint target) => m_tickets[ticket] = target;

        public void Dispose() => m_listener.Stop();

        private async Task AcceptPumpAsync()
        {
            while (true)
            {
                Socket client;
                try
                {
                    client = await m_listener.AcceptSocketAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => RelayAsync(client));
            }
        }

        private async Task RelayAsync(Socket client)
        {
            using var clientStream = new NetworkStream(client, true);
            var buffer = new byte[258];
            // Greeting: version, method count, methods; the answer picks "no authentication".
            await clientStream.ReadExactlyAsync(buffer, 0, 2).ConfigureAwait(false);
            await clientStream.ReadExactlyAsync(buffer, 0, buffer[1]).ConfigureAwait(false);
            await clientStream.WriteAsync(new byte[] { 5, 0 }).ConfigureAwait(false);

            // Request: version, CONNECT, reserved, domain type, length, the ticket, then the port.
            await clientStream.ReadExactlyAsync(buffer, 0, 5).ConfigureAwait(false);
            int length = buffer[4];
            await clientStream.ReadExactlyAsync(buffer, 0, length + 2).ConfigureAwait(false);
            if (!m_tickets.TryGetValue(Encoding.UTF8.GetString(buffer, 0, length), out IPEndPoint target))
            {
                await clientStream.WriteAsync(new byte[] { 5, 2, 0, 1, 0, 0, 0, 0, 0, 0 }).ConfigureAwait(false);
                return;
            }

            var server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            await server.ConnectAsync(target).ConfigureAwait(false);
            using var serverStream = new NetworkStream(server, true);
            var bound = (IPEndPoint)server.LocalEndPoint;
            await clientStream.WriteAsync(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, (byte)(bound.Port >> 8), (byte)bound.Port }).ConfigureAwait(false);
            await Task.WhenAny(clientStream.CopyToAsync(serverStream), serverStream.CopyToAsync(clientStream)).ConfigureAwait(false);
        }
    }
}
