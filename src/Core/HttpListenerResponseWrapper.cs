/*
 * Exposes the status fields and Close of an HttpListenerResponse through IHttpListenerResponse.
 * Each getter and setter reads or writes the wrapped response directly, and Close closes that
 * response.
 */
using System.Net;

namespace Obrotro.Networking.WebSocket.Core
{
  internal sealed class HttpListenerResponseWrapper : IHttpListenerResponse
  {
    private readonly HttpListenerResponse m_response;

    public HttpListenerResponseWrapper(HttpListenerResponse response)
    {
      m_response = response;
    }

    public string StatusDescription
    {
      get { return m_response.StatusDescription; }
      set { m_response.StatusDescription = value; }
    }

    public int StatusCode
    {
      get { return m_response.StatusCode; }
      set { m_response.StatusCode = value; }
    }

    public void Close()
    {
      m_response.Close();
    }
  }
}
