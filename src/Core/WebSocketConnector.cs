/*
 * Opens a client WebSocket over one of two transports and returns it. ConnectAsync takes the
 * framework ClientWebSocket path only when PreferDotNet is set and no Socket, Stream or ProxyArgs
 * was supplied. Otherwise ConnectCustomAsync builds a stream itself, from a supplied Socket or
 * Stream, directly over TCP, through an HTTP CONNECT tunnel or through a SOCKS5 proxy, then runs
 * the upgrade handshake and wraps the stream with CreateWebSocket. Static defaults are copied into
 * each instance when it is built, so later changes to them reach only new connectors. On failure,
 * both paths hand the half-built objects to StaticDeferredDisposer and rethrow.
 */
namespace Obrotro.Networking.WebSocket.Core;

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Obrotro.Diagnostics.Tracing;
using Tracing;
using Rpc;

/// <summary>
///   <para>
///     Provides a websocket connector that establishes client websocket connections.
///   </para>
/// </summary>
public class WebSocketConnector : Connector
{
    /// <summary>
    /// Process-wide default for PreferDotNet. Only the field initializer below reads it, so
    /// changing it affects connectors built afterwards.
    /// </summary>
    static bool s_defaultPreferDotNet;
    /// <summary>
    /// Process-wide default that both constructors copy into m_disableMasking.
    /// </summary>
    static bool s_defaultDisableMasking;

    bool m_preferDotNet = s_defaultPreferDotNet;

    /// <summary>
    /// Socket used by the custom path. It is either supplied by the caller or created during
    /// ConnectCustomAsync, and it is wrapped by a NetworkStream that owns it.
    /// </summary>
    Socket m_socket;
    /// <summary>
    /// Decides from a URI scheme whether the default stream hook must run. It starts as the
    /// DefaultIsTls value current at construction.
    /// </summary>
    Predicate<string> m_isTls = DefaultIsTls;

    Uri m_proxyUri;
    /// <summary>
    /// Proxy arguments held as a SecureString. Socks5Handshake consumes them, and every
    /// ConnectCustomAsync attempt disposes them at its end.
    /// </summary>
    SecureString m_proxyArgs;

    /// <summary>
    /// Captures the static default hook at construction, so later changes to
    /// DefaultProxyStreamHookAsync don't reach existing instances.
    /// </summary>
    Func<WebSocketConnector, Stream, Task<Stream>> m_proxyStreamHookAsync = s_defaultProxyStreamHookAsync;

    #region Constructors

    /// <summary>
    /// Both constructors take the masking setting from DefaultDisableMasking at the moment of
    /// construction.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public WebSocketConnector(IWebSocketClient owner) : base(owner) =>
        m_disableMasking = s_defaultDisableMasking;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public WebSocketConnector() =>
        m_disableMasking = s_defaultDisableMasking;

    #endregion

    #region Properties

    public static bool DefaultPreferDotNet
    {
        get => s_defaultPreferDotNet;
        set => s_defaultPreferDotNet = value;
    }

    public bool PreferDotNet
    {
        get => m_preferDotNet;
        set => m_preferDotNet = value;
    }

    public Socket Socket
    {
        get => m_socket;
        // The previous socket is taken out with Interlocked.Exchange and disposed before the new
        // one is stored, so assigning a socket ends the old one.
        set
        {
            if (m_socket != null)
            {
                Interlocked.Exchange(ref m_socket, null)?.Dispose();
            }

            m_socket = value;
        }
    }

    public Uri ProxyUri
    {
        get => m_proxyUri;
        set => m_proxyUri = value;
    }

    public SecureString ProxyArgs
    {
        get => m_proxyArgs;
        // The old value is disposed first. A null or empty value leaves the field null, so
        // ProxyArgs reads back null rather than an empty SecureString.
        set
        {
            if (m_proxyArgs != null)
            {
                Interlocked.Exchange(ref m_proxyArgs, null)?.Dispose();
            }

            if (value?.Length > 0)
            {
                m_proxyArgs = value;
            }
        }
    }

    public unsafe string ProxyArgsUnsecureString
    {
        // Returns the stored arguments as plain text through ToUnsecureString, or null when none
        // are stored.
        get => m_proxyArgs?.ToUnsecureString();
        set
        {
            if (m_proxyArgs != null)
            {
                Interlocked.Exchange(ref m_proxyArgs, null)?.Dispose();
            }

            // Null, empty or whitespace input only clears the field. Otherwise the characters are
            // pinned and copied into a new SecureString; for example, "StaTicket=abc" stores 13
            // characters.
            if (!string.IsNullOrWhiteSpace(value))
            {
                fixed (char* c = value) m_proxyArgs = new SecureString(c, value.Length);
            }
        }
    }

    /// <summary>
    /// Matches wss or https regardless of case. Any other scheme, including ws and http, counts as
    /// plain.
    /// </summary>
    public static Predicate<string> DefaultIsTls { get; set; } = scheme =>
        scheme.Equals("wss", StringComparison.OrdinalIgnoreCase) ||
        scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

