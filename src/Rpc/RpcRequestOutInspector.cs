using System;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Used for outbound request inspection. This is the only a synchronous request inspector that is a synchronous inspection point; subsequent events are asynchronous.
    /// </summary>
    public sealed class RpcRequestOutInspector : IRpcRequestOutInspector
    {
        Action<IOnRequestOutArgs> m_handleRequest;

        public RpcRequestOutInspector(Action<IOnRequestOutArgs> handleRequest)
        {
            // A handler is required up front, so a newly built inspector has something to call.
            if (handleRequest == null)
            {
                throw new ArgumentNullException(nameof(handleRequest));
            }

            m_handleRequest = handleRequest;
        }

        public Action<IOnRequestOutArgs> HandleRequest
        {
            get
            {
                return m_handleRequest;
            }
            set
            {
                // Replacing the handler affects only requests inspected after the assignment.
                m_handleRequest = value;
            }
        }

        public void OnRequestOut(IOnRequestOutArgs onRequestOutArgs)
        {
            // The handler runs synchronously before the request proceeds, and any exception it
            // throws propagates to the sender.
            m_handleRequest(onRequestOutArgs);
        }
    }
}
