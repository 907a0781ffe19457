/*
 * Checks the ways a connection is listened for and opened. These are the TcpSocketListener in
 * place of the server's usual listener, TLS on that listener, and WebSocketConnector's own
 * handshake over a URI, a connected socket or a stream. The tests also cover a handshake cut
 * short, named pipes, and a WebSocketStream over two raw sockets. Most tests run an RpcServer
 * exposing IShout and call ShoutAsync("hi"), expecting "HI!". StartRpcServerAsync,
 * OwnHandshakeClient and CallAsync are shared helpers that ProxyTests also imports.
 * OwnHandshakeClient sends every connect through a fresh WebSocketConnector that a test callback
 * prepares, so one client can reach the server a different way on each call.
 */
namespace Obrotro.Networking.WebSocket.Tests
{
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.ServiceModel;
    using System.Text;

    using Obrotro.Networking.WebSocket.Core;
    using Obrotro.Networking.WebSocket.Datagram;
    using Obrotro.Networking.WebSocket.Rpc;
    using Obrotro.Networking.WebSocket.Stubs;

    using Xunit;

    public class ListenConnectTests
    {
        [ServiceContract]
        public interface IShout
        {
            [OperationContract]
            Task<string> ShoutAsync(string text);
        }

        public sealed class Shouter : IShout
        {
            /// <summary>
            /// Upper-cases the text and appends "!", so "hi" yields "HI!".
            /// </summary>
            public Task<string> ShoutAsync(string text) => Task.FromResult(text.ToUpperInvariant() + "!");
        }

        /// <summary>
        /// Factory assigned to CustomCreateWebSocketListenerAsync so that a server listens through
        /// TcpSocketListener on the given prefixes.
        /// </summary>
        private static Task<IWebSocketListener> TcpListenerAsync(IWebSocketListenerHandler handler, string[] prefixes)
            => Task.FromResult<IWebSocketListener>(new TcpSocketListener(handler, prefixes));

        /// <summary>
        /// Starts an RpcServer serving IShout with Shouter on the given prefix. With tcp true, the
        /// TcpSocketListener factory is set before the server is built. The caller owns and
        /// disposes the returned server.
        /// </summary>
        internal static async Task<RpcServer> StartRpcServerAsync(string prefix, bool tcp)
        {
            var options = new RpcOptions().AddServices(new RpcService<IShout, Shouter>());
            if (tcp)
            {
                options.CustomCreateWebSocketListenerAsync = TcpListenerAsync;
            }
            var server = new RpcServer(options);
            await server.StartServerAsync(prefix).Within();
            return server;
        }

        /// <summary>
        /// Builds an RpcClient whose connects each create a new WebSocketConnector with
        /// PreferDotNet false. The prepare callback sets Uri, Socket, Stream or proxy settings on
        /// the connector before ConnectAsync runs with the client's token.
        /// </summary>
        internal static RpcClient OwnHandshakeClient(Func<Uri, WebSocketConnector, Task> prepare)
        {
            var options = new RpcOptions().AddProxies(new RpcProxy<IShout>());
            options.CustomConnectWebSocketAsync = async (client, uri, connectOptions, token) =>
            {
                var connector = new WebSocketConnector(client) { PreferDotNet = false, ConnectOptions = connectOptions };
                await prepare(uri, connector);
                return await connector.ConnectAsync(token);
            };
            return new RpcClient(options);
        }

        /// <summary>
        /// Connects, then makes one ShoutAsync("hi") call on the new connection; the connection is
        /// left open.
        /// </summary>
        internal static async Task<string> CallAsync(RpcClient client, Uri uri, ConnectOptions connectOptions = null)
        {
            var connection = await client.ConnectAsync(uri, connectOptions).Within();
            return await connection.GetChannel<IShout>().ShoutAsync("hi").Within();
        }

        [Fact]
        public async Task TcpSocketListenerServesRpcDatagramsAndRefusesPlainHttp()
        {
            var port = TestPorts.GetFreePort();
            using var server = await StartRpcServerAsync(TestPorts.HttpPrefix(port), tcp: true);
            var cookies = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The server parses the handshake's Cookie header into CookieCollection, so joining
            // the cookies for "a=1; b=2" gives "a=1,b=2".
            server.ServerConnectedAsync += e => { cookies.TrySetResult(string.Join(",", e.Context.CookieCollection.Cast<Cookie>())); return Task.CompletedTask; };
            // Clients that connect and send nothing, one for each pump, hold up no other.
            var silent = new List<TcpClient>();
            // One silent client for each listener thread. If a pump blocked waiting for bytes from
            // one of them, the RPC connect below could not be accepted.
            for (var i = 0; i < WebSocketListenerBase.DefaultListenerThreads; i++)
            {
                silent.Add(new TcpClient());
                await silent[i].ConnectAsync(IPAddress.Loopback, port).Within();
            }
            using var client = new RpcClient(new RpcOptions().AddProxies(new RpcProxy<IShout>()));
            // SetRequestHeader puts the Cookie header on the handshake request that the server
            // inspects above.
            Assert.Equal("HI!", await CallAsync(client, TestPorts.WsUri(port), new ConnectOptions().SetRequestHeader("Cookie", "a=1; b=2")));
            Assert.Equal("a=1,b=2", await cookies.Task.Within());

            using var http = new HttpClient();
            // A plain GET without an upgrade request is answered with 400 Bad Request by the
            // TcpSocketListener.
            var response = await http.GetAsync($"http://127.0.0.1:{port}/").Within();
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);