    public Predicate<string> IsTls
    {
        get => m_isTls;
        // Assigning null restores the DefaultIsTls current at that moment, so m_isTls can be
        // invoked without a null check.
        set => m_isTls = value ?? DefaultIsTls;
    }

    public static Func<WebSocketConnector, Stream, Task<Stream>> DefaultProxyStreamHookAsync
    {
        get => s_defaultProxyStreamHookAsync;
        set => s_defaultProxyStreamHookAsync = value;
    }
    /// <summary>
    /// Starts as DefaultProxyTlsStreamHookAsync. ConnectCustomAsync compares an instance's hook
    /// with the current value of this default to decide whether it runs for plain socks5.
    /// </summary>
    static Func<WebSocketConnector, Stream, Task<Stream>> s_defaultProxyStreamHookAsync = DefaultProxyTlsStreamHookAsync;

    public Func<WebSocketConnector, Stream, Task<Stream>> ProxyStreamHookAsync
    {
        get => m_proxyStreamHookAsync;
        set => m_proxyStreamHookAsync = value;
    }
    /// <summary>
    /// Wraps the proxy connection in TLS and authenticates as a client against ProxyUri's host
    /// name. Certificate validation uses the process-wide ServicePointManager callback. Because
    /// leaveInnerStreamOpen is false, disposing the returned SslStream also disposes the inner
    /// stream.
    /// </summary>
    public static async Task<Stream> DefaultProxyTlsStreamHookAsync(WebSocketConnector connector, Stream stream)
    {
        var sslStream = new SslStream(stream, false, ServicePointManager.ServerCertificateValidationCallback);

        await sslStream.AuthenticateAsClientAsync(connector.m_proxyUri.Host).ConfigureAwait(false);

        return sslStream;
    }

    public static bool DefaultDisableMasking
    {
        get => s_defaultDisableMasking;
        set => s_defaultDisableMasking = value;
    }
    #endregion

    #region Methods

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Task<System.Net.WebSockets.WebSocket> ConnectAsync(CancellationToken timeoutToken)
    {
        // The framework path is used only when it is preferred and nothing is preset that it can't
        // use. A supplied Socket, Stream or ProxyArgs each forces the custom path; for example,
        // PreferDotNet with ProxyArgs set goes to ConnectCustomAsync.
        var dotNet = m_preferDotNet;
        if (dotNet)
        {
            if (m_socket != null) dotNet = false;
            if (m_stream != null) dotNet = false;
            if (m_proxyArgs != null) dotNet = false;
        }

        if (dotNet)
        {
            // ConnectAsync is not async, so these precondition errors are thrown directly to the
            // caller rather than through the returned task.
            if (m_owner == null)
                throw new InvalidOperationException(
                    $"{nameof(Owner)} is required for dotNet transport creation.");

            if (m_connectOptions == null)
                throw new InvalidOperationException(
                    $"{nameof(ConnectOptions)} is required for dotNet transport creation.");

            // Four variants follow: RPC or plain, each with or without the WebSocket hook. RPC
            // uses the options' BytesEnabled, or RpcOptions.DefaultBytesEnabled when that is
            // unset.
            if (m_owner.IsRpc)
            {
                if (m_webSocketHookAsync == null)
                    return ConnectDotNetRpcSteAsync(
                        m_owner, m_support, m_tcms,
                        m_uri, m_connectOptions,
                        m_connectOptions.BytesEnabled ?? RpcOptions.DefaultBytesEnabled,
                        timeoutToken);
                else
                    return HookedConnectDotNetRpcSteAsync(
                        m_owner, m_support, m_tcms,
                        m_uri, m_connectOptions,
                        m_connectOptions.BytesEnabled ?? RpcOptions.DefaultBytesEnabled,
                        timeoutToken);
            }
            else
            {
                if (m_webSocketHookAsync == null)
                    return ConnectDotNetSteAsync(
                        m_owner, m_support, m_tcms,
                        m_uri, m_connectOptions,
                        timeoutToken);
                else
                    return HookedConnectDotNetSteAsync(
                        m_owner, m_support, m_tcms,
                        m_uri, m_connectOptions,
                        timeoutToken);
            }
        }

        // Reached when PreferDotNet is false or when a preset Socket, Stream or ProxyArgs overrode
        // it.
        return ConnectCustomAsync(timeoutToken);
    }

    /// <summary>
    /// Connects through the RPC framework path, then passes the open socket to m_webSocketHookAsync
    /// and returns whatever the hook returns in its place.
    /// </summary>
    private async Task<System.Net.WebSockets.WebSocket> HookedConnectDotNetRpcSteAsync(
        IWebSocketClient owner, Support support, string tcms,
        Uri uri, ConnectOptions connectOptions,
        Boolean bytesEnabled,
        CancellationToken timeoutToken)
    {
        var webSocket = await ConnectDotNetRpcSteAsync(owner, support, tcms, uri, connectOptions, bytesEnabled, timeoutToken)
            .ConfigureAwait(false);
        return await m_webSocketHookAsync(this, webSocket).ConfigureAwait(false);
    }

