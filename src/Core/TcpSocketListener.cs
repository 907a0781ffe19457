/*
 * Accepts raw TCP connections, runs the WebSocket opening handshake itself and hands each upgraded
 * connection to an IWebSocketListenerHandler, keeping an HttpListener-style prefix model. The
 * constructor parses each prefix into scheme, endpoint and path. It registers each path with an
 * EndPointListener that is shared process-wide per IPEndPoint and reference-counted, so several
 * instances can serve different paths on one port. Start opens each endpoint's socket and launches
 * accept pumps. A pump parses the request, routes it by path to a subscriber's
 * HandleConnectionAsync, and that method asks the handler to accept, completes the handshake and
 * passes on a WebSocketContext.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Core;

// This class is planned for use on .NETCore in multiple scenarios where HttpListener is not available.
// The intention is to preserve as much of the HttpListener API as possible so that this class can
// be a simple drop-in replacement.
public class TcpSocketListener : WebSocketListenerBase, TcpSocketListener.IEndPointListenerSubscriber
{
    /// <summary>
    /// Process-wide SSL settings keyed by endpoint. The constructor looks up each prefix's endpoint
    /// here and, failing that, the wildcard address with the same port, so bindings must be added
    /// before listeners are created. Every entry needs a certificate or construction throws.
    /// </summary>
    public static readonly Dictionary<IPEndPoint, SslServerOptions> SslBindings = new Dictionary<IPEndPoint, SslServerOptions>();

    /// <summary>
    /// One entry per prefix, in the order given, used only to rebuild Prefixes.
    /// </summary>
    private readonly (string Scheme, IPEndPoint EndPoint, string Path)[] m_prefixDetails;
    /// <summary>
    /// Registry of shared endpoint listeners, one per IPEndPoint, and also the lock used when
    /// creating, starting and removing them.
    /// </summary>
    private static readonly Dictionary<IPEndPoint, EndPointListener> s_endPointListeners = new Dictionary<IPEndPoint, EndPointListener>();
    /// <summary>
    /// Distinct shared listeners this instance holds exactly one reference on. Dispose sets it to
    /// null, and other methods read null as the disposed signal.
    /// </summary>
    private EndPointListener[] m_endPointListeners;

    public override IEnumerable<string> Prefixes
    {
        get
        {
            return m_prefixDetails.Select(p => p.Scheme + "://" + p.EndPoint?.ToString() + p.Path);
        }
    }

    public TcpSocketListener(IWebSocketListenerHandler webSocketListenerHandler, string[] prefixes)
        : base(webSocketListenerHandler)
    {
        // Validate the SslBindings have certificates.
        string certErrors = string.Join(", ", from b in SslBindings where b.Value.Certificate == null select b.Key);
        // Collects every binding key whose certificate is null, so one exception reports all of
        // them.
        if (certErrors.Length > 0)
        {
            throw new InvalidOperationException($"{nameof(SslBindings)} missing certificates: {certErrors}.");
        }

        List<(string Scheme, IPEndPoint EndPoint, string Path)> pds = new List<(string Scheme, IPEndPoint EndPoint, string Path)>();
        List<EndPointListener> epls = new List<EndPointListener>();
        foreach (string prefix in prefixes)
        {
            string addr = prefix;
            bool isSecureConnection = false;
            string scheme = null;

            // The scheme is optional; https and tcps mark the prefix as secure, and any other
            // scheme or none marks it as plain.
            int schemeEndIndex = addr.IndexOf("://");
            if (schemeEndIndex >= 0)
            {
                scheme = addr.Substring(0, schemeEndIndex);
                if (scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                    scheme.Equals("tcps", StringComparison.OrdinalIgnoreCase))
                {
                    isSecureConnection = true;
                }
                addr = addr.Substring(schemeEndIndex + 3);
            }

            // Splitting on ':' requires exactly one colon after the scheme, so a host written with
            // colons, as IPv6 literals are, is rejected here.
            string[] epPortAndPath = addr.Split(':');
            if (epPortAndPath.Length != 2)
            {
                throw new ArgumentException($@"Invalid address. ""host:port"" expected.", nameof(prefixes));
            }

            // Any host that is not an IP literal, such as "*", "+" or a name, binds all
            // interfaces.
            if (!IPAddress.TryParse(epPortAndPath[0], out IPAddress epAddress))
            {
                epAddress = IPAddress.Any;
            }

            // The path is whatever follows the port from its first '/', and defaults to "/". For
            // example, "8080/ws/a" gives port text "8080" and path "/ws/a".
            string path = "/";
            int pathStartIndex = epPortAndPath[1].IndexOf('/');
            if (pathStartIndex >= 0)
            {
                path = epPortAndPath[1].Substring(pathStartIndex);
                epPortAndPath[1] = epPortAndPath[1].Substring(0, pathStartIndex);
            }

            if (!int.TryParse(epPortAndPath[1], out int epPort))
            {
                throw new ArgumentException($@"Invalid port. ""{epPortAndPath[1]}"".", nameof(prefixes));
            }

            IPEndPoint ep = new IPEndPoint(epAddress, epPort);
            // Either joins the existing shared listener for this endpoint, taking one more
            // reference, or creates it. AddPath then throws if any subscriber already registered
            // the same path on this endpoint.
            EndPointListener epl = EndPointListener.GetOrCreate(ep);
            epl.AddPath(scheme, path, this);

            SslServerOptions sslBinding;
            // An exact endpoint binding wins; otherwise a binding on the wildcard address with the
            // same port also applies to specific addresses. SslOptions can be set only once per
            // shared listener, so a conflicting binding throws.
            if (SslBindings.TryGetValue(ep, out sslBinding) ||
                ((epAddress != IPAddress.Any) && SslBindings.TryGetValue(new IPEndPoint(IPAddress.Any, epPort), out sslBinding)))
            {
                epl.SslOptions = sslBinding;
            }

            // This is only a warning. The shared listener's SSL state, not the prefix scheme,
            // decides whether connections are wrapped, so an http prefix on an SSL-bound port is
            // still served over SSL.
            if ((epl.SslOptions != null) != isSecureConnection)
            {
                Tracing.Log.Core.TraceWarning($"Suspicious SSL binding. Prefix: '{prefix}'");
            }

            pds.Add((scheme, ep, path));
            // Two prefixes on the same endpoint take two references from GetOrCreate, but Dispose
            // releases only one per listed listener. The extra reference is therefore dropped here
            // to keep the counts balanced.
            if (epls.Contains(epl))
            {
                // This instance already holds a reference on the shared listener.
                epl.Dispose();
            }
            else
            {
                epls.Add(epl);
            }
        }

        m_prefixDetails = pds.CollectionToVector();
        m_endPointListeners = epls.Distinct().EnumerableToVector();
    }

    /// <summary>
    /// Each endpoint starts independently; a failure on one is logged and the rest still start.
    /// </summary>
    public override void Start(int listenerThreads, int backlog)
    {
        // A backlog of zero means unlimited and is passed on as int.MaxValue.
        if (backlog == 0) backlog = int.MaxValue;

        foreach (EndPointListener epl in m_endPointListeners)
        {
            try
            {
                epl.Start(listenerThreads, backlog);
            }
            catch (Exception e)
            {
                try
                {
                    Tracing.Log.Core.TraceError(m_tcms, $"Error: {e}");
                }
                catch { } // Ignore tracing exceptions
            }
        }
    }

    /// <summary>
    /// Called on its own task by an endpoint pump once a valid handshake request is routed here.
    /// Every rejection sends a plain-text HTTP response and disposes the stream. On success the
    /// handshake reply is written, and the handler's connection work starts on a separate task that
    /// is not awaited.
    /// </summary>
    async Task IEndPointListenerSubscriber.HandleConnectionAsync(Stream stream, WebSocketHandshake.ClientRequest request, IHttpListenerContext httpListenerContext)
    {
        // Create and fill wsContext So that other server modules (RollImportExportMicroServiceWebSocketModule in particular) work correctly
        IWebSocketListenerHandler webSocketListenerHandler = m_webSocketListenerHandler;
        if (webSocketListenerHandler == null)
        {
            Tracing.Log.Core.TraceWarning(m_tcms, $"Rejected because listener is disposed. Returning: {HttpStatusCode.ServiceUnavailable}");
            await WebSocketHandshake.SendPlainTextResponseAsync(stream, (int)HttpStatusCode.ServiceUnavailable, $"Listener has shutdown").ConfigureAwait(false);
            stream.Dispose();
            return;
        }

        // The handler decides by setting IsAccepted, and may also set RejectMessage,
        // SelectedSubProtocol and the response status on the context.
        RpcServerAcceptConnectionEventArgs acceptConnectionEventArgs = new RpcServerAcceptConnectionEventArgs(httpListenerContext);

        try
        {
            await webSocketListenerHandler.ServerAcceptConnectionAsync(acceptConnectionEventArgs).ConfigureAwait(false);

            if (!acceptConnectionEventArgs.IsAccepted)
            {
                Tracing.Log.Core.TraceWarning(m_tcms, $"Rejected by {nameof(webSocketListenerHandler.ServerAcceptConnectionAsync)}: {acceptConnectionEventArgs}. Returning: {httpListenerContext.Response.StatusCode}");
                // The status sent is whatever the handler left on the context's response, which
                // the pump creates as 200.
                await WebSocketHandshake.SendPlainTextResponseAsync(stream, httpListenerContext.Response.StatusCode, acceptConnectionEventArgs.RejectMessage ?? "Connection rejected").ConfigureAwait(false);
                stream.Dispose();
                return;
            }
        }
        catch (Exception e)
        {
            // Ignore tracing exceptions for when this object was interrupted by a dispose
            if (m_endPointListeners != null)
            {
                Tracing.Log.Core.TraceError(m_tcms, $"Returning: {HttpStatusCode.InternalServerError}. Error: {e}");
            }
            // A handler exception becomes a 500 with the exception message as body. Tracing is
            // skipped once Dispose has cleared m_endPointListeners, but the response is still
            // attempted.
            await WebSocketHandshake.SendPlainTextResponseAsync(stream, (int)HttpStatusCode.InternalServerError, e.Message).ConfigureAwait(false);
            stream.Dispose();
            return;
        }

        Tracing.Log.Core.TraceInformation(m_tcms, $"Accepting: {acceptConnectionEventArgs}");

        try
        {
            // Writes the handshake response using the client's key and the handler's chosen
            // subprotocol; only after that is the stream wrapped as a WebSocket.
            await WebSocketHandshake.ServerAcceptAsync(stream, request.SecKey, acceptConnectionEventArgs.SelectedSubProtocol, CancellationToken.None).ConfigureAwait(false);
            System.Net.WebSockets.WebSocket socket = new WebSocket(stream, true, acceptConnectionEventArgs.SelectedSubProtocol, null, true);
            // The context carries the URL built by the pump, the request's headers, subprotocols,
            // version, key and cookies, and IsLocal taken from the accepted socket.
            WebSocketContext wsContext = new WebSocketContext(
                socket,
                httpListenerContext.Request.Url,
                request.Headers,
                null,
                request.SubProtocols,
                request.Version,
                request.SecKey,
                request.Cookies,
                null,
                false,
                httpListenerContext.Request.IsLocal,
                false);

            // Not awaited, so this method, and the pump task that called it, finish right after
            // the handshake while the handler keeps the connection.
            Task.Run(() => webSocketListenerHandler.HandleNewConnectionAsync(acceptConnectionEventArgs, wsContext));
        }
        catch (Exception e)
        {
            // Ignore tracing exceptions for when this object was interrupted by a dispose
            if (m_endPointListeners != null)
            {
                Tracing.Log.Core.TraceError(m_tcms, $"Returning: {HttpStatusCode.InternalServerError}. Error: {e}");
            }
            // A failure during the handshake or context creation also gets a 500 and closes the
            // stream.
            await WebSocketHandshake.SendPlainTextResponseAsync(stream, (int)HttpStatusCode.InternalServerError, e.Message).ConfigureAwait(false);
            stream.Dispose();
            return;
        }
    }

    /// <summary>
    /// Accepting is done by the shared EndPointListener pumps started in Start, so the base pump
    /// has nothing to do.
    /// </summary>
    protected override Task ListenerPumpAsync(int index) => Task.CompletedTask;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // A cheap check for repeated Dispose calls; the Exchange below ensures that only one
            // caller releases the references when calls race.
            if (m_endPointListeners == null)
            {
                return;
            }

            EndPointListener[] endPointListeners = Interlocked.Exchange<EndPointListener[]>(ref m_endPointListeners, null);
            if (endPointListeners == null)
            {
                return;
            }

            foreach (EndPointListener epl in endPointListeners)
            {
                try
                {
                    // Releases this instance's reference on the shared listener and removes its
                    // paths. A failure on one listener is logged, and the others are still
                    // released.
                    epl.Unsubscribe(this);
                }
                catch (Exception e)
                {
                    try
                    {
                        Tracing.Log.Core.TraceError(m_tcms, $"Dispose - Error: {e}");
                    }
                    catch { } // Ignore tracing exceptions
                }
            }
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Lets EndPointListener call back into TcpSocketListener. It is implemented explicitly, so
    /// HandleConnectionAsync is reachable only through this interface.
    /// </summary>
    private interface IEndPointListenerSubscriber
    {
        Task HandleConnectionAsync(Stream stream, WebSocketHandshake.ClientRequest request, IHttpListenerContext httpListenerContext);
    }

    // Derived from https://github.com/mono/mono/blob/b6c71fabc00a7bf553cb29f7896286903da54bd1/mcs/class/System/System.Net/EndPointListener.cs
    private sealed class EndPointListener : IDisposable
    {
        public readonly IPEndPoint EndPoint;
        /// <summary>
        /// Set to null once the last reference is released; pumps treat null as the signal to stop
        /// looping.
        /// </summary>
        private TcpListener m_tcpListener;
        private readonly string m_tcms;
        /// <summary>
        /// Starts at 1 for the GetOrCreate call that created the instance. Each later GetOrCreate
        /// adds one and each Dispose removes one, and reaching zero stops the socket.
        /// </summary>
        private int m_refCount = 1;
        private SslServerOptions m_sslOptions;
        /// <summary>
        /// Routing table of scheme, path and subscriber, replaced with a new array on each change
        /// rather than edited in place.
        /// </summary>
        private (string Scheme, string Path, IEndPointListenerSubscriber Subscriber)[] m_paths;

        /// <summary>
        /// Runs under the registry lock so two callers for the same endpoint cannot create two
        /// listeners; a hit returns the existing instance with one more reference.
        /// </summary>
        public static EndPointListener GetOrCreate(IPEndPoint ipEndPoint)
        {
            lock (s_endPointListeners)
            {
                if (s_endPointListeners.TryGetValue(ipEndPoint, out EndPointListener epl))
                {
                    Interlocked.Increment(ref epl.m_refCount);
                    return epl;
                }

                epl = new EndPointListener(ipEndPoint);
                s_endPointListeners[ipEndPoint] = epl;
                return epl;
            }
        }

        private EndPointListener(IPEndPoint ipEndPoint)
        {
            m_tcms = $"{nameof(EndPoint)}={ipEndPoint}";
            EndPoint = ipEndPoint;
            // The socket is created here but not bound until Start.
            m_tcpListener = new TcpListener(ipEndPoint);
        }

        /// <summary>
        /// Opens the socket under the registry lock; a bind failure is logged and no pumps start
        /// for this endpoint.
        /// </summary>
        public void Start(int listenerThreads, int backlog)
        {
            if (listenerThreads == 0)
            {
                // Zero means use the inherited DefaultListenerThreads value.
                listenerThreads = DefaultListenerThreads;
            }

            lock (s_endPointListeners)
            {
                try
                {
                    // A bind failure is logged and no pump tasks are started for this endpoint.
                    m_tcpListener.Start(backlog);
                }
                catch (Exception e)
                {
                    try
                    {
                        Tracing.Log.Core.TraceError(m_tcms, $"Error: {e}");
                    }
                    catch { } // Ignore tracing exceptions
                    return;
                }

                // Each pump holds one pending accept and starts its replacement as soon as it
                // accepts. This keeps listenerThreads accepts outstanding while the socket is
                // open; for example, 4 threads keep 4 accepts waiting.
                for (int i = 0; i < listenerThreads; i++)
                {
                    Task.Run(() => ListenerPumpAsync());
                }
            }
        }

        /// <summary>
        /// Releases the caller's reference first. If others still hold the endpoint, only the
        /// departing subscriber's paths are removed; if none do, the socket has already been
        /// stopped.
        /// </summary>
        public void Unsubscribe(IEndPointListenerSubscriber subscriber)
        {
            Dispose();

            if (m_refCount > 0)
            {
                m_paths = m_paths.Where(p => !ReferenceEquals(p.Subscriber, subscriber)).EnumerableToVector();
            }
        }

        public void Dispose()
        {
            // Only the release that brings the count to zero removes the endpoint from the
            // registry and stops the TcpListener, so a later GetOrCreate for that endpoint builds
            // a new listener.
            if (Interlocked.Decrement(ref m_refCount) == 0)
            {
                lock (s_endPointListeners)
                {
                    s_endPointListeners.Remove(EndPoint);
                }

                TcpListener tcpListener = Interlocked.Exchange<TcpListener>(ref m_tcpListener, null);
                if (tcpListener != null)
                {
                    // Stopping makes pending AcceptSocketAsync calls fail. With the field already
                    // null, the pumps then exit without tracing.
                    tcpListener.Stop();
                }
            }
        }

        public SslServerOptions SslOptions
        {
            get
            {
                return m_sslOptions;
            }
            set
            {
                // Can be set only once. Setting the same instance again is allowed, but any
                // different value, including null, throws once a value is held.
                if (m_sslOptions != null && !ReferenceEquals(m_sslOptions, value))
                {
                    throw new InvalidOperationException($"{nameof(SslOptions)} was previously set to another value.");
                }
                m_sslOptions = value;
            }
        }

        public void AddPath(string scheme, string path, IEndPointListenerSubscriber subscriber)
        {
            if (m_paths != null)
            {
                // Duplicates are found by exact, case-sensitive comparison across all subscribers,
                // so two listeners cannot share one path on an endpoint.
                if (m_paths.Any(i => i.Path == path))
                {
                    throw new ArgumentException($"Duplicate path '{path}' specified for '{EndPoint}'");
                }
                // Appends into a new array; the order matters because routing scans from the last
                // entry.
                m_paths = [.. m_paths, (scheme, path, subscriber)];
                return;
            }

            m_paths = [(scheme, path, subscriber)];
        }

        /// <summary>
        /// Each run accepts one socket and starts its replacement pump. It then handles that
        /// socket: an optional SSL wrap, parsing the handshake, routing by path and handing off to
        /// the subscriber.
        /// </summary>
        private async Task ListenerPumpAsync()
        {
            // Stopping the listener nulls the field, which ends the loop after the pending accept
            // fails. Once a socket is accepted, a new pump accepts the next one and this one ends
            // after handing on or refusing its socket, so a slow or silent client holds up no other.
            var accepted = false;
            while (!accepted && m_tcpListener != null)
            {
                Socket socket = null;
                try
                {
                    // An accept failure leaves accepted false, so after logging the loop tries
                    // again while the listener is still open.
                    socket = await m_tcpListener.AcceptSocketAsync().ConfigureAwait(false);
                    accepted = true;
                    Task.Run(() => ListenerPumpAsync());
                    IPEndPoint localEndPoint = (IPEndPoint)socket.LocalEndPoint;
                    IPEndPoint remoteEndPoint = (IPEndPoint)socket.RemoteEndPoint;
                    bool isLocal = remoteEndPoint.IsLocalEndPoint();

                    // The stream owns the socket, so disposing the stream closes the connection.
                    Stream stream = new NetworkStream(socket, true);
                    if (m_sslOptions != null)
                    {
                        // The hook may return a different stream, for example one that wraps the
                        // network stream for TLS; all later reads and writes go through it.
                        stream = await m_sslOptions.StreamHookAsync(m_sslOptions, stream).ConfigureAwait(false);
                    }

                    // Parses the HTTP upgrade request from the stream; a Status of 200 signals a
                    // well-formed WebSocket request.
                    WebSocketHandshake.ClientRequest request = await WebSocketHandshake.ServerParseRequestAsync(stream, CancellationToken.None).ConfigureAwait(false);
                    // The logged text drops the last four characters of the received request.
                    Tracing.Log.Core.TraceVerbose(m_tcms, $"Request: LocalEndPoint = {localEndPoint}, RemoteEndPoint = {remoteEndPoint}, IsLocal = {isLocal} \n{{\n{request.ReceivedString.Substring(0, request.ReceivedString.Length - 4)}\n}}");

                    // Requests that are not a valid upgrade, or that lack the Host needed to build
                    // the URL, get a 400. After continue the loop ends, because accepted is
                    // already true.
                    if (request.Status != 200 || string.IsNullOrEmpty(request.Host))
                    {
                        Tracing.Log.Core.TraceWarning(m_tcms, $"Rejected because IsWebSocketRequest is false. Returning: {HttpStatusCode.BadRequest}");
                        await WebSocketHandshake.SendPlainTextResponseAsync(stream, (int)HttpStatusCode.BadRequest, "WebSocket handshake request expected").ConfigureAwait(false);
                        stream.Dispose();
                        continue;
                    }

                    string path = request.Path;
                    // A trailing slash is added before matching, so request "/ws" becomes "/ws/"
                    // and matches a registered "/ws/". The URL below still uses the unmodified
                    // request path.
                    if (!path.EndsWith("/"))
                    {
                        path += "/";
                    }

                    // Avoid at all cost from doing stuff like LINQ since this code path is heavily used by InternalAgent to create sessions
                    string prefix = null;
                    IEndPointListenerSubscriber subscriber = null;
                    // Scans from the last-registered path back to the first and takes the first
                    // one that starts the request path, ignoring case. For example, with "/" and
                    // then "/api/" registered, "/api/x/" goes to "/api/" and "/other/" goes to
                    // "/".
                    for (int i = m_paths.Length - 1; i >= 0; --i)
                    {
                        (string Scheme, string Path, IEndPointListenerSubscriber Subscriber) pd = m_paths[i];
                        if (path.StartsWith(pd.Path, StringComparison.OrdinalIgnoreCase))
                        {
                            prefix = pd.Scheme + "://";
                            subscriber = pd.Subscriber;
                            break;
                        }
                    }

                    // No matching path gives a 404.
                    if (subscriber == null)
                    {
                        Tracing.Log.Core.TraceWarning(m_tcms, $"Rejected path not found in prefixeDetails. Returning: {HttpStatusCode.NotFound}");
                        await WebSocketHandshake.SendPlainTextResponseAsync(stream, (int)HttpStatusCode.NotFound, "Path not found").ConfigureAwait(false);
                        stream.Dispose();
                        continue;
                    }

                    // Create and fill wsContext
                    Uri url = new Uri(prefix + request.Host + request.Path);
                    IHttpListenerContext httpListenerContext = new TcpSocketListenerContext(
                        new TcpSocketListenerRequest(url, remoteEndPoint, localEndPoint, false, isLocal, request.Headers),
                        new TcpSocketListenerResponse("OK", (int)HttpStatusCode.OK),
                        null);
                    // Handled on a separate task, so this pump ends without waiting on the
                    // connection.
                    Task.Run(() => subscriber.HandleConnectionAsync(stream, request, httpListenerContext));
                }
                catch (Exception e)
                {
                    // Closes the raw socket on any failure during handling. If the failure came
                    // after the accept, the loop still ends because accepted is true.
                    socket?.Dispose();
                    // Ignore tracing exceptions for when this object was interupted by a listner dispose
                    if (m_tcpListener != null)
                    {
                        try
                        {
                            Tracing.Log.Core.TraceError(m_tcms, $"Error: {e}");
                        }
                        catch { } // Ignore tracing exceptions
                    }
                }
            }
        }
    }

    /// <summary>
    /// Plain holders implementing the HttpListener-style interfaces, so handlers written against
    /// them work with this listener.
    /// </summary>
    internal sealed class TcpSocketListenerContext : IHttpListenerContext
    {
        public TcpSocketListenerContext(IHttpListenerRequest request, IHttpListenerResponse response, IPrincipal user = null)
        {
            Request = request;
            Response = response;
            User = user;
        }

        public IHttpListenerRequest Request { get; }
        public IHttpListenerResponse Response { get; }
        public IPrincipal User { get; }
    }

    /// <summary>
    /// Values are fixed at construction; the pump fills them from the accepted socket and the
    /// parsed request.
    /// </summary>
    internal sealed class TcpSocketListenerRequest : IHttpListenerRequest
    {
        public TcpSocketListenerRequest(
            Uri url,
            IPEndPoint remoteEndPoint,
            IPEndPoint localEndPoint,
            bool isSecureConnection,
            bool isLocal,
            System.Collections.Specialized.NameValueCollection headers)
        {
            Url = url;
            RemoteEndPoint = remoteEndPoint;
            LocalEndPoint = localEndPoint;
            IsSecureConnection = isSecureConnection;
            IsLocal = isLocal;
            Headers = headers;
        }

        public Uri Url { get; }
        public IPEndPoint RemoteEndPoint { get; }
        public IPEndPoint LocalEndPoint { get; }
        public bool IsSecureConnection { get; }
        public bool IsLocal { get; }
        public System.Collections.Specialized.NameValueCollection Headers { get; }
    }

    /// <summary>
    /// The status fields are settable so the accept handler can choose the code for a rejection.
    /// Close does nothing because responses are written directly to the stream by
    /// WebSocketHandshake.
    /// </summary>
    internal sealed class TcpSocketListenerResponse : IHttpListenerResponse
    {
        public TcpSocketListenerResponse(string statusDescription, int statusCode)
        {
            StatusDescription = statusDescription;
            StatusCode = statusCode;
        }

        public string StatusDescription { get; set; }

        public int StatusCode { get; set; }

        public void Close()
        {
        }
    }
}
