/*
 * Opens a client WebSocket connection over a named pipe, or over a stream already set on the
 * connector, runs the HTTP upgrade handshake on it and wraps the result in a WebSocket.
 * ConnectAsync reads the Uri held in fields from Connector, decides TLS from the original scheme
 * through the IsTls predicate, maps ws and wss to http and https, and builds the pipe name from
 * that scheme, the port if it is not the default, and the path. It connects with the connector's
 * impersonation level, may pass the stream through the stream hook, then sends the upgrade
 * request. Static defaults are copied into each instance when it is created, so changing them
 * later only affects connectors created afterwards.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.WebSockets;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Networking.WebSocket.Core
{
    public class NamedPipeConnector : Connector
    {
        public static TokenImpersonationLevel DefaultImpersonationLevel
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => s_defaultImpersonationLevel;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => s_defaultImpersonationLevel = value;
        }
        private static TokenImpersonationLevel s_defaultImpersonationLevel;
        /// <summary>
        /// Takes the static default at construction time; later changes to
        /// DefaultImpersonationLevel do not reach this instance.
        /// </summary>
        private TokenImpersonationLevel m_impersonationLevel = s_defaultImpersonationLevel;
        public TokenImpersonationLevel ImpersonationLevel
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_impersonationLevel;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => m_impersonationLevel = value;
        }

        private Predicate<string> m_isTls = DefaultIsTls;
        public Predicate<string> IsTls
        {
            get => m_isTls;
            // Assigning null falls back to the current DefaultIsTls instead of storing null, so
            // ConnectAsync can always call the predicate.
            set => m_isTls = value ?? DefaultIsTls;
        }

        /// <summary>
        /// Matches case-insensitively, so "WSS" and "Pipes" count as TLS while "ws", "pipe" and
        /// "http" do not.
        /// </summary>
        public static Predicate<string> DefaultIsTls { get; set; } = scheme => scheme.Equals("pipes", StringComparison.OrdinalIgnoreCase)
                                                                               || scheme.Equals("wss", StringComparison.OrdinalIgnoreCase)
                                                                               || scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

        public static bool DefaultDisableMasking
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => s_defaultDisableMasking;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => s_defaultDisableMasking = value;
        }
        /// <summary>
        /// Masking starts disabled for every connector unless this static is changed before the
        /// connector is constructed.
        /// </summary>
        private static bool s_defaultDisableMasking = true;

        /// <summary>
        /// Both constructors copy the static masking default into the instance field that
        /// CreateWebSocket later receives.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public NamedPipeConnector(IWebSocketClient owner) : base(owner) => m_disableMasking = s_defaultDisableMasking;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public NamedPipeConnector() => m_disableMasking = s_defaultDisableMasking;

        public async Task<System.Net.WebSockets.WebSocket> ConnectAsync(CancellationToken timeoutToken)
        {
            try
            {
                // Both ways need the Uri, so it is checked before its scheme is read.
                if (m_uri == null)
                    throw new InvalidOperationException(m_stream != null
                        ? "Uri will be used for composing the websocket http handshake therefore it must be specified when Stream is provided."
                        : "Either Uri or Stream must be specified.");

                var scheme = m_uri.Scheme;
                var isSsl = m_isTls(scheme); // Need to check before changing the scheme from wss => http below.

                // Handshake is over http, so set up the http scheme accordingly.
                if (m_uri.Scheme.Equals("ws", StringComparison.OrdinalIgnoreCase))
                    scheme = Uri.UriSchemeHttp;
                else if (m_uri.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase))
                    scheme = Uri.UriSchemeHttps;

                WebSocketHandshake.ServerResponse serverResponse;
                if (m_stream == null)
                {
                    var pipeName = (m_uri.IsDefaultPort
                                   ? scheme + "/" + m_uri.AbsolutePath.Substring(1).Trim('/')
                                   : $"{scheme}/{m_uri.Port}/{m_uri.AbsolutePath.Substring(1).Trim('/')}");
                    // Outside Windows a pipe name must be a valid file name, so '/' cannot stay in it.
                    if (!OperatingSystem.IsWindows())
                        pipeName = pipeName.Replace('/', '_');

                    //create named pipe and connect by name                    
                    var pipe = new NamedPipeClientStream(m_uri.Host, pipeName, PipeDirection.InOut, PipeOptions.WriteThrough | PipeOptions.Asynchronous, m_impersonationLevel);
                    // Waits until a server pipe with this name accepts the connection or the token
                    // is cancelled.
                    await pipe.ConnectAsync(timeoutToken).ConfigureAwait(false);
                    m_stream = pipe;
                }

                // If Hook set
                if (m_streamHookAsync != null)
                {
                    // A custom hook always runs; the default hook only runs when the original
                    // scheme passed the TLS test.
                    if (m_streamHookAsync != DefaultStreamHookAsync || m_uri == null || isSsl)
                        m_stream = await m_streamHookAsync(this, m_stream).ConfigureAwait(false);
                }

                //http handshake
                serverResponse = await WebSocketHandshake.ClientRequestUpgradeAsync(m_stream, m_uri, m_connectOptions.SubProtocols, m_connectOptions.Headers, timeoutToken).ConfigureAwait(false);
                // A failed upgrade turns the HTTP status into a WebException nested in a
                // WebSocketException, and the rejection message is the response body if there is
                // one, otherwise the status description.
                if (!serverResponse.Success)
                {
                    var webSocketException = new WebSocketException("Unable to connect to the remote server", new WebException($"The remote server returned an error: ({serverResponse.Status}) {serverResponse.StatusDescription}"));
                    throw new ConnectionRejectedException(serverResponse.Body ?? serverResponse.StatusDescription, webSocketException);
                }

                // The subprotocol the server selected in its response becomes the WebSocket's
                // subprotocol.
                return CreateWebSocket(m_stream, serverResponse.SelectedSubProtocol, m_disableMasking, m_useZeroMask);
            }
            catch
            {
                if (m_stream != null)
                {
                    try
                    {
                        // The field is passed by reference to AddAndNull on the shared
                        // StaticDeferredDisposer instance.
                        StaticDeferredDisposer.Instance.AddAndNull(ref m_stream);
                    }
                    catch
                    {
                        // ignore exceptions when closing the faulted stream, propagate original exceptions
                    }
                }
                // A bare throw rethrows the original exception with its stack trace after the
                // stream cleanup.
                throw;
            }
        }
    }
}