    /// <summary>
    /// Same as the hooked RPC variant, but it connects through ConnectDotNetSteAsync.
    /// </summary>
    private async Task<System.Net.WebSockets.WebSocket> HookedConnectDotNetSteAsync(
        IWebSocketClient owner, Support support, string tcms,
        Uri uri, ConnectOptions connectOptions,
        CancellationToken timeoutToken)
    {
        var webSocket = await ConnectDotNetSteAsync(owner, support, tcms, uri, connectOptions, timeoutToken)
            .ConfigureAwait(false);
        return await m_webSocketHookAsync(this, webSocket).ConfigureAwait(false);
    }

    /// <summary>
    /// Configures a ClientWebSocket for RPC, connects it and returns it open. When options are
    /// given, SealSubProtocols(bytesEnabled) runs before Apply, so the sub-protocol list is final
    /// when Apply copies it onto the socket.
    /// </summary>
    internal static async Task<System.Net.WebSockets.WebSocket> ConnectDotNetRpcSteAsync(
        IWebSocketClient owner, Support support, string tcms,
        Uri uri, ConnectOptions connectOptions,
        bool bytesEnabled,
        CancellationToken timeoutToken)
    {
        var webSocket = new ClientWebSocket();

        webSocket.Options.KeepAliveInterval = owner.ClientKeepAliveInterval;

        if (connectOptions != null)
        {
            connectOptions.SealSubProtocols(bytesEnabled);

            connectOptions.Apply(webSocket);
        }
        else
        {
            // Without options the sub-protocols are added directly. When bytes are enabled,
            // RpcPlusBytes is added ahead of Rpc so it is offered first.
            if (bytesEnabled) webSocket.Options.AddSubProtocol("RpcPlusBytes");

            webSocket.Options.AddSubProtocol("Rpc");
        }

        // if the connecter does not specify a proxy, 
        // and the DefaultWebProxy has been overridden,
        // set the .NET client websocket to use the new DefaultWebProxy
        if (connectOptions?.Proxy == null &&
            webSocket.Options.Proxy != WebRequest.DefaultWebProxy)
        {
            webSocket.Options.Proxy = WebRequest.DefaultWebProxy;
        }

        // CheckSslMisconfigured installs a logging certificate callback on the options before the
        // connect. It returns null, which the using statement accepts, so nothing is disposed when
        // the block ends.
        using (s_checkSslMisconfiguredEnabled
            ? CheckSslMisconfigured(uri, webSocket.Options, support, tcms)
            : null)
        {
            try
            {
                await webSocket.ConnectAsync(uri, timeoutToken).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                // The failed socket goes to StaticDeferredDisposer rather than being disposed
                // inline.
                StaticDeferredDisposer.Instance.Add(webSocket);

                if (connectOptions != null && connectOptions.TraceExceptions) 
                    Log.Rpc.TraceError(ITC.Add(), 
                        "WebSocketConnector.ConnectDotNetSteAsync - Error: {0}",
                        error);

                // CheckConnectionRejectedException may replace the error with a
                // ConnectionRejectedException that carries the server's response. If it returns,
                // the proxy check only logs, and throw; rethrows the original error with its stack
                // trace.
                if (error is WebSocketException webSocketException)
                {
                    CheckConnectionRejectedException(webSocketException);
                    CheckWebProxyMisconfigured(uri,
                        webSocket.Options.Proxy, webSocketException, support, tcms);
                }

                throw;
            }
        }

        return webSocket;
    }

    /// <summary>
    /// Same flow as ConnectDotNetRpcSteAsync but with no sub-protocol setup. Only the keep-alive
    /// interval and any options are applied before connecting.
    /// </summary>
    internal static async Task<System.Net.WebSockets.WebSocket> ConnectDotNetSteAsync(
        IWebSocketClient owner, Support support, string tcms,
        Uri uri, ConnectOptions connectOptions,
        CancellationToken timeoutToken)
    {
        var webSocket = new ClientWebSocket();

        webSocket.Options.KeepAliveInterval = owner.ClientKeepAliveInterval;

        connectOptions?.Apply(webSocket);

        // if the connecter does not specify a proxy, 
        // and the DefaultWebProxy has been overridden,
        // set the .NET client websocket to use the new DefaultWebProxy
        if (connectOptions?.Proxy == null &&
            webSocket.Options.Proxy != WebRequest.DefaultWebProxy)
        {
            webSocket.Options.Proxy = WebRequest.DefaultWebProxy;
        }

        using (s_checkSslMisconfiguredEnabled
            ? CheckSslMisconfigured(uri, webSocket.Options, support, tcms) 
            : null)
        {
            try
            {
                await webSocket.ConnectAsync(uri, timeoutToken).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                StaticDeferredDisposer.Instance.Add(webSocket);

                if (connectOptions != null && connectOptions.TraceExceptions)
                    Log.Rpc.TraceError(ITC.Add(), 
                        "WebSocketConnector.ConnectDotNetSteAsync - Error: {0}",
                        error);

                if (error is WebSocketException webSocketException)
                {
                    CheckConnectionRejectedException(webSocketException);
                    CheckWebProxyMisconfigured(uri,
                        webSocket.Options.Proxy, webSocketException, support, tcms);
                }

                throw;
            }
        }

        return webSocket;
    }

