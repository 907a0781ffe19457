/*
 * Completes RPC calls. ResultHandlerBase gives calls a completion surface whose methods do nothing
 * and report success. ResultHandler completes a synchronous call once, under the handler's own
 * monitor. Each completion path stores its outcome, runs the connection's reply-in inspector and
 * then the call's own, and logs and swallows any inspector error. It then pulses the monitor so a
 * thread waiting on this handler can continue. The cancel and exception paths also report to the
 * connection owner, and any later completion attempt returns false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection.Emit;
using System.Threading;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Base class for handling results of RPC calls.
    /// </summary>
    class ResultHandlerBase : RpcWorkItem, IRpcCall
    {
        #region IRpcCall

        /// <summary>
        /// Each IRpcCall view returns either this handler or its connection, so inspector and
        /// caller code read request, reply and timing data from the same work item fields.
        /// </summary>
        RpcConnection IRpcCall.Connection => Connection;
        IRpcRequestInfo IRpcCall.RequestInfo => this;
        IRpcReplyInfo IRpcCall.ReplyInfo => this;
        IRpcTimesCallerSide IRpcCall.TimesCallerSide => this;
        IRpcTimesDispatchSide IRpcCall.TimesDispatchSide => this;

        /// <summary>
        /// Goes through the virtual overload, so a subclass override such as ResultHandler's runs,
        /// and tags the source as IRpcCall.
        /// </summary>
        bool IRpcCall.TrySetCanceled(string message) => TrySetCanceled(message, RpcCallCancellationSource.IRpcCall);

        #endregion

        /// <summary>
        /// Constructs an instance with the specified request and connection
        /// </summary>
        /// <param name="request">The request item</param>
        /// <param name="rpcConnection">The connection</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public ResultHandlerBase(RpcItem request, RpcConnection rpcConnection)
        {
            // Started at construction, so the caller-side timings in RpcWorkItem (local elapsed,
            // total and network latency) are measured from when this handler was created.
            SendStopwatch = Stopwatch.StartNew();
            Request = request;
            Connection = rpcConnection;
        }

        /// <summary>
        /// Sets the result of the RPC call
        /// </summary>
        /// <param name="reply">The reply item</param>
        /// <returns>True, always</returns>
        public virtual bool TrySetResult(RpcItem reply) => true;
        /// <summary>
        /// Sets the call as canceled
        /// </summary>
        /// <param name="message">An informational message</param>
        /// <param name="cancellationSource">The source of the cancellation</param>
        /// <returns>True, always</returns>
        public virtual bool TrySetCanceled(string message, RpcCallCancellationSource cancellationSource) => true;
        /// <summary>
        /// Sets the call as having thrown an exception
        /// </summary>
        /// <param name="reply">The receive item</param>
        /// <param name="exception">An exception</param>
        /// <returns>True, always</returns>
        public virtual bool TrySetException(RpcItem reply, Exception exception) => true;

        /// <summary>
        /// From <see cref="RpcWorkItem"/>. This handler does not accept replies.
        /// </summary>
        public override RpcSemantics Semantic => RpcSemantics.OneWay;

        /// <summary>
        /// Gets a task that can be awaited.
        /// </summary>
        public virtual System.Threading.Tasks.Task GetTask() => null;
    }

    /// <summary>
    /// Handler for synchronous calls that don't use a task.
    /// </summary>
    sealed class ResultHandler : ResultHandlerBase, IRpcReplyInfo
    {
        /// <summary>
        /// Result to be returned in case of success.
        /// </summary>
        public object Result;

        /// <summary>
        /// Reads Reply.Headers, so it holds data only once TrySetResult or TrySetException has
        /// stored a reply; TrySetCanceled leaves Reply as it was.
        /// </summary>
        IDictionary<string, string> IRpcReplyInfo.ReplyHeaders => Reply.Headers;
        /// <summary>
        /// Returns the Result field rather than Reply.Result. During the inspector calls this is
        /// the value copied from the reply before they ran.
        /// </summary>
        object IRpcReplyInfo.Result => Result;
        Exception IRpcReplyInfo.Exception => m_exception;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="request">Request to be used to create result task.</param>
        /// <param name="rpcConnection"></param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public ResultHandler(RpcItem request, RpcConnection rpcConnection) : base(request, rpcConnection)
        {
        }

        /// <summary>
        /// From <see cref="RpcWorkItem"/>. This will return true if a reply can be requested.
        /// </summary>
        public override RpcSemantics Semantic => RpcSemantics.Synchronows;

        /// <summary>
        /// Sets the result for the task.
        /// </summary>
        /// <param name="reply">The result of the task.</param>
        /// <returns>True if the result was set on this call, or false if already set due to time-out.</returns>
        public override bool TrySetResult(RpcItem reply)
        {
            // All three completion methods lock on this handler, and Monitor.Pulse needs that same
            // lock. A waiter must wait on this object for the pulse to reach it.
            lock (this)
            {
                // Target doubles as the completion marker: null means pending, and the first
                // completer sets it to an empty string. Example: a timeout cancels first, so a
                // reply that arrives later hits this check and returns false without touching
                // Result.
                if (Target != null) return false;
                Target = string.Empty;

                Reply = reply;
                Result = reply.Result;
                // The connection-wide inspector runs first, then the per-call inspector held in
                // m_replyInInspector. The else branch below covers the case where only the
                // per-call one is set.
                if (Connection.m_replyInInspector != null)
                {
                    // Set before any inspector runs, so ReplyType reads Result inside OnReplyIn.
                    m_replyType = RpcReplyTypes.Result;
                    // Makes this call the ambient RpcContext while inspectors run, so inspector
                    // code can reach the call's state without being passed it.
                    RpcContext._current.Value = this;
                    try
                    {
                        Connection.m_replyInInspector.OnReplyIn(this);
                    }
                    catch (Exception e)
                    {
                        // Logged and swallowed so a failing connection inspector neither blocks
                        // the per-call inspector nor leaves the call uncompleted.
                        Log.Rpc.TraceError(
                            $"{nameof(ResultHandler)}.{nameof(TrySetResult)} - {nameof(Connection)}'s {nameof(IRpcReplyInInspector.OnReplyIn)} failed. Error: {{0}}",
                            e);
                    }
                    // Runs after the connection inspector, so it sees any changes that inspector
                    // made to the reply.
                    if (m_replyInInspector != null)
                    {
                        try
                        {
                            m_replyInInspector.OnReplyIn(this);
                        }
                        catch (Exception e)
                        {
                            Log.Rpc.TraceError(
                                $"{nameof(ResultHandler)}.{nameof(TrySetResult)} - {nameof(RpcContext)}'s {nameof(IRpcReplyInInspector.OnReplyIn)} failed. Error: {{0}}",
                                e);
                        }
                    }
                    // Cleared after the inspectors so the ambient context does not go on pointing
                    // at a finished call.
                    RpcContext._current.Value = null;
                }
                else if (m_replyInInspector != null)
                {
                    // Same sequence as above, but with only the per-call inspector.
                    m_replyType = RpcReplyTypes.Result;
                    RpcContext._current.Value = this;
                    try
                    {
                        m_replyInInspector.OnReplyIn(this);
                    }
                    catch (Exception e)
                    {
                        Log.Rpc.TraceError(
                            $"{nameof(ResultHandler)}.{nameof(TrySetResult)} - {nameof(RpcContext)}'s {nameof(IRpcReplyInInspector.OnReplyIn)} failed. Error: {{0}}",
                            e);
                    }
                    RpcContext._current.Value = null;
                }

                // An inspector's SetResult replaces Reply.Result, which the caller gets from here.
                Result = reply.Result;

                // Wakes one thread waiting on this handler. That thread resumes only after the
                // lock is released when this method returns.
                Monitor.Pulse(this);
                return true;
            }
        }

        /// <summary>
        /// Cancels this task.
        /// </summary>
        /// <returns>True if the result was set on this call, or false if already set due to time-out.</returns>
        public override bool TrySetCanceled(string message, RpcCallCancellationSource cancellationSource)
        {
            // Same once-only guard as TrySetResult, so a cancel that loses the race to a reply has
            // no effect and returns false.
            lock (this)
            {
                if (Target != null) return false;
                Target = string.Empty;

                // Created before the inspectors run so they can read it through
                // IRpcReplyInfo.Exception. The message given by the canceller becomes the
                // exception text.
                m_exception = new System.Threading.Tasks.TaskCanceledException(message);
                if (Connection.m_replyInInspector != null)
                {
                    // Inspectors see Cancelled as the reply type. No reply item is stored on this
                    // path.
                    m_replyType = RpcReplyTypes.Cancelled;
                    RpcContext._current.Value = this;
                    try
                    {
                        Connection.m_replyInInspector.OnReplyIn(this);
                    }
                    catch (Exception e)
                    {
                        Log.Rpc.TraceError(
                            $"{nameof(ResultHandler)}.{nameof(TrySetCanceled)} - {nameof(Connection)}'s {nameof(IRpcReplyInInspector.OnReplyIn)} failed. Error: {{0}}",
                            e);
                    }
                    if (m_replyInInspector != null)
                    {
                        try
                        {
                            m_replyInInspector.OnReplyIn(this);
                        }
                        catch (Exception e)
                        {
                            Log.Rpc.TraceError(
                                $"{nameof(ResultHandler)}.{nameof(TrySetCanceled)} - {nameof(RpcContext)}'s {nameof(IRpcReplyInInspector.OnReplyIn)} failed. Error: {{0}}",
                                e);
                        }
                    }
                    RpcContext._current.Value = null;
                }
                else if (m_replyInInspector != null)
                {
                    m_replyType = RpcReplyTypes.Cancelled;
                    RpcContext._current.Value = this;
                    try
                    {
                        m_replyInInspector.OnReplyIn(this);
                    }
                    catch (Exception e)
                    {
                        Log.Rpc.TraceError(
                            $"{nameof(ResultHandler)}.{nameof(TrySetCanceled)} - {nameof(RpcContext)}'s {nameof(IRpcReplyInInspector.OnReplyIn)} failed. Error: {{0}}",
                            e);
                    }
                    RpcContext._current.Value = null;
                }

                // The waiter is pulsed before the owner is told, but it cannot run until the owner
                // call below finishes and the lock is released.
                Monitor.Pulse(this);

                // A failure in the owner's handler is logged and the method still returns true,
                // because the call is already marked complete.
                try
                {
                    //  Notify connection of failure to send
                    Connection.m_owner.OnCallCancelled(Connection, cancellationSource, this, message, m_exception);
                }
                catch (Exception e)
                {
                    Log.Rpc.TraceError(
                        $"{nameof(ResultHandler)}.{nameof(TrySetCanceled)} - Connection owner's {nameof(RpcConnection.m_owner.OnCallCancelled)} failed. Error: {{0}}",
                        e);
                }

                return true;
            }
        }

        /// <summary>
        /// Completes the call with a failure. It stores both the reply item, which may carry
        /// headers, and the exception the caller will see.
        /// </summary>
        public override bool TrySetException(RpcItem reply,Exception exception)
        {
            lock (this)
            {
                // Same once-only completion guard as the other two paths.
                if (Target != null) return false;
                Target = string.Empty;

                // Stored before the inspectors run so they can read both the exception and the
                // reply through IRpcReplyInfo.
                m_exception = exception;
                Reply = reply;
                if (Connection.m_replyInInspector != null)
                {
                    // Inspectors see Exception as the reply type.
                    m_replyType = RpcReplyTypes.Exception;
                    RpcContext._current.Value = this;
                    try
                    {
                        Connection.m_replyInInspector.OnReplyIn(this);
                    }
                    catch (Exception e)
                    {
                        Log.Rpc.TraceError(
                            $"{nameof(ResultHandler)}.{nameof(TrySetException)} - {nameof(Connection)}'s {nameof(IRpcReplyInInspector.OnReplyIn)} failed. Error: {{0}}",
                            e);
                    }
                    if (m_replyInInspector != null)
                    {
                        try
                        {
                            m_replyInInspector.OnReplyIn(this);
                        }
                        catch (Exception e)
                        {
                            Log.Rpc.TraceError(
                                $"{nameof(ResultHandler)}.{nameof(TrySetException)} - {nameof(RpcContext)}'s {nameof(IRpcReplyInInspector.OnReplyIn)} failed. Error: {{0}}",
                                e);
                        }
                    }
                    RpcContext._current.Value = null;
                }
                else if (m_replyInInspector != null)
                {
                    // Only the per-call inspector runs here, with the same context handling as
                    // above.
                    m_replyType = RpcReplyTypes.Exception;
                    RpcContext._current.Value = this;
                    try
                    {
                        m_replyInInspector.OnReplyIn(this);
                    }
                    catch (Exception e)
                    {
                        Log.Rpc.TraceError(
                            $"{nameof(ResultHandler)}.{nameof(TrySetException)} - {nameof(RpcContext)}'s {nameof(IRpcReplyInInspector.OnReplyIn)} failed. Error: {{0}}",
                            e);
                    }
                    RpcContext._current.Value = null;
                }

                // The owner hears of the failure while the lock is still held, before the waiting
                // thread is pulsed.
                Connection.m_owner.OnCallFailed(Connection, this,exception);
                Monitor.Pulse(this);

                // Reaching here means this call performed the completion. Later attempts stop at
                // the Target check.
                return true;
            }
        }
    }
}
