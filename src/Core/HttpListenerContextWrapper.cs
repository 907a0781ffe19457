/*
 * Adapts an HttpListenerContext to IHttpListenerContext. The request and response wrappers are
 * built once in the constructor, so every read of Request or Response returns the same wrapper
 * object.
 */
using System.Net;
using System.Security.Principal;

namespace Obrotro.Networking.WebSocket.Core
{
  internal sealed class HttpListenerContextWrapper : IHttpListenerContext
  {
    private readonly HttpListenerContext m_context;

    public HttpListenerContextWrapper(HttpListenerContext context)
    {
      m_context = context;
      Request = new HttpListenerRequestWrapper(m_context.Request);
      Response = new HttpListenerResponseWrapper(m_context.Response);
    }

    public IHttpListenerRequest Request { get; }

    public IHttpListenerResponse Response { get; }

    public IPrincipal User
    {
      get { return m_context?.User; }
    }
  }
}