    /// <summary>
    /// Turns a refused handshake into ConnectionRejectedException when the WebSocketException wraps
    /// a WebException holding an HttpWebResponse. The response body, read as UTF-8, becomes the
    /// message; the status description is used when there is no response stream. In every other
    /// case it returns, and the caller's rethrow keeps the original error.
    /// </summary>
    public static void CheckConnectionRejectedException(
        WebSocketException webSocketException)
    {
        if (webSocketException.InnerException is WebException webException &&
            webException.Response is HttpWebResponse webResponse)
        {
            string content = null;

            using (var responseStream = webResponse.GetResponseStream())
            {
                if (responseStream != null)
                {
                    using (var reader = new StreamReader(responseStream, Encoding.UTF8))
                    {
                        content = reader.ReadToEnd();
                    }
                }
            }

            throw new ConnectionRejectedException(
                content ?? webResponse.StatusDescription,
                webSocketException);
        }
    }

    /// <summary>
    /// Replaces the options' certificate callback with a wrapper around the existing one. It falls
    /// back to ServicePointManager's callback when the options have none, and it logs an
    /// SslValidationFailed event whenever validation fails.
    /// </summary>
    public static IDisposable CheckSslMisconfigured(Uri uri, 
        ClientWebSocketOptions clientWebSocketOptions,
        Support support,
        string tcms = null)
    {
        var userCallback = 
            clientWebSocketOptions.RemoteCertificateValidationCallback ?? 
            ServicePointManager.ServerCertificateValidationCallback;

        clientWebSocketOptions.RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
        {
            try
            {
                // The wrapped callback receives the boolean false as its sender. With no callback
                // at all, only SslPolicyErrors.None is accepted.
                var result = 
                    userCallback != null ? 
                    userCallback(false, certificate, chain, sslPolicyErrors) : // if a user supplied one is available use it
                    (sslPolicyErrors == SslPolicyErrors.None); // default is None means ok

                if (!result)
                {
                    // Double blank lines in the certificate's text are collapsed to single ones
                    // before logging.
                    support.TraceError(Log.Rpc, ITC.Add().Add("*Event").Add("EventName", "SslValidationFailed"),
                        "WebSocket.SslValidationFailed : Failure connecting to '{0}' " +
                        "due to SSL validation error '{1}' Server certificate: \n{2}",
                        uri, sslPolicyErrors,
                        certificate.ToString(false).Replace(Environment.NewLine + Environment.NewLine, Environment.NewLine));
                }

                return result;
            }
            catch (Exception error)
            {
                // A failure of the error logging itself is swallowed, so the validation callback
                // never throws.
                try
                {
                    Log.Core.TraceError(ITC.Add(),
                        "WebSocketConnector.CheckSslMisconfigured - Error: {0}",
                        error);
                }
                catch
                {
                    ;
                }
            }

            // Reached only when the user callback or the failure logging threw. The connection is
            // then judged solely on whether there were no policy errors.
            return sslPolicyErrors == SslPolicyErrors.None;
        };

        return null;
    }

    /// <summary>
    /// Logs a WebProxyMisconfigured event when a connection failed while a proxy was actually in
    /// use for the target. It returns silently when no proxy is given, when GetProxy is unsupported
    /// or returns null, or when the proxy URI matches the target's scheme and host, which is taken
    /// to mean a direct connection. Its own errors are logged and swallowed.
    /// </summary>
    public static void CheckWebProxyMisconfigured(Uri uri, IWebProxy webProxy, Exception exception,
        Support support, string tcms = null)
    {
        if (webProxy == null)
            return;

        try
        {
            var proxyTestUriBuilder = new UriBuilder(uri);

            // The proxy is asked about the target's http form: ws becomes http, wss becomes https,
            // and other schemes are kept.
            if (uri.Scheme == "ws")
                proxyTestUriBuilder.Scheme = Uri.UriSchemeHttp;
            else if (uri.Scheme == "wss")
                proxyTestUriBuilder.Scheme = Uri.UriSchemeHttps;

            Uri proxyUri = null;

            try
            { 
                proxyUri = webProxy.GetProxy(proxyTestUriBuilder.Uri); 
            } 
            catch (NotSupportedException)
            {
                ; 
            }

            if (proxyUri == null)
                return;

            if (proxyUri.Scheme != proxyTestUriBuilder.Scheme || proxyUri.Host != proxyTestUriBuilder.Host)
            {
                var baseException = exception.GetBaseException();

                var extra = string.Empty;
                // Extra hints are added for two base errors: a SocketException with
                // AddressNotAvailable, and a WebException with NameResolutionFailure.
                if (baseException is SocketException socketException &&
                    socketException.SocketErrorCode == SocketError.AddressNotAvailable)
                    extra = "\n[WebProxy is MISCONFIGURED]";
                else if (baseException is WebException webException &&
                    webException.Status == WebExceptionStatus.NameResolutionFailure)
                    extra = " \n[WebProxy is MISCONFIGURED or missing in DNS]";

                support.TraceError(Log.Rpc, ITC.Add().Add("*Event").Add("EventName", "WebProxyMisconfigured"),
                    "WebSocket.WebProxyMisconfigured : Failed to connect to '{0}' via configured WebProxy '{1}'. " +
                    "\nError: {2}{3}",
                    uri, proxyUri, baseException.Message, extra);
            }
        }
        catch (Exception error)
        {
            try
            {
                Log.Core.TraceError(ITC.Add(), 
                    "WebSocketConnector.CheckWebProxyMisconfigured - Error: {0}",
                    error);
            }
            catch
            {
                ;
            }
        }
    }

