// Stand-in for the named pipe WebSocket host that NamedPipeConnector connects to; that host is no
// part of this library. It waits for clients on one pipe name, answers each HTTP upgrade with the
// library's own WebSocketHandshake, wraps the pipe in the library's Core.WebSocket and hands the
// connection to a server's IWebSocketListenerHandler (an RpcServer), as the library's listeners do.
namespace Obrotro.Networking.WebSocket.Stubs
{
    using System.IO.Pipes;

    using Obrotro.Networking.WebSocket.Core;
    using Obrotro.Networking.WebSocket.Rpc;

    public sealed class NamedPipeWebSocketHost : IDisposable
    {
        private readonly IWebSocketListenerHandler m_handler;
        private readonly string m_pipeName;
        private readonly CancellationTokenSource m_stop = new CancellationTokenSource();

        public NamedPipeWebSocketHost(IWebSocketListenerHandler handler, string pipeName)
        {
            m_handler = handler;
            m_pipeName = pipeName;
            _ = AcceptPumpAsync();
        }

        public void Dispose() => m_stop.Cancel();

        private async Task AcceptPumpAsync()
        {
            while (!m_stop.IsCancellationRequested)
            {
                var pipe = new NamedPipeServerStream(m_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    await pipe.WaitForConnectionAsync(m_stop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    pipe.Dispose();
                    return;
                }
                _ = Task.Run(() => ServeAsync(pipe));
            }
        }

        private async Task ServeAsync(Stream pipe)
        {
            var request = await WebSocketHandshake.ServerParseRequestAsync(pipe, m_stop.Token).ConfigureAwait(false);
            var url = new Uri("ws://" + request.Host + request.Path);
            var context = new TcpSocketListener.TcpSocketListenerContext(
                new TcpSocketListener.TcpSocketListenerRequest(url, null, null, false, true, request.Headers),
                new TcpSocketListener.TcpSocketListenerResponse("OK", 200));
            var accept = new RpcServerAcceptConnectionEventArgs(context);
            await m_handler.ServerAcceptConnectionAsync(accept).ConfigureAwait(false);
            if (!accept.IsAccepted)
            {
                await WebSocketHandshake.SendPlainTextResponseAsync(pipe, context.Response.StatusCode, accept.RejectMessage ?? "Connection rejected").ConfigureAwait(false);
                return;
            }

            await WebSocketHandshake.ServerAcceptAsync(pipe, request.SecKey, accept.SelectedSubProtocol, m_stop.Token).ConfigureAwait(false);
            var webSocket = new Core.WebSocket(pipe, true, accept.SelectedSubProtocol, null, true);
            await m_handler.HandleNewConnectionAsync(accept, new WebSocketContext(webSocket, url, request.Headers, null, request.SubProtocols, request.Version, request.SecKey, request.Cookies, null, false, true)).ConfigureAwait(false);
        }
    }
}