            var datagramPort = TestPorts.GetFreePort();
            using var datagramServer = new DatagramServer(new DatagramOptions { CustomCreateWebSocketListenerAsync = TcpListenerAsync });
            datagramServer.DatagramReceived += (sender, e) => e.Connection.Send(e.GetText() + "?");
            // Two prefixes on the same port, the second one a subpath, served by one datagram
            // server.
            await datagramServer.StartServerAsync(TestPorts.HttpPrefix(datagramPort), TestPorts.HttpPrefix(datagramPort) + "other/").Within();
            using var datagramClient = new DatagramClient();
            var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            datagramClient.DatagramReceived += (sender, e) => received.TrySetResult(e.GetText());
            var datagramConnection = await datagramClient.ConnectAsync(TestPorts.WsUri(datagramPort)).Within();
            datagramConnection.Send("ping");
            Assert.Equal("ping?", await received.Task.Within());

            silent.ForEach(silentClient => silentClient.Dispose());

            // Both prefixes share one socket, and a stop releases it.
            await datagramServer.StopAsync().Within();
            // Binding a fresh TcpListener to the port shows that the stopped server released it,
            // because Start throws while the address is still in use.
            var again = new TcpListener(IPAddress.Loopback, datagramPort);
            again.Start();
            again.Stop();
        }