    /// <summary>
    /// Builds the transport itself and performs the WebSocket upgrade over it. One source is used:
    /// a supplied Stream (which needs Uri and forbids Socket), a supplied Socket, or a new TCP
    /// connection to Uri. That connection is direct, tunnelled with HTTP CONNECT via
    /// ConnectOptions.Proxy, or made through a SOCKS5 proxy at ProxyUri. The stream hook, the
    /// handshake and CreateWebSocket then run in that order.
    /// </summary>
    protected async Task<System.Net.WebSockets.WebSocket> ConnectCustomAsync(CancellationToken timeoutToken)
    {
        /* According to the spec, the upgrade header MUST be checked for 'websocket' when starting from HTTP:
     
            1.  An HTTP/1.1 or higher GET request, including a "Request-URI"
                [RFC2616] that should be interpreted as a /resource name/
                defined in Section 3 (or an absolute HTTP/HTTPS URI containing
                the /resource name/).

            2.  A |Host| header field containing the server's authority.

            3.  An |Upgrade| header field containing the value "websocket",
                treated as an ASCII case-insensitive value.

            4.  A |Connection| header field that includes the token "Upgrade",
                treated as an ASCII case-insensitive value.

            5.  A |Sec-WebSocket-Key| header field with a base64-encoded (see
                    Section 4 of [RFC4648]) value that, when decoded, is 16 bytes in
                    length.

            6.  A |Sec-WebSocket-Version| header field, with a value of 13.

            7.  Optionally, an |Origin| header field.  This header field is sent
                by all browser clients.  A connection attempt lacking this
                header field SHOULD NOT be interpreted as if it had been sent by
                a browser client.

            8.  Optionally, a |Sec-WebSocket-Protocol| header field, with a list
                of values indicating which protocols the client would like to
                speak, ordered by preference.

            9.  Optionally, a |Sec-WebSocket-Extensions| header field, with a
                list of values indicating which extensions the client would like
                to speak.  The interpretation of this header field is discussed
                in Section 9.1.

            10. Optionally, other header fields, such as those used to send
                cookies or request authentication to a server.  Unknown header
                fields are ignored, as per [RFC2616].
        */

        try
        {
            // validity checks
            if (m_proxyArgs != null && m_proxyUri == null)
                throw new InvalidOperationException("ProxyUri is required when ProxyArgs is set.");

            // A supplied Stream is used as it is. Uri must be set because the handshake is
            // composed from it.
            if (m_stream != null)
            {
                if (m_uri == null)
                    throw new InvalidOperationException($"{nameof(Uri)} will be used for composing the websocket http handshake therefore it must be specified when {nameof(Stream)} is provided.");

                if (m_socket != null)
                    throw new InvalidOperationException($"{nameof(Socket)} must be null when {nameof(Stream)} is provided.");
            }
            else if (m_socket != null)
            {
                // Pickup the stream and peer URI from the socket
                m_stream = new NetworkStream(m_socket, true);

                if (m_uri == null)
                {
                    var endpoint = (IPEndPoint)m_socket.RemoteEndPoint;
                    // Without a Uri, a ws URI is built from the socket's remote endpoint so the
                    // handshake still has a Host and a path. The end point's own text brackets an
                    // IPv6 address.
                    m_uri = new Uri($"ws://{endpoint}");
                }
            }
            else if (m_uri != null)
            {
                // An HTTP proxy from ConnectOptions is tunnelled with a CONNECT request sent over a
                // raw connection to the proxy, which then carries the WebSocket.
                if (m_connectOptions.Proxy != null)
                {
                    // The proxy is chosen for the http or https form of the target, mapping wss to
                    // https and anything else to http.
                    var uriBuilder = new UriBuilder(m_uri)
                    {
                        Scheme = m_uri.Scheme == "wss" ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
                    };
                    // The host and port that GetProxy returns for the http(s) form of the target
                    // are where the TCP connection is made.
                    var proxyUri = m_connectOptions.Proxy.GetProxy(uriBuilder.Uri);

                    // The socket is stored in the field before connecting, so the catch block can
                    // hand it off if the connect or the tunnel fails.
                    m_socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                    await m_socket.ConnectAsync(proxyUri.Host, proxyUri.Port, timeoutToken).ConfigureAwait(false);
                    m_stream = new NetworkStream(m_socket, true);

                    var target = m_uri.Host + ":" + m_uri.Port;
                    var request = Encoding.ASCII.GetBytes("CONNECT " + target + " HTTP/1.1\r\nHost: " + target + "\r\n\r\n");
                    await m_stream.WriteAsync(request, 0, request.Length, timeoutToken).ConfigureAwait(false);

                    // The status is the second word of the proxy's status line.
                    var proxyResponse = await WebSocketHandshake.ReadHttpAsync(m_stream, timeoutToken, initialRead: 16).ConfigureAwait(false);
                    // For example, "HTTP/1.1 200 Connection established" yields 200 and the tunnel
                    // is kept. "HTTP/1.1 407 ..." yields 407, and the error names
                    // ProxyAuthenticationRequired.
                    var statusCode = int.Parse(proxyResponse.Split(' ')[1]);
                    if (statusCode < 200 || statusCode > 299)
                    {
                        throw new InvalidOperationException(
                            $"Proxy connection failed with status code: {(HttpStatusCode)statusCode}");
                    }
                }
                else
                {
                    // Create a TcpClient and connect
                    using (var client = new TcpClient())
                    {
                        if (m_proxyUri != null)
                        {
                            // A socks5s proxy connection is TLS-wrapped by the proxy stream hook.
                            // Plain socks5 gets the hook only when it is a custom one.
                            bool isSocks5s = m_proxyUri.Scheme.Equals("socks5s", StringComparison.OrdinalIgnoreCase);
                            if (m_proxyUri.Port == -1)
                            {
                                // if unspecified, select default proxy port based on protocol
                                var builder = new UriBuilder(m_proxyUri)
                                {
                                    Port = isSocks5s ? 443 : 80,
                                };

                                m_proxyUri = builder.Uri;
                            }

                            await client.ConnectAsync(m_proxyUri.Host, m_proxyUri.Port).ConfigureAwait(false);

                            // The TcpClient's socket is taken over and owned by the stream created
                            // next. The client's Client is cleared before the using block ends, so
                            // disposing the client leaves this socket open.
                            m_socket = client.Client;

                            // Create a SOCK5/SOCKS5s stream
                            m_stream = new NetworkStream(m_socket, true);

                            // The default TLS hook runs only for socks5s, while a hook that
                            // differs from the current DefaultProxyStreamHookAsync runs for either
                            // scheme. The test is delegate equality.
                            if (m_proxyStreamHookAsync != null &&
                                (m_proxyStreamHookAsync != DefaultProxyStreamHookAsync || isSocks5s))
                            {
                                m_stream = await m_proxyStreamHookAsync(this, m_stream).ConfigureAwait(false);
                            }

                            // Perform the SOCKS requests
                            if (isSocks5s || m_proxyUri.Scheme.Equals("socks5", StringComparison.OrdinalIgnoreCase))
                            {
                                await Socks5Handshake(m_stream, timeoutToken).ConfigureAwait(false);
                            }
                            else
                            {
                                throw new InvalidOperationException("Proxy scheme '" + m_proxyUri.Scheme + "' is not supported. Must be one of ['socks5', 'socks5s']");
                            }
                        }
                        else
                        {
                            // Without any proxy, the TCP connection goes straight to the URI's
                            // host and port.
                            await client.ConnectAsync(m_uri.Host, m_uri.Port).ConfigureAwait(false);

                            m_socket = client.Client;

                            // Create a regular stream
                            m_stream = new NetworkStream(m_socket, true);
                        }

                        // Disown the client since we want the socket to stay around
                        client.Client = null;
                    }
                }
            }
            else
            {
                // With no Uri, Stream or Socket there is nothing to connect to.
                throw new InvalidOperationException($"Either {nameof(Uri)}, {nameof(Stream)} or {nameof(Socket)} must be specified.");
            }

            // Do we need a stream hook?
            if (m_streamHookAsync != null &&
                (m_streamHookAsync != DefaultStreamHookAsync || m_uri == null || m_isTls(m_uri.Scheme)))
            {
                m_stream = await m_streamHookAsync(this, m_stream).ConfigureAwait(false);
            }

            // Handshake as a client initiated websocket
            var response = await WebSocketHandshake.ClientRequestUpgradeAsync(
                    m_stream, m_uri,
                    m_connectOptions.SubProtocols, m_connectOptions.Headers,
                    timeoutToken)
                .ConfigureAwait(false);

            // A refused upgrade is reported in the same shape the framework path produces: a
            // ConnectionRejectedException around a WebSocketException whose inner WebException
            // carries the status. The message is the response body when present, otherwise the
            // status description.
            if (!response.Success)
            {
                var innerError = new System.Net.WebException(
                    $"The remote server returned an error: ({response.Status}) {response.StatusDescription}");

                var xe = new System.Net.WebSockets.WebSocketException(
                    "Unable to connect to the remote server",
                   innerError);

                throw new ConnectionRejectedException(
                    response.Body ?? response.StatusDescription,
                    xe);
            }
            else
            {
                // Finally create the websocket
                if (m_webSocketHookAsync != null)
                {
                    // CreateWebSocket wraps the upgraded stream with the negotiated sub-protocol
                    // and the masking settings. The hook may return a different WebSocket, and
                    // that is what the caller receives.
                    return await m_webSocketHookAsync(
                        this,
                        CreateWebSocket(m_stream, response.SelectedSubProtocol, m_disableMasking, m_useZeroMask));
                }
                else
                {
                    return CreateWebSocket(m_stream, response.SelectedSubProtocol, m_disableMasking, m_useZeroMask);
                }
            }
        }
        catch
        {
            // On any failure the stream, then the socket, is handed to StaticDeferredDisposer by
            // reference. Errors from that hand-off are swallowed, so throw; rethrows the original
            // exception.
            if (m_stream != null)
            {
                try
                {
                    StaticDeferredDisposer.Instance.AddAndNull(ref m_stream);
                }
                catch
                {
                    ;
                }
            }

            if (m_socket != null)
            {
                try
                {
                    StaticDeferredDisposer.Instance.AddAndNull(ref m_socket);
                }
                catch
                {
                    ;
                }
            }

            throw;
        }
        finally
        {
            // Runs on both success and failure, so the proxy arguments never outlive one attempt.
            // Socks5Handshake may already have cleared them.
            if (m_proxyArgs != null)
            {
                Interlocked.Exchange(ref m_proxyArgs, null)?.Dispose();
            }
        }
    }

