namespace Obrotro.Networking.WebSocket.Core
{
    using System;
    using System.IO;
    using System.Net.WebSockets;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// The library's WebSocket over a stream whose HTTP upgrade is done. The framework's managed
    /// WebSocket does the RFC 6455 framing; this class adds the keep-alive that is set up once the
    /// connection runs: an unsolicited pong frame (RFC 6455 5.5.3) every interval, written between
    /// the framework's frames.
    /// </summary>
    public sealed class WebSocket : System.Net.WebSockets.WebSocket
    {
        /// <summary>
        /// UTF-8 without a byte order mark, for the HTTP handshake and text.
        /// </summary>
        public static readonly Encoding TextEncoding = new UTF8Encoding(false);

        public static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

        private readonly FrameStream m_stream;
        private readonly System.Net.WebSockets.WebSocket m_webSocket;
        private readonly byte[] m_pongFrame;
        private Timer m_keepAliveTimer;

        /// <summary>
        /// Wraps an upgraded stream. The framework always masks client frames with a random key,
        /// so disableMasking and useZeroMask do not change the frames it writes.
        /// </summary>
        public WebSocket(Stream stream, bool isServer, string subProtocol, bool? disableMasking, bool useZeroMask)
        {
            m_stream = new FrameStream(stream);
            m_webSocket = CreateFromStream(m_stream, new WebSocketCreationOptions { IsServer = isServer, SubProtocol = subProtocol, KeepAliveInterval = TimeSpan.Zero });
            // A client frame must be masked; with an empty payload the key masks nothing.
            m_pongFrame = isServer ? new byte[] { 0x8A, 0 } : new byte[] { 0x8A, 0x80, 0, 0, 0, 0 };
        }

        public override WebSocketCloseStatus? CloseStatus => m_webSocket.CloseStatus;

        public override string CloseStatusDescription => m_webSocket.CloseStatusDescription;

        public override WebSocketState State => m_webSocket.State;

        public override string SubProtocol => m_webSocket.SubProtocol;

        /// <summary>
        /// Sends a pong every interval until the transport closes; zero turns keep-alive off.
        /// </summary>
        internal void SetKeepAlive(TimeSpan interval, WebSocketTransport transport)
        {
            Interlocked.Exchange(ref m_keepAliveTimer, null)?.Dispose();
            if (interval > TimeSpan.Zero)
                m_keepAliveTimer = new Timer(_ => SendKeepAlive(transport), null, interval, interval);
        }

        public override void Abort()
        {
            Interlocked.Exchange(ref m_keepAliveTimer, null)?.Dispose();
            m_webSocket.Abort();
        }

        public override Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken)
            => m_webSocket.CloseAsync(closeStatus, statusDescription, cancellationToken);

        public override Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken)
            => m_webSocket.CloseOutputAsync(closeStatus, statusDescription, cancellationToken);

        public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken)
            => m_webSocket.ReceiveAsync(buffer, cancellationToken);

        public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
            => m_webSocket.SendAsync(buffer, messageType, endOfMessage, cancellationToken);

        public override void Dispose()
        {
            Interlocked.Exchange(ref m_keepAliveTimer, null)?.Dispose();
            m_webSocket.Dispose();
        }

        private async void SendKeepAlive(WebSocketTransport transport)
        {
            try
            {
                if (transport.IsClosedOrClosing)
                    Interlocked.Exchange(ref m_keepAliveTimer, null)?.Dispose();
                else if (m_webSocket.State == WebSocketState.Open)
                    await m_stream.WriteAsync(m_pongFrame).ConfigureAwait(false);
            }
            catch
            {
                // A broken connection shows up on the transport's next send or receive.
            }
        }

        /// <summary>
        /// Passes reads and writes through to the connection's stream, one write at a time, so
        /// that a keep-alive frame never lands inside a frame of the framework's WebSocket (it
        /// writes each frame with a single write).
        /// </summary>
        private sealed class FrameStream : Stream
        {
            private readonly Stream m_stream;
            private readonly SemaphoreSlim m_writeLock = new SemaphoreSlim(1, 1);

            internal FrameStream(Stream stream)
            {
                m_stream = stream;
            }

            public override bool CanRead => true;

            public override bool CanSeek => false;

            public override bool CanWrite => true;

            public override long Length => throw new NotSupportedException();

            public override long Position
            {
                get => throw new NotSupportedException();
                set => throw new NotSupportedException();
            }

            public override void Flush() => m_stream.Flush();

            public override Task FlushAsync(CancellationToken cancellationToken) => m_stream.FlushAsync(cancellationToken);

            public override int Read(byte[] buffer, int offset, int count) => m_stream.Read(buffer, offset, count);

            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
                => m_stream.ReadAsync(buffer, offset, count, cancellationToken);

            public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
                => m_stream.ReadAsync(buffer, cancellationToken);

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

            public override void SetLength(long value) => throw new NotSupportedException();

            public override void Write(byte[] buffer, int offset, int count)
                => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
                => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

            public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
            {
                await m_writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    await m_stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    m_writeLock.Release();
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                    m_stream.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
