using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Networking.WebSocket.Core
{
    public class Connector
    {
        // Owner.
        internal readonly IWebSocketClient m_owner;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Connector(IWebSocketClient owner)
        {
            m_owner = owner;
            // Tcms is copied from the owner once. Later changes on either side are not
            // synchronized, and a null owner throws here.
            m_tcms = owner.Tcms;
        }

        /// <summary>
        /// Owner and Tcms stay null with this constructor. Instance settings still take the current
        /// static defaults through their field initializers.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Connector()
        {
        }

        public IWebSocketClient Owner
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_owner; }
        }

        internal string m_tcms;

        public string Tcms
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_tcms; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_tcms = value; }
        }

        // The default support object.
        private static Support s_defaultSupport;
        // The observability object.
        public static Support DefaultSupport
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return s_defaultSupport; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { s_defaultSupport = value; }
        }

        /// <summary>
        /// Captured from the static default when the instance is created. Changing DefaultSupport
        /// later does not affect connectors that already exist.
        /// </summary>
        internal Support m_support = s_defaultSupport;

        public Support Support
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_support; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_support = value; }
        }

        // The URI used to connect to the remote party.
        internal Uri m_uri;
        public Uri Uri
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_uri; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_uri = value; }
        }

        // The stream provided by the concrete sub-class that will be used for wrapping the WebSocket upon establishing the connection with the remote party.
        internal Stream m_stream;
        public Stream Stream
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_stream; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // Any previous stream is disposed before the new one is stored, so assigning null
                // also closes the current stream. Interlocked.Exchange clears the field before
                // Dispose runs.
                if (m_stream != null) Interlocked.Exchange(ref m_stream, null)?.Dispose();
                m_stream = value;
            }
        }

        // The default connect options.
        private static ConnectOptions s_defaultConnectOptions;
        // The options for connecting with remote party.
        // Do NOT set to null.
        public static ConnectOptions DefaultConnectOptions
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return s_defaultConnectOptions; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { s_defaultConnectOptions = value; }
        }

        /// <summary>
        /// Copied from the static default when the instance is created; without a default each
        /// connector gets new options, which DefaultTlsStreamHookAsync and the handshake read.
        /// </summary>
        internal ConnectOptions m_connectOptions = s_defaultConnectOptions ?? new ConnectOptions();

        public ConnectOptions ConnectOptions
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_connectOptions; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_connectOptions = value; }
        }

        // The default stream hook.
        // The hook receives the connector and the incoming transport stream object.
        private static Func<Connector, Stream, Task<Stream>> s_defaultStreamHookAsync = DefaultTlsStreamHookAsync;

        // Controls whether to perform the additional misconfigured TLS check.
        // Default is True.
        internal static bool s_checkSslMisconfiguredEnabled = true;

        /// <summary>
        /// The stream returned by this hook replaces the transport stream for the WebSocket. The
        /// default adds TLS, so a plain connection needs a hook that returns the stream unchanged.
        /// </summary>
        public static Func<Connector, Stream, Task<Stream>> DefaultStreamHookAsync
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return s_defaultStreamHookAsync; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { s_defaultStreamHookAsync = value; }
        }

        /// <summary>
        /// Each instance keeps the hook that was the default at construction time. Later changes to
        /// DefaultStreamHookAsync apply only to new connectors.
        /// </summary>
        internal Func<Connector, Stream, Task<Stream>> m_streamHookAsync = s_defaultStreamHookAsync;

        public Func<Connector, Stream, Task<Stream>> StreamHookAsync
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_streamHookAsync; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_streamHookAsync = value; }
        }

        /// <summary>
        /// This is a process-wide static, so it affects every connector.
        /// </summary>
        public static bool CheckSslMisconfiguredEnabled
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return s_checkSslMisconfiguredEnabled; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { s_checkSslMisconfiguredEnabled = value; }
        }

        // The default stream hook implementation: wraps the transport stream in TLS and authenticates as client.
        public static async Task<Stream> DefaultTlsStreamHookAsync(Connector connector, Stream stream)
        {
            // leaveInnerStreamOpen is false, so disposing the returned SslStream also disposes the
            // transport stream. The connection's own validation callback takes priority; otherwise
            // the process-wide ServicePointManager callback applies, and if both are null the
            // default certificate validation is used.
            SslStream sslStream = new SslStream(stream, false, connector.m_connectOptions.RemoteCertificateValidationCallback ?? ServicePointManager.ServerCertificateValidationCallback);
            // Needs m_connectOptions and m_uri to be set, or this throws NullReferenceException.
            // The URI host is the target name the server certificate is checked against.
            await sslStream.AuthenticateAsClientAsync(connector.m_uri.Host).ConfigureAwait(false);
            return sslStream;
        }

        // Whether to use a zero mask by default.
        private static bool s_defaultUseZeroMask = true;

        /// <summary>
        /// This is process-wide and is read only when a connector is constructed.
        /// </summary>
        public static bool DefaultUseZeroMask
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return s_defaultUseZeroMask; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { s_defaultUseZeroMask = value; }
        }

        // This protected field indicates whether to use "ZERO" mask.
        protected bool m_useZeroMask = s_defaultUseZeroMask;

        public bool UseZeroMask
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_useZeroMask; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_useZeroMask = value; }
        }

        // Allow the caller to disable masking processing on this WebSocket
        protected bool m_disableMasking = false;

        public bool DisableMasking
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_disableMasking; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_disableMasking = value; }
        }

        // The default WebSocket hook.
        // If this one is left as null (default), nothing happens in the hook at all.
        // The hook receives the connector and the established WebSocket object.
        protected static Func<Connector, System.Net.WebSockets.WebSocket, Task<System.Net.WebSockets.WebSocket>> s_defaultWebSocketHookAsync;

        /// <summary>
        /// A null value means no WebSocket hook runs.
        /// </summary>
        public static Func<Connector, System.Net.WebSockets.WebSocket, Task<System.Net.WebSockets.WebSocket>> DefaultWebSocketHookAsync
        {
            get { return s_defaultWebSocketHookAsync; }
            set { s_defaultWebSocketHookAsync = value; }
        }

        /// <summary>
        /// Null unless a default was assigned before construction.
        /// </summary>
        protected Func<Connector, System.Net.WebSockets.WebSocket, Task<System.Net.WebSockets.WebSocket>> m_webSocketHookAsync = s_defaultWebSocketHookAsync;

        public Func<Connector, System.Net.WebSockets.WebSocket, Task<System.Net.WebSockets.WebSocket>> WebSocketHookAsync
        {
            get { return m_webSocketHookAsync; }
            set { m_webSocketHookAsync = value; }
        }
        #region WebSocket

        /// <summary>
        /// disableMasking is nullable and is forwarded as is. Override this method to substitute a
        /// different WebSocket over the final stream.
        /// </summary>
        protected virtual System.Net.WebSockets.WebSocket CreateWebSocket(Stream stream, string subprotocol, bool? disableMasking, bool useZeroMask)
            => new WebSocket(stream, false, subprotocol, disableMasking, useZeroMask);
        #endregion
    }
}
