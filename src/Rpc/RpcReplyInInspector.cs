/*
 * Adapts a caller-supplied delegate to the inbound reply inspector interface, so each OnReplyIn
 * call forwards its arguments to whichever delegate is currently stored.
 */
using System;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Used for inbound reply inspection.
    /// </summary>
    public sealed class RpcReplyInInspector : IRpcReplyInInspector
    {
        Action<IOnReplyInArgs> m_handleReply;

        public RpcReplyInInspector(Action<IOnReplyInArgs> handleReply)
        {
            // Construction requires a delegate, so a freshly built inspector always has one to
            // invoke.
            m_handleReply = handleReply ?? throw new ArgumentNullException(nameof(handleReply));
        }

        public Action<IOnReplyInArgs> HandleReply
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

        public void OnReplyIn(IOnReplyInArgs onReplyInArgs)
        {
            m_handleReply(onReplyInArgs);
        }
    }
}
