/*
 * Exposes part of an HttpListenerRequest through IHttpListenerRequest. Each property forwards to
 * the wrapped request on every read, so no values are captured when the wrapper is constructed.
 */
using System;
using System.Collections.Specialized;
using System.Net;

namespace Obrotro.Networking.WebSocket.Core
{
  internal sealed class HttpListenerRequestWrapper : IHttpListenerRequest
  {
    private readonly HttpListenerRequest m_request;

    public HttpListenerRequestWrapper(HttpListenerRequest request)
    {
      m_request = request;
    }

    public Uri Url
    {
      get { return m_request.Url; }
    }

    public IPEndPoint RemoteEndPoint
    {
      get { return m_request.RemoteEndPoint; }
    }

    public IPEndPoint LocalEndPoint
    {
      get { return m_request.LocalEndPoint; }
    }

    public bool IsSecureConnection
    {
      get { return m_request.IsSecureConnection; }
    }

    public bool IsLocal
    {
      get { return m_request.IsLocal; }
    }

    /// <summary>
    /// Returns whatever collection the wrapped request returns; no copy is made here.
    /// </summary>
    public NameValueCollection Headers
    {
      get { return m_request.Headers; }
    }
  }
}
