/*
 * Runs RPC calls through proxies using the connector's own handshake. One is a SOCKS5 proxy in the
 * test process that maps a ticket argument to the server's end point. The other is an external
 * HTTP CONNECT proxy process started with a generated config file. Both tests reuse the helpers
 * imported from ListenConnectTests, and both check that a refused proxy step surfaces as
 * InvalidOperationException carrying the proxy's failure text.
 */
namespace Obrotro.Networking.WebSocket.Tests
{
    using System.Diagnostics;
    using System.Net;

    using Obrotro.Networking.WebSocket.Core;
    using Obrotro.Networking.WebSocket.Rpc;
    using Obrotro.Networking.WebSocket.Stubs;

    using Xunit;

    using static ListenConnectTests;

    public class ProxyTests
    {
        /// <summary>A stream over another that gives back at most one byte a read.</summary>
        private sealed class ByteAtATimeStream(Stream inner) : Stream
        {
            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() => inner.Flush();
            /// <summary>
            /// Capping count at 1 makes the connector parse replies that arrive split over many
            /// reads, so a 10-byte reply takes 10 reads.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, Math.Min(count, 1));
            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => inner.ReadAsync(buffer, offset, Math.Min(count, 1), cancellationToken);
            public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => inner.ReadAsync(buffer[..Math.Min(buffer.Length, 1)], cancellationToken);
            /// <summary>
            /// Writes pass through unchanged; only reads are cut down.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
            public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) => inner.WriteAsync(buffer, cancellationToken);
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            /// <summary>
            /// Disposing the wrapper disposes the inner stream with it.
            /// </summary>
            protected override void Dispose(bool disposing) => inner.Dispose();
        }

        [Fact]
        public async Task Socks5ProxyMapsTheTicketToTheServer()
        {
            var port = TestPorts.GetFreePort();
            using var server = await StartRpcServerAsync(TestPorts.HttpPrefix(port), tcp: false);
            using var proxy = new Socks5TicketProxy();
            // Only this ticket maps to the server's loopback end point, and the second call below
            // uses an unknown ticket.
            proxy.AddTicket("ticket-1", new IPEndPoint(IPAddress.Loopback, port));
            // The prepare callback captures this variable, so changing it below changes the
            // argument sent on the next connect.
            var ticket = "ticket-1";
            using var client = OwnHandshakeClient((uri, connector) =>
            {
                connector.Uri = uri;
                connector.ProxyUri = new Uri($"socks5://127.0.0.1:{proxy.Port}");
                connector.ProxyArgsUnsecureString = "StaTicket=" + ticket;
                // The proxy's replies and the handshake reach the connector a byte at a time.
                connector.ProxyStreamHookAsync = (_, stream) => Task.FromResult<Stream>(new ByteAtATimeStream(stream));
                return Task.CompletedTask;
            });
            Assert.Equal("HI!", await CallAsync(client, TestPorts.WsUri(port)));

            ticket = "unknown";
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => CallAsync(client, TestPorts.WsUri(port)));
            // The proxy refuses the unknown ticket, and the connector reports the refusal with
            // this message prefix.
            Assert.StartsWith("[SOCKS5] Connection request failed", error.Message);
        }

        [Fact]
        public async Task HttpConnectProxyTunnelsToTheServer()
        {
            var port = TestPorts.GetFreePort();
            using var server = await StartRpcServerAsync(TestPorts.HttpPrefix(port), tcp: false);
            var proxyPort = TestPorts.GetFreePort();
            var directory = Directory.CreateTempSubdirectory("tinyproxy");
            var config = Path.Combine(directory.FullName, "tinyproxy.conf");
            // The config listens on loopback, allows only loopback clients and permits CONNECT
            // only to the server's port. That restriction is why the second call, aimed at a
            // different port, is refused.
            File.WriteAllText(config, $"Port {proxyPort}\nListen 127.0.0.1\nAllow 127.0.0.1\nConnectPort {port}\nTimeout 60\n");
            // Standard output is redirected so that the loop below can wait for the proxy's ready
            // line.
            using var tinyproxy = Process.Start(new ProcessStartInfo("tinyproxy", $"-d -c {config}") { RedirectStandardOutput = true });
            try
            {
                // Reads lines until one contains "Accepting connections". A null line means the
                // process ended, and that throws instead of looping forever.
                while (!((await tinyproxy.StandardOutput.ReadLineAsync().Within()) ?? throw new InvalidOperationException("tinyproxy ended")).Contains("Accepting connections"))
                {
                }

                using var client = OwnHandshakeClient((uri, connector) => { connector.Uri = uri; return Task.CompletedTask; });
                // Setting a WebProxy in ConnectOptions makes the connector tunnel to the server
                // through HTTP CONNECT.
                var options = new ConnectOptions { Proxy = new WebProxy($"http://127.0.0.1:{proxyPort}") };
                Assert.Equal("HI!", await CallAsync(client, TestPorts.WsUri(port), options));

                // A fresh free port is not in the config's allowed ConnectPort, so the proxy
                // answers Forbidden and the connector puts that status name in its message.
                var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => CallAsync(client, TestPorts.WsUri(TestPorts.GetFreePort()), options));
                Assert.Equal("Proxy connection failed with status code: Forbidden", refused.Message);
            }
            finally
            {
                // Kill and Delete run even after a failure, so no proxy process or temporary
                // config is left behind.
                tinyproxy.Kill();
                directory.Delete(true);
            }
        }
    }
}