        [Fact]
        public async Task TcpSocketListenerWithTlsServesWss()
        {
            var port = TestPorts.GetFreePort();
            var endPoint = new IPEndPoint(IPAddress.Loopback, port);
            // A self-signed certificate for the loopback name, valid from one day ago to one day
            // ahead, is bound to this end point in the static SslBindings map before the server
            // starts.
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            TcpSocketListener.SslBindings[endPoint] = new SslServerOptions { Certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)) };
            // SslBindings is static, so the finally removes the entry even when an assertion fails
            // and keeps it out of other tests that use the same map.
            try
            {
                // The https prefix makes the TcpSocketListener serve TLS with the certificate
                // bound to this end point.
                using var server = await StartRpcServerAsync($"https://127.0.0.1:{port}/", tcp: true);
                var uri = new Uri($"wss://127.0.0.1:{port}/");
                // Accepts any server certificate, since the self-signed one would not pass normal
                // chain validation.
                ConnectOptions Trusting() => new ConnectOptions { RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true };
                using var dotNetClient = new RpcClient(new RpcOptions().AddProxies(new RpcProxy<IShout>()));
                // The same wss call is made twice: once through the client's usual connect and
                // once through the connector's own handshake with PreferDotNet false.
                Assert.Equal("HI!", await CallAsync(dotNetClient, uri, Trusting()));
                using var ownClient = OwnHandshakeClient((uri, connector) => { connector.Uri = uri; return Task.CompletedTask; });
                Assert.Equal("HI!", await CallAsync(ownClient, uri, Trusting()));
            }
            finally
            {
                TcpSocketListener.SslBindings.Remove(endPoint);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task OwnHandshakeConnectsOverUriSocketAndStreamAndSurfacesRejection(bool tcp)
        {
            var port = TestPorts.GetFreePort();
            using var server = await StartRpcServerAsync(TestPorts.HttpPrefix(port), tcp);
            // The callback captures way, and the loop below changes it, so each call chooses how
            // the connector reaches the server.
            var way = "uri";
            using var client = OwnHandshakeClient(async (uri, connector) =>
            {
                if (way == "uri")
                {
                    connector.Uri = uri;
                    return;
                }
                // A dual-mode socket's remote end point is the IPv6 form of 127.0.0.1, which the
                // TcpSocketListener takes as a Host.
                var socket = tcp ? new Socket(SocketType.Stream, ProtocolType.Tcp) : new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                await socket.ConnectAsync(IPAddress.Loopback, port);
                if (way == "socket")
                {
                    // Only the connected socket is given here, and the connector's Uri is left
                    // unset.
                    connector.Socket = socket;
                }
                else
                {
                    connector.Uri = uri;
                    // NetworkStream with ownsSocket true closes the socket when the stream is
                    // disposed. The Uri is still set so the handshake has a request target.
                    connector.Stream = new NetworkStream(socket, true);
                }
            });
            foreach (var next in new[] { "uri", "socket", "stream" })
            {
                way = next;
                Assert.Equal("HI!", await CallAsync(client, TestPorts.WsUri(port)));
            }

            // The handler is added after the three successful calls, so only the next connect is
            // refused. The client surfaces the 403 as ConnectionRejectedException whose Message is
            // the reject reason.
            server.ServerAcceptConnectionAsync += e => { e.Reject(403, "Go away"); return Task.CompletedTask; };
            var rejected = await Assert.ThrowsAsync<ConnectionRejectedException>(() => CallAsync(client, TestPorts.WsUri(port)));
            Assert.Equal("Go away", rejected.Message);
        }

        [Fact]
        public async Task HandshakeCutShortFailsTheConnect()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var connector = new WebSocketConnector { PreferDotNet = false, Uri = TestPorts.WsUri(port) };
            // The connect starts before the accept so its handshake request is already in flight.
            // Shutting down the send side of the accepted socket then ends the stream before any
            // reply arrives, and this surfaces as EndOfStreamException.
            var connect = connector.ConnectAsync(CancellationToken.None);
            using var accepted = await listener.AcceptSocketAsync().Within();
            accepted.Shutdown(SocketShutdown.Send);
            await Assert.ThrowsAsync<EndOfStreamException>(() => connect.Within());

            // The listener no longer answers: the simplest connect overloads give up after ConnectTimeout.
            using var rpcClient = new RpcClient { ConnectTimeout = TimeSpan.FromSeconds(1) };
            // The timeout message names the ConnectTimeout setting; the RPC client and the
            // datagram client are both checked against the same silent listener.
            var timedOut = await Assert.ThrowsAsync<TimeoutException>(() => rpcClient.ConnectAsync(TestPorts.WsUri(port)).Within());
            Assert.Contains("ConnectTimeout", timedOut.Message);
            using var datagramClient = new DatagramClient { ConnectTimeout = TimeSpan.FromSeconds(1) };
            timedOut = await Assert.ThrowsAsync<TimeoutException>(() => datagramClient.ConnectAsync(TestPorts.WsUri(port)).Within());
            Assert.Contains("ConnectTimeout", timedOut.Message);
        }

        [Fact]
        public async Task NamedPipeConnectorCallsThroughStandInHost()
        {
            var port = TestPorts.GetFreePort();
            using var server = await StartRpcServerAsync(TestPorts.HttpPrefix(port), tcp: false);
            // A random hex suffix keeps the pipe name unique for each run.
            var path = "w11-" + Guid.NewGuid().ToString("N");
            // The host takes connections on a named pipe built from the same path that appears in
            // the connect URI below, and it serves them with the RPC server.
            using var host = new NamedPipeWebSocketHost(server, "http_" + path);
            var options = new RpcOptions().AddProxies(new RpcProxy<IShout>());
            options.CustomConnectWebSocketAsync = (client, uri, connectOptions, token) => new NamedPipeConnector(client) { Uri = uri, ConnectOptions = connectOptions }.ConnectAsync(token);
            using var pipeClient = new RpcClient(options);
            // The URI's host is the local machine name, and its path selects the pipe.
            Assert.Equal("HI!", await CallAsync(pipeClient, new Uri($"ws://{Dns.GetHostName()}/{path}")));

            // A connector given a stream but no Uri fails with InvalidOperationException.
            var withoutUri = new NamedPipeConnector { Stream = new MemoryStream() };
            await Assert.ThrowsAsync<InvalidOperationException>(() => withoutUri.ConnectAsync(CancellationToken.None).Within());
        }

        [Fact]
        public async Task WebSocketStreamCarriesBytes()
        {
            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using var clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            await clientSocket.ConnectAsync((IPEndPoint)listener.LocalEndpoint).Within();
            using var serverSocket = await listener.AcceptSocketAsync().Within();
            // Two WebSocket ends over one accepted TCP pair, built with false and true
            // respectively for the second constructor argument. No handshake runs between them.
            using var writer = new WebSocketStream(new Core.WebSocket(new NetworkStream(clientSocket), false, null, null, true));
            using var reader = new WebSocketStream(new Core.WebSocket(new NetworkStream(serverSocket), true, null, null, true));

            await writer.WriteAsync(Encoding.UTF8.GetBytes("hello, ")).AsTask().Within();
            await writer.WriteAsync(Encoding.UTF8.GetBytes("stream")).AsTask().Within();
            var read = new byte[13];
            // The two writes carry 7 and 6 bytes. ReadExactlyAsync keeps reading until all 13 have
            // arrived, whatever the message boundaries.
            await reader.ReadExactlyAsync(read).AsTask().Within();
            Assert.Equal("hello, stream", Encoding.UTF8.GetString(read));
        }
    }
}