    /// <summary>
    /// Performs the SOCKS5 greeting and CONNECT over the stream. The destination domain name is the
    /// text of ProxyArgs after the "StaTicket=" prefix, and the destination port is ProxyUri's
    /// port. The arguments are copied out and disposed before anything is sent.
    /// </summary>
    private async Task Socks5Handshake(Stream stream, CancellationToken timeoutToken)
    {
        char[] ticketChars = m_proxyArgs.ToCharArray();

        // ProxyArgs must be longer than ten characters and start with the ten characters of
        // "StaTicket=", compared one at a time. For example, "StaTicket=abc" passes with abc as
        // the ticket, while "StaTicket=" alone fails.
        if (ticketChars.Length <= 10 ||
            ticketChars[0] != "StaTicket="[0] ||
            ticketChars[1] != "StaTicket="[1] ||
            ticketChars[2] != "StaTicket="[2] ||
            ticketChars[3] != "StaTicket="[3] ||
            ticketChars[4] != "StaTicket="[4] ||
            ticketChars[5] != "StaTicket="[5] ||
            ticketChars[6] != "StaTicket="[6] ||
            ticketChars[7] != "StaTicket="[7] ||
            ticketChars[8] != "StaTicket="[8] ||
            ticketChars[9] != "StaTicket="[9])
        {
            throw new InvalidOperationException(
                "ProxyArgs for '" + m_proxyUri.Scheme + "' is expected to be 'StaTicket=<ticket>' (no spaces).");
        }

        Interlocked.Exchange(ref m_proxyArgs, null)?.Dispose();

        // Byte count of the UTF-8 text after the prefix. It sizes the buffer and fills the
        // one-byte length field.
        var ticketByteCount = Encoding.UTF8.GetByteCount(ticketChars, 10, ticketChars.Length - 10);

        // The buffer is sized for the connect request: 5 header bytes, the ticket bytes and a
        // 2-byte port. For example, ticket abc gives 3 + 5 + 2 = 10 bytes. The 3-byte greeting and
        // its 2-byte reply reuse the start of the buffer, which always holds at least 8 bytes
        // because the ticket is non-empty.
        byte[] buffer = new byte[ticketByteCount + 5 + 2];

        // Greeting
        buffer[0] = 0x05;   // Version
        buffer[1] = 0x01;   // NMETHODS
        buffer[2] = 0x00;   // NO AUTHENTICATION REQUIRED

        // The greeting offers a single method, no authentication. The reply holds the version and
        // the chosen method.
        await stream.WriteAsync(buffer, 0, 3, timeoutToken).ConfigureAwait(false);
        await stream.ReadExactlyAsync(buffer, 0, 2, timeoutToken).ConfigureAwait(false);

        if (buffer[0] != 0x05)
        {
            throw new InvalidOperationException($"[SOCKS5] Greeting response has unexpected version: {buffer[0]:X2}");
        }

        // Methods above 0x02 are rejected, 0xFF included. 0x01 and 0x02 are only logged, and no
        // sub-negotiation follows.
        if (buffer[1] > 0x02)
        {
            throw new InvalidOperationException($"[SOCKS5] Greeting response has an unexpected authentication method: {buffer[1]:X2}");
        }

        string authMethod;
        switch (buffer[1])
        {
            case 0x00:
                authMethod = "No authentication";
                break;

            case 0x01:
                authMethod = "GSSAPI";
                break;

            case 0x02:
                authMethod = "Username / Password";
                break;

            default:
                authMethod = "Unknown";
                break;
        }
        Log.Core.TraceInformation(ITC.Add(), "[SOCKS5] Received authentication method: {0:X2} ({1}).", buffer[1], authMethod);

        // Connection request
        Log.Core.TraceInformation(ITC.Add(), "[SOCKS5] Sending connect request...");

        buffer[0] = 0x05;   // Version
        buffer[1] = 0x01;   // CONNECT
        buffer[2] = 0x00;   // Reserved
        buffer[3] = 0x03;   // Domain

        // Length byte of the domain field: the ticket's byte count cast to byte.
        buffer[4] = (byte)ticketByteCount;

        Encoding.UTF8.GetBytes(ticketChars, 10, ticketChars.Length - 10, buffer, 5);
        // The character copy of the ticket is wiped once its bytes are encoded.
        Array.Clear(ticketChars, 0, ticketChars.Length);

        int port = m_proxyUri.Port;

        // The port is written high byte first. For example, port 1080 (0x0438) writes 0x04 and
        // then 0x38.
        buffer[ticketByteCount + 5] = (byte)((port >> 8) & 0xFF);
        buffer[ticketByteCount + 6] = (byte)(port & 0xFF);

        await stream.WriteAsync(buffer, 0, buffer.Length, timeoutToken).ConfigureAwait(false);

        // Clear secrets from scratch buffer
        Array.Clear(buffer, 0, buffer.Length);

        // The flush comes after the buffer is wiped; WriteAsync has already handed the bytes to
        // the stream.
        await stream.FlushAsync().ConfigureAwait(false);

        // The reply begins with version, reply code, a reserved byte and the address type. The
        // bound address and port follow, read according to the type byte.
        await stream.ReadExactlyAsync(buffer, 0, 4, timeoutToken).ConfigureAwait(false);

        if (buffer[0] != 0x05)
        {
            throw new InvalidOperationException($"[SOCKS5] Connection request failed. Unexpected SOCKS version received: {buffer[0]:X2}");
        }

        // Any nonzero reply code fails with its name from the list below, or Unknown for codes
        // outside it.
        if (buffer[1] != 0x00)
        {
            string error;
            switch (buffer[1])
            {
                case 0x00:
                    error = "Succeeded";
                    break;

                case 0x01:
                    error = "General SOCKS server failure";
                    break;

                case 0x02:
                    error = "Connection not allowed by ruleset";
                    break;

                case 0x03:
                    error = "Network unreachable";
                    break;

                case 0x04:
                    error = "Host unreachable";
                    break;

                case 0x05:
                    error = "Connection refused by destination host";
                    break;

                case 0x06:
                    error = "TTL expired";
                    break;

                case 0x07:
                    error = "Command not supported";
                    break;

                case 0x08:
                    error = "Address type not supported";
                    break;

                default:
                    error = "Unknown";
                    break;
            }

            throw new InvalidOperationException($"[SOCKS5] Connection request failed: {buffer[1]:X2} ({error})");
        }

        string address;
        string addressType;
        switch (buffer[3])
        {
            case 0x01:
                addressType = "IPv4";
                // Four address bytes fit in the scratch buffer, which is at least eight bytes
                // long.
                await stream.ReadExactlyAsync(buffer, 0, 4, timeoutToken).ConfigureAwait(false);
                address = new IPAddress(buffer.Take(4).ToArray()).ToString();
                break;

            case 0x03:
                addressType = "Domain name";
                await stream.ReadExactlyAsync(buffer, 0, 1, timeoutToken).ConfigureAwait(false);
                var len = buffer[0];

                // A domain name is announced by one length byte, so it is at most 255 bytes. A
                // separate buffer is allocated only when the scratch buffer is shorter than that
                // length.
                byte[] buffer2 = len > buffer.Length ? new byte[len] : buffer;

                await stream.ReadExactlyAsync(buffer2, 0, len, timeoutToken).ConfigureAwait(false);
                address = Encoding.UTF8.GetString(buffer2, 0, len);
                break;

            case 0x04:
                addressType = "IPv6";
                // The scratch buffer can be shorter than the 16 address bytes when the ticket is short.
                byte[] buffer16 = buffer.Length < 16 ? new byte[16] : buffer;
                await stream.ReadExactlyAsync(buffer16, 0, 16, timeoutToken).ConfigureAwait(false);
                address = new IPAddress(buffer16.Take(16).ToArray()).ToString();
                break;

            default:
                throw new InvalidOperationException($"[SOCKS5] Unknown address type: {buffer[3]:X2}");
        }

        // The bound port is read high byte first and only logged. The whole reply is consumed, so
        // the next read on the stream starts on tunnelled data.
        await stream.ReadExactlyAsync(buffer, 0, 2, timeoutToken).ConfigureAwait(false);
        port = (ushort)((buffer[0] << 8) | buffer[1]);

        Log.Core.TraceInformation(ITC.Add(), "[SOCKS5] Connected to {0}: {1}:{2}", addressType, address, port);
    }

    #endregion
}
