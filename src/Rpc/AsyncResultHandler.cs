namespace Obrotro.Networking.WebSocket.Rpc
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Obrotro.Networking.WebSocket.Core;
    using Obrotro.Networking.WebSocket.Tracing;

    /// <summary>
    /// Handler for calls that complete a task: SendAsync, and BeginSend without a callback.
    /// </summary>
    internal class AsyncResultHandler<TResult> : ResultHandlerBase, IRpcReplyInfo
    {
        /// <summary>
        /// Completed once, by the first of TrySetResult, TrySetCanceled and TrySetException.
        /// </summary>
        public readonly TaskCompletionSource<TResult> Tcs;

        /// <summary>
        /// The timeout of the call, canceled when the call completes.
        /// </summary>
        public IDeferredSchedulerWorkItem WorkItem;

        /// <summary>
        /// The call's registration on the RpcContext's cancellation token, removed when the call completes.
        /// </summary>
        public CancellationTokenRegistration CancellationRegistration;

        private readonly RpcSemantics m_semantic;

        /// <summary>
        /// For SendAsync: the task's AsyncState is this call, so RpcRemoteCancel can find it.
        /// </summary>
        public AsyncResultHandler(RpcItem request, RpcConnection rpcConnection) : base(request, rpcConnection)
        {
            Tcs = new TaskCompletionSource<TResult>(this, TaskCreationOptions.RunContinuationsAsynchronously);
            m_semantic = RpcSemantics.Async;
        }

        /// <summary>
        /// For BeginSend: the task is the IAsyncResult, so its AsyncState is the caller's state.
        /// </summary>
        public AsyncResultHandler(RpcItem request, RpcConnection rpcConnection, object state) : this(request, rpcConnection, state, RpcSemantics.Apm)
        {
        }

        protected AsyncResultHandler(RpcItem request, RpcConnection rpcConnection, object state, RpcSemantics semantic) : base(request, rpcConnection)
        {
            Tcs = new TaskCompletionSource<TResult>(state, TaskCreationOptions.RunContinuationsAsynchronously);
            m_semantic = semantic;
        }

        IDictionary<string, string> IRpcReplyInfo.ReplyHeaders => Reply?.Headers;
        object IRpcReplyInfo.Result => Reply?.Result;
        Exception IRpcReplyInfo.Exception => m_exception;

        public override RpcSemantics Semantic => m_semantic;

        public override bool TrySetResult(RpcItem reply)
        {
            lock (this)
            {
                if (!TryComplete())
                {
                    return false;
                }
                Reply = reply;
                OnReplyIn(RpcReplyTypes.Result, nameof(TrySetResult));
            }
            // Read after the inspectors, which may replace the result.
            var result = reply.Result;
            try
            {
                Tcs.TrySetResult(result == null ? default : (TResult)result);
            }
            catch (InvalidCastException exception)
            {
                Tcs.TrySetException(exception);
            }
            return true;
        }

        public override bool TrySetCanceled(string message, RpcCallCancellationSource cancellationSource)
        {
            lock (this)
            {
                if (!TryComplete())
                {
                    return false;
                }
                m_exception = new TaskCanceledException(message);
                OnReplyIn(RpcReplyTypes.Cancelled, nameof(TrySetCanceled));
            }
            // The exception keeps the message, which a plain canceled task would lose.
            Tcs.TrySetException(m_exception);
            try
            {
                Connection.m_owner.OnCallCancelled(Connection, cancellationSource, this, message, m_exception);
            }
            catch (Exception e)
            {
                Log.Rpc.TraceError($"AsyncResultHandler.TrySetCanceled - Connection owner's OnCallCancelled failed. Error: {{0}}", e);
            }
            return true;
        }

        public override bool TrySetException(RpcItem reply, Exception exception)
        {
            lock (this)
            {
                if (!TryComplete())
                {
                    return false;
                }
                m_exception = exception;
                Reply = reply;
                OnReplyIn(RpcReplyTypes.Exception, nameof(TrySetException));
            }
            Tcs.TrySetException(exception);
            Connection.m_owner.OnCallFailed(Connection, this, exception);
            return true;
        }

        /// <summary>
        /// Target is the one-shot "completed" flag, as in ResultHandler. Completing also stops the
        /// timeout and removes the cancellation registration.
        /// </summary>
        private bool TryComplete()
        {
            if (Target != null)
            {
                return false;
            }
            Target = string.Empty;
            CancellationRegistration.Unregister();
            var workItem = WorkItem;
            if (workItem != null)
            {
                StaticThreadPoolDeferredScheduler.Instance.TryCancel(workItem);
            }
            return true;
        }

        /// <summary>
        /// Runs the connection's reply-in inspector, then the call's own, with the context set to
        /// this call. Inspector failures are logged and swallowed.
        /// </summary>
        private void OnReplyIn(RpcReplyTypes replyType, string method)
        {
            var connectionInspector = Connection.m_replyInInspector;
            var callInspector = m_replyInInspector;
            if (connectionInspector == null && callInspector == null)
            {
                return;
            }
            m_replyType = replyType;
            RpcContext._current.Value = this;
            if (connectionInspector != null)
            {
                try
                {
                    connectionInspector.OnReplyIn(this);
                }
                catch (Exception e)
                {
                    Log.Rpc.TraceError($"AsyncResultHandler.{method} - Connection's OnReplyIn failed. Error: {{0}}", e);
                }
            }
            if (callInspector != null)
            {
                try
                {
                    callInspector.OnReplyIn(this);
                }
                catch (Exception e)
                {
                    Log.Rpc.TraceError($"AsyncResultHandler.{method} - RpcContext's OnReplyIn failed. Error: {{0}}", e);
                }
            }
            RpcContext._current.Value = null;
        }
    }
}
