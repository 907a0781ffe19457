/*
 * Accepts WebSocket connections through an HttpListener. Pump tasks started by the base class each
 * loop on GetContextAsync. A pump answers non-WebSocket requests with 400, asks the handler
 * whether to accept, completes the handshake, passes the socket through an optional hook, and
 * hands the connection to the handler on its own task. Rejections and failures get a plain-text
 * reply from SendPlainTextResponseAsync, which closes the response whether or not writing
 * succeeds. All pumps share m_httpListener, and Dispose sets it to null before stopping it; that
 * null ends each pump loop and marks later exceptions as expected, so they are not logged as
 * errors.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Core
{
  public class WebSocketListener : WebSocketListenerBase
  {
    /// <summary>
    /// Set to null only by Dispose, through Interlocked.Exchange. The pumps read it as their loop
    /// condition and to decide whether an exception came from shutdown.
    /// </summary>
    private HttpListener m_httpListener;

    public override System.Collections.Generic.IEnumerable<string> Prefixes
    {
      get { return m_httpListener.Prefixes; }
    }
    public System.Net.HttpListener HttpListener
    {
      get { return m_httpListener; }
    }

    /// <summary>
    /// Copied into m_webSocketHookAsync by the field initializer when an instance is built.
    /// Assigning DefaultWebSocketHookAsync afterwards therefore affects only listeners constructed
    /// later.
    /// </summary>
    private static Func<WebSocketListener, System.Net.WebSockets.WebSocket, Task<System.Net.WebSockets.WebSocket>> s_defaultWebSocketHookAsync;

    private Func<WebSocketListener, System.Net.WebSockets.WebSocket, Task<System.Net.WebSockets.WebSocket>> m_webSocketHookAsync = s_defaultWebSocketHookAsync;

    /// <summary>
    /// Prefixes are added in array order and cannot be changed through this class after
    /// construction; the listener is not started until Start.
    /// </summary>
    public WebSocketListener(IWebSocketListenerHandler webSocketListenerHandler, string[] prefixes)
      : base(webSocketListenerHandler)
    {
      m_httpListener = new HttpListener();

      foreach (var prefix in prefixes)
        m_httpListener.Prefixes.Add(prefix);
    }

    /// <summary>
    /// The HttpListener is started before the pump tasks, so their first GetContextAsync calls run
    /// against a listening instance. A listenerThreads value of 0 selects the default count in
    /// StartThreads.
    /// </summary>
    public override void Start(int listenerThreads, int backlog)
    {
      m_httpListener.Start();

      StartThreads(listenerThreads);
    }

    public static Func<WebSocketListener, System.Net.WebSockets.WebSocket, Task<System.Net.WebSockets.WebSocket>> DefaultWebSocketHookAsync
    {
      get { return s_defaultWebSocketHookAsync; }
      set { s_defaultWebSocketHookAsync = value; }
    }

    public Func<WebSocketListener, System.Net.WebSockets.WebSocket, Task<System.Net.WebSockets.WebSocket>> WebSocketHookAsync
    {
      get { return m_webSocketHookAsync; }
      set { m_webSocketHookAsync = value; }
    }

    /// <summary>
    /// With no hook, the handshake socket is returned unchanged as a completed task. A hook may
    /// return the same socket or a different one, for example a wrapper.
    /// </summary>
    protected virtual Task<System.Net.WebSockets.WebSocket> OnWebSocketHookAsync(System.Net.WebSockets.WebSocket webSocket)
    {
      if (m_webSocketHookAsync == null)
        return Task.FromResult(webSocket);

      return m_webSocketHookAsync(this, webSocket);
    }

    /// <summary>
    /// Runs once per pump task. Each iteration handles exactly one request end to end, and a
    /// `continue` after every rejection keeps the pump alive for the next request.
    /// </summary>
    protected override async Task ListenerPumpAsync(int index)
    {
      while (m_httpListener != null)
      {
        try
        {
          // Each pump awaits one context at a time, so N pumps can wait on up to N incoming
          // requests at once.
          var httpListenerContext = await m_httpListener.GetContextAsync().ConfigureAwait(false);

          var request = httpListenerContext.Request;

          Log.Core.TraceVerbose(new Diagnostics.Tracing.TC(m_tcms), "WebSocketListener.ListenerPumpAsync - Received request:\n{{\n{0}\n}}", FormatRequest(request));

          if (!request.IsWebSocketRequest)
          {
            Log.Core.TraceWarning(new Diagnostics.Tracing.TC(m_tcms), "WebSocketListener.ListenerPumpAsync - Rejected because IsWebSocketRequest is false. Returning: {0}", httpListenerContext.Response.StatusCode);

            await SendPlainTextResponseAsync(httpListenerContext, (int)HttpStatusCode.BadRequest, "WebSocket handshake request expected").ConfigureAwait(false);

            continue;
          }

          // Read into a local once, so a concurrent Dispose that clears the field cannot change
          // the handler used for the rest of this request.
          var webSocketListenerHandler = m_webSocketListenerHandler;

          if (webSocketListenerHandler == null)
          {
            Log.Core.TraceWarning(new Diagnostics.Tracing.TC(m_tcms), "WebSocketListener.ListenerPumpAsync - Rejected because listener is disposed. Returning: {0}", httpListenerContext.Response.StatusCode);

            await SendPlainTextResponseAsync(httpListenerContext, (int)HttpStatusCode.ServiceUnavailable, "Listener has shutdown").ConfigureAwait(false);

            continue;
          }

          var acceptConnectionEventArgs = new RpcServerAcceptConnectionEventArgs(new HttpListenerContextWrapper(httpListenerContext));

          try
          {
            // The handler decides through the event args: IsAccepted, an optional RejectMessage,
            // and the SelectedSubProtocol used in the handshake below.
            await webSocketListenerHandler.ServerAcceptConnectionAsync(acceptConnectionEventArgs).ConfigureAwait(false);

            if (!acceptConnectionEventArgs.IsAccepted)
            {
              Log.Core.TraceWarning(new Diagnostics.Tracing.TC(m_tcms), "WebSocketListener.ListenerPumpAsync - Rejected by ServerAcceptConnectionAsync: {0}", acceptConnectionEventArgs);

              var message = acceptConnectionEventArgs.RejectMessage ?? "Connection rejected";

              // The status code the response already carries is sent unchanged, with the handler's
              // message or a generic one as the body.
              await SendPlainTextResponseAsync(httpListenerContext, httpListenerContext.Response.StatusCode, message).ConfigureAwait(false);

              continue;
            }
          }
          catch (Exception e)
          {
            // Once Dispose has cleared the listener, failures are treated as part of shutdown and
            // are not logged. The client still receives a 500 carrying the exception message.
            var isExpectedException = (m_httpListener == null);

            if (!isExpectedException)
              Log.Core.TraceError(new Diagnostics.Tracing.TC(m_tcms), "WebSocketListener.ListenerPumpAsync - Error: {0}", e);

            await SendPlainTextResponseAsync(httpListenerContext, (int)HttpStatusCode.InternalServerError, e.Message).ConfigureAwait(false);

            continue;
          }

          Log.Core.TraceInformation(new Diagnostics.Tracing.TC(m_tcms), "WebSocketListener.ListenerPumpAsync - Accepting: {0}", acceptConnectionEventArgs);

          try
          {
            // Completes the WebSocket handshake with the chosen subprotocol and the handler's
            // keep-alive interval.
            System.Net.WebSockets.WebSocketContext webSocketContext = await httpListenerContext.AcceptWebSocketAsync(acceptConnectionEventArgs.SelectedSubProtocol, m_webSocketListenerHandler.ServerKeepAliveInterval).ConfigureAwait(false);

            var webSocket = await OnWebSocketHookAsync(webSocketContext.WebSocket).ConfigureAwait(false);

            // When the hook substitutes a socket, the context is rewrapped so the handler receives
            // the hook's socket rather than the raw one.
            if (webSocket != webSocketContext.WebSocket)
              webSocketContext = new WebSocketContext(webSocketContext, webSocket);

            // Not awaited: the pump goes back to accepting at once, and exceptions from
            // HandleNewConnectionAsync are not observed here.
            Task.Run(() => webSocketListenerHandler.HandleNewConnectionAsync(acceptConnectionEventArgs, webSocketContext));
          }
          catch (Exception e)
          {
            var isExpectedException = (m_httpListener == null);

            if (!isExpectedException)
              Log.Core.TraceError(new Diagnostics.Tracing.TC(m_tcms), "WebSocketListener.ListenerPumpAsync - Error: {0}", e);

            await SendPlainTextResponseAsync(httpListenerContext, (int)HttpStatusCode.InternalServerError, e.Message).ConfigureAwait(false);

            continue;
          }
        }
        catch (Exception e)
        {
          // Catches failures of GetContextAsync itself. Logging is guarded so a failing logger
          // cannot end the pump; the while condition then decides whether to keep looping.
          var isExpectedException = (m_httpListener == null);

          if (!isExpectedException)
          {
            try
            {
              Log.Core.TraceError(new Diagnostics.Tracing.TC(m_tcms), "WebSocketListener.ListenerPumpAsync - Error: {0}", e);
            }
            catch
            {
            }
          }
        }
      }
    }

    /// <summary>
    /// Sets the status, a UTF-8 text/plain content type and an exact length, for example 21 bytes
    /// for "Listener has shutdown". A write failure is logged without the listener's trace tag,
    /// because the method is static. Close in the finally block always ends the response.
    /// </summary>
    private static async Task SendPlainTextResponseAsync(HttpListenerContext httpListenerContext, int statusCode, string message)
    {
      try
      {
        httpListenerContext.Response.StatusCode = statusCode;
        httpListenerContext.Response.ContentType = "text/plain";
        httpListenerContext.Response.ContentEncoding = System.Text.Encoding.UTF8;

        var buffer = System.Text.Encoding.UTF8.GetBytes(message);

        httpListenerContext.Response.ContentLength64 = buffer.Length;

        await httpListenerContext.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
      }
      catch (Exception e)
      {
        Log.Core.TraceError(new Diagnostics.Tracing.TC(), "Error: {0}", e);
      }
      finally
      {
        httpListenerContext.Response.Close();
      }
    }

    /// <summary>
    /// Writes one line per header as `[i] key: "value"` and masks the values of Authorization,
    /// Proxy-Authorization and Cookie as ***. The count check comes after each entry is written, so
    /// only the last entry omits its trailing newline. Two headers Host and Cookie give `[0] Host:
    /// "…"` followed by `[1] Cookie: "***"`.
    /// </summary>
    private static void FormatRequestHeaders(StringBuilder sb, NameValueCollection wsHeaders, int indent = 3)
    {
      for (var i = 0; ; )
      {
        sb.Append(' ', indent);
        sb.Append('[');
        sb.Append(i.ToString(CultureInfo.InvariantCulture));
        sb.Append("] ");

        string key = wsHeaders.GetKey(i);
        sb.Append(key);
        sb.Append(": \"");
        sb.Append(("Authorization".Equals(key, StringComparison.OrdinalIgnoreCase) || "Proxy-Authorization".Equals(key, StringComparison.OrdinalIgnoreCase) || "Cookie".Equals(key, StringComparison.OrdinalIgnoreCase)) ? "***" : wsHeaders.Get(i));

        if (++i >= wsHeaders.Count)
        {
          sb.Append('"');
          break;
        }

        sb.AppendLine("\"");
      }
    }

    /// <summary>
    /// The value is computed before anything is appended, so a disposed request produces a single
    /// `name: null` line instead of a partial one. Any other exception propagates to FormatRequest.
    /// </summary>
    private static void FormatField(StringBuilder sb, string fieldName, Func<string> fieldValue)
    {
      try
      {
        var value = fieldValue();

        sb.Append(fieldName);
        sb.Append(": ");
        sb.AppendLine(value);
      }
      catch (ObjectDisposedException)
      {
        sb.Append(fieldName);
        sb.AppendLine(": null");
      }
    }

    /// <summary>
    /// Same as FormatField, but the value is wrapped in double quotes.
    /// </summary>
    private static void FormatQuotedField(StringBuilder sb, string fieldName, Func<string> fieldValue)
    {
      try
      {
        var value = fieldValue();

        sb.Append(fieldName);
        sb.Append(": \"");
        sb.Append(value);
        sb.AppendLine("\"");
      }
      catch (ObjectDisposedException)
      {
        sb.Append(fieldName);
        sb.AppendLine(": null");
      }
    }

    /// <summary>
    /// Builds the multi-line request dump for verbose tracing. Fields are indented by `indent`
    /// spaces and headers by twice that, 6 by default. On an unexpected exception the error is
    /// logged and the text built so far is still returned.
    /// </summary>
    private string FormatRequest(HttpListenerRequest request, int indent = 3)
    {
      var sb = Diagnostics.Tracing.ThreadStaticStringBuilder.Acquire(512);

      try
      {
        sb.Append(' ', indent); FormatQuotedField(sb, "ProtocolVersion", () => request.ProtocolVersion.ToString());
        sb.Append(' ', indent); FormatQuotedField(sb, "HttpMethod", () => request.HttpMethod.ToString(CultureInfo.InvariantCulture));
        sb.Append(' ', indent); FormatField(sb, "IsLocal", () => request.IsLocal.ToString(CultureInfo.InvariantCulture));
        sb.Append(' ', indent); FormatField(sb, "IsSecureConnection", () => request.IsSecureConnection.ToString(CultureInfo.InvariantCulture));
        sb.Append(' ', indent); FormatField(sb, "IsWebSocketRequest", () => request.IsWebSocketRequest.ToString(CultureInfo.InvariantCulture));
        sb.Append(' ', indent); FormatField(sb, "KeepAlive", () => request.KeepAlive.ToString(CultureInfo.InvariantCulture));
        sb.Append(' ', indent); FormatQuotedField(sb, "LocalEndPoint", () => request.LocalEndPoint.ToString());
        sb.Append(' ', indent); FormatQuotedField(sb, "RemoteEndPoint", () => request.RemoteEndPoint.ToString());
        sb.Append(' ', indent); FormatQuotedField(sb, "Url", () => request.Url.ToString());
        sb.Append(' ', indent); FormatField(sb, "ContentLength64", () => request.ContentLength64.ToString(CultureInfo.InvariantCulture));

        sb.Append(' ', indent);

        try
        {
          sb.AppendLine("Headers:");

          // Headers get double indentation so they nest visually under the "Headers:" label.
          FormatRequestHeaders(sb, request.Headers, indent * 2);
        }
        catch (ObjectDisposedException)
        {
          sb.AppendLine("Headers: null");
        }
      }
      catch (Exception e)
      {
        try
        {
          Log.Core.TraceError(new Diagnostics.Tracing.TC(m_tcms), "WebSocketListener.FormatRequest - Error: {0}", e);
        }
        catch
        {
        }
      }

      // Reached on both the normal and the error path, so the thread-static builder is always
      // released.
      return Diagnostics.Tracing.ThreadStaticStringBuilder.ReleaseToString(sb);
    }

    /// <summary>
    /// Only the caller whose exchange obtains the non-null listener stops it and goes on to
    /// base.Dispose; later calls return early. Stop runs before the base waits on the pump tasks,
    /// so the pumps can observe shutdown. The finalizer path skips the listener and runs only the
    /// base cleanup.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (m_httpListener == null)
          return;

        var httpListener = Interlocked.Exchange(ref m_httpListener, null);
        if (httpListener == null)
          return;

        try
        {
          httpListener.Stop();
        }
        catch (Exception e)
        {
          try
          {
            Log.Core.TraceError(new Diagnostics.Tracing.TC(m_tcms), "WebSocketListener.Dispose - Error: {0}", e);
          }
          catch
          {
          }
        }
      }

      base.Dispose(disposing);
    }
  }
}
