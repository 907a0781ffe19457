/*
 * Wraps a caller-supplied delegate as an outbound reply inspector; OnReplyOut passes its arguments
 * unchanged to the delegate held at the moment of the call.
 */
using System;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Used for outbound reply inspection.
    /// </summary>
    public sealed class RpcReplyOutInspector : IRpcReplyOutInspector
    {
        Action<IOnReplyOutArgs> m_handleReply;

        public RpcReplyOutInspector(Action<IOnReplyOutArgs> handleReply)
        {
            m_handleReply = handleReply ?? throw new ArgumentNullException(nameof(handleReply));
        }

        public Action<IOnReplyOutArgs> HandleReply
        {
            get
            {
                return m_handleReply;
            }
            set
            {
                m_handleReply = value;
            }
        }

        public void OnReplyOut(IOnReplyOutArgs onReplyOutArgs)
        {
            // The field is read at call time, so assigning HandleReply changes the handler for
            // every later reply.
            m_handleReply(onReplyOutArgs);
        }
    }
}
