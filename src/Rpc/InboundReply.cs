using System;
using System.Collections.Generic;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Use this class to inspect an outgoing reply from the service before it is handed off to the inbound channel.
    /// </summary>
    public sealed class InboundReply : IRpcReplyInInspector, IDisposable
    {
        /// <summary>
        /// Dispatcher exclusive. Headers of the service's reply to this call.
        /// </summary>
        public IDictionary<string, string> Headers;

        /// <summary>
        /// Use this to inspect the reply headers as a client-consumer. Anyone who doesn't want to handle the reply call directly should not use this.
        /// Instead use one of the other APIs which either deal with the IClientRequest or class-specific model abstraction. This allows the RPC system
        /// to able to hand the call back to the caller safely without having non-scoped access to what the caller does with this context memory.
        /// </summary>
        /// <param name="sticky">Sticky reply inspectors/handlers are more persistent in the normal RPC API and are not thread static (as of this build).</param>
        public InboundReply(bool sticky)
        {
            // The work item is created on first use, so this inspector can be attached even when
            // no call state exists yet on this context.
            var workItem = RpcContext._current.Value;
            if (workItem == null)
            {
                RpcContext._current.Value = workItem = new RpcWorkItem();
            }

            // This replaces any reply inspector already set on the work item. Dispose clears the
            // whole work item, not only this field.
            workItem.m_replyInInspector = this;
            workItem.m_sticky = sticky;
        }

        public InboundReply()
        {
            // The parameterless form registers through CallerSide rather than through the work
            // item directly.
            RpcContext.CallerSide.ReplyInInspector = this;
        }

        void IRpcReplyInInspector.OnReplyIn(IOnReplyInArgs onReplyInArgs)
        {
            // Headers stays null until a reply arrives and then holds the caller-side header
            // dictionary itself.
            Headers = onReplyInArgs.CallerSide.InboundReplyHeaders;
        }

        void IDisposable.Dispose()
        {
            // This clears the entire context slot, including any sticky setting and other state on
            // the work item.
            RpcContext._current.Value = null;
        }
    }
}
