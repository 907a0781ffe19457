/*
 * Turns a caller-supplied delegate into an inbound request inspector: OnRequestIn hands each
 * request's arguments straight to the delegate currently stored in the field.
 */
using System;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Used for inbound request inspection.
    /// </summary>
    public sealed class RpcRequestInInspector : IRpcRequestInInspector
    {
        Action<IOnRequestInArgs> m_handleRequest;

        public RpcRequestInInspector(Action<IOnRequestInArgs> handleRequest)
        {
            // The constructor refuses a null delegate with ArgumentNullException, so a new
            // instance starts with one to call.
            if (handleRequest == null)
            {
                throw new ArgumentNullException(nameof(handleRequest));
            }

            m_handleRequest = handleRequest;
        }

        public Action<IOnRequestInArgs> HandleRequest
        {
            get
            {
                return m_handleRequest;
            }
            set
            {
                m_handleRequest = value;
            }
        }

        public void OnRequestIn(IOnRequestInArgs onRequestInArgs)
        {
            m_handleRequest(onRequestInArgs);
        }
    }
}
