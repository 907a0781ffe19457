using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Hub;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Represents a unit of work in an RPC system, containing either a request, reply or
    /// inbound event.
    /// </summary>
    class RpcWorkItem : IRpcHubRoundtripArgs, IRpcInspectorState, IRpcRoundtripArgs,
        IRpcInspectorContext, IRpcContext, IRpcContextCallerSide, IHaveRpcReplyInInspector,
        IRpcContextDispatchSide, IRpcTimesCallerSide, IRpcTimesDispatchSide, IRpcRequestInfo, IRpcReplyInfo,
        IOnRequestOutArgs, IOnRequestInArgs, IOnReplyOutArgs, IOnReplyInArgs
    {
        /// <summary>
        /// Shared instance built with the default constructor, so every field holds its default
        /// value, including null Request and Reply.
        /// </summary>
        public static readonly RpcWorkItem Empty = new RpcWorkItem();

        /// <summary>
        /// Reply type.
        /// </summary>
        protected RpcReplyTypes m_replyType;

        #region IRpcHubRoundtripArgs

        /// <summary>
        /// Casts the connection's Tag, so this only works when the hub stored an RpcHubConnection
        /// there; any other Tag throws InvalidCastException.
        /// </summary>
        RpcHubConnection IRpcHubRoundtripArgs.Connection => (RpcHubConnection)Connection.Tag;
        IRpcRequestInfo IRpcHubRoundtripArgs.RequestInfo => this;
        IRpcReplyInfo IRpcHubRoundtripArgs.ReplyInfo => this;

        #endregion

        #region IRpcRoundtripArgs

        RpcConnection IRpcRoundtripArgs.Connection => Connection;
        IRpcRequestInfo IRpcRoundtripArgs.RequestInfo => this;
        IRpcReplyInfo IRpcRoundtripArgs.ReplyInfo => this;

        #endregion

        #region IRpcInspectorContext

        RpcConnection IRpcInspectorContext.Connection => Connection;
        IRpcRequestInfo IRpcInspectorContext.RequestInfo => this;
        /// <summary>
        /// Inspectors see no reply info until a Reply has been attached, which lets them tell a
        /// request pass from a reply pass.
        /// </summary>
        IRpcReplyInfo IRpcInspectorContext.ReplyInfo => Reply == null ? null : this;
        IRpcTimesCallerSide IRpcInspectorContext.TimesCallerSide => this;
        IRpcTimesDispatchSide IRpcInspectorContext.TimesDispatchSide => this;

        #endregion

        #region IRpcRequestInfo

        string IRpcRequestInfo.MessageId => Request.MessageId;
        string IRpcRequestInfo.ServiceId => Request.ServiceId;
        string IRpcRequestInfo.OperationId => Request.OperationId;
        object[] IRpcRequestInfo.Args => Request.Args;
        IDictionary<string, string> IRpcRequestInfo.RequestHeaders => Request.Headers;

        #endregion

        #region IRpcContext

        public virtual RpcSemantics Semantic => RpcSemantics.None;

        #endregion

        #region IRpcReplyInfo

        public RpcReplyTypes ReplyType => m_replyType;
        IDictionary<string, string> IRpcReplyInfo.ReplyHeaders => Reply.Headers;
        object IRpcReplyInfo.Result => Reply.Result;
        Exception IRpcReplyInfo.Exception => m_exception;

        #endregion

        #region IRpcTimesCallerSide

        TimeSpan IRpcTimesCallerSide.MethodTime => Reply == null ? TimeSpan.Zero : Reply.MethodTime;
        TimeSpan IRpcTimesCallerSide.DispatchTime => Reply == null ? TimeSpan.Zero : Reply.DispatchTime;
        /// <summary>
        /// Time the dispatcher spent outside the method itself. Example: dispatch 12 ms and method
        /// 9 ms give a latency of 3 ms.
        /// </summary>
        TimeSpan IRpcTimesCallerSide.DispatchLatency => Reply == null ? TimeSpan.Zero : Reply.DispatchTime - Reply.MethodTime;
        TimeSpan IRpcTimesCallerSide.LocalElapsed => SendStopwatch.Elapsed;
        /// <summary>
        /// Caller-side elapsed time minus the method time. The result can be negative if the clocks
        /// drift or the figures come from different sources.
        /// </summary>
        TimeSpan IRpcTimesCallerSide.TotalLatency => Reply == null ? TimeSpan.Zero : SendStopwatch.Elapsed - Reply.MethodTime;
        /// <summary>
        /// Subtracts dispatch time (which already includes method time) and send time from the local
        /// elapsed time. Example: 50 - 12 - 4 gives 34 ms left for the network.
        /// </summary>
        TimeSpan IRpcTimesCallerSide.NetworkLatency => Reply == null ? TimeSpan.Zero : SendStopwatch.Elapsed - Reply.DispatchTime - SendTime;

        #endregion

        #region IRpcTimesDispatchSide

        TimeSpan IRpcTimesDispatchSide.MethodTime => Reply == null ? TimeSpan.Zero : Reply.MethodTime;
        /// <summary>
        /// Read live from ReplyStopwatch, so this value keeps growing until the reply is sent and
        /// throws if the stopwatch was never assigned.
        /// </summary>
        TimeSpan IRpcTimesDispatchSide.DispatchTime => ReplyStopwatch.Elapsed;
        TimeSpan IRpcTimesDispatchSide.DispatchLatency => Reply == null ? TimeSpan.Zero : ReplyStopwatch.Elapsed - Reply.MethodTime;

        #endregion

        /// <summary>
        /// Caller's side of the context.
        /// </summary>
        public IRpcContextCallerSide CallerSide => this;

        /// <summary>
        /// Dispatch's side of the context.
        /// </summary>
        public IRpcContextDispatchSide DispatchSide => Semantic < RpcSemantics.OneWayDispatch ? null : this;

        #region IRpcContextCallerSide

        bool IRpcContextCallerSide.Sticky { get => m_sticky; set => m_sticky = value; }
        TimeSpan? IRpcContextCallerSide.SendTimeout { get => m_sendTimeout; set => m_sendTimeout = value; }
        CancellationToken IRpcContextCallerSide.CancellationToken { get => m_cancellationToken; set => m_cancellationToken = value; }

        string IRpcContextCallerSide.GetOutboundRequestHeader(string key)
        {
            if (m_outboundRequestHeaders == null)
            {
                return null;
            }

            m_outboundRequestHeaders.TryGetValue(key, out string value);

            return value;
        }

        void IRpcContextCallerSide.SetOutboundRequestHeader(string key, string value)
        {
            if (m_outboundRequestHeaders == null)
            {
                m_outboundRequestHeaders = new Dictionary<string, string>(StringComparer.Ordinal);
            }
            m_outboundRequestHeaders[key] = value;
        }

        /// <summary>
        /// The getter creates the dictionary on first read, so callers can add headers without a
        /// null check; the setter may still store null.
        /// </summary>
        IDictionary<string, string> IRpcContextCallerSide.OutboundRequestHeaders
        {
            // This is because there's no guarantee that the setter was ever called.
            get
            {
                if (m_outboundRequestHeaders == null)
                {
                    m_outboundRequestHeaders = new Dictionary<string, string>(StringComparer.Ordinal);
                }
                return m_outboundRequestHeaders;
            }
            set
            {
                m_outboundRequestHeaders = value;
            }
        }

        string IRpcContextCallerSide.GetInboundReplyHeader(string key)
        {
            // Reads Reply without a null check, so this throws if no reply has arrived yet; only
            // null headers are treated as empty.
            if (Reply.Headers == null)
            {
                return null;
            }

            Reply.Headers.TryGetValue(key, out string value);

            return value;
        }

        IDictionary<string, string> IRpcContextCallerSide.InboundReplyHeaders => Reply.Headers;

        #endregion

        #region IRpcContextDispatchSide

        RpcConnection IRpcContextDispatchSide.Connection => this.Connection;

        string IRpcContextDispatchSide.GetInboundRequestHeader(string key)
        {
            if (Request.Headers == null)
            {
                return null;
            }

            Request.Headers.TryGetValue(key, out string value);

            return value;
        }

        string IRpcContextDispatchSide.GetOutboundReplyHeader(string key)
        {
            if (Reply.Headers == null)
            {
                return null;
            }

            Reply.Headers.TryGetValue(key, out string value);

            return value;
        }

        /// <summary>
        /// Reply must already exist; the headers dictionary is created on demand with ordinal key
        /// matching.
        /// </summary>
        void IRpcContextDispatchSide.SetOutboundReplyHeader(string key, string value)
        {
            var reply = Reply;
            if (reply.Headers == null)
            {
                reply.Headers = new Dictionary<string, string>(StringComparer.Ordinal);
            }
            Reply.Headers[key] = value;
        }

        IDictionary<string, string> IRpcContextDispatchSide.InboundRequestHeaders => Request.Headers;

        IDictionary<string, string> IRpcContextDispatchSide.OutboundReplyHeaders
        {
            get
            {
                var reply = Reply;
                if (reply.Headers == null)
                {
                    reply.Headers = new Dictionary<string, string>(StringComparer.Ordinal);
                }
                return Reply.Headers;
            }
            set => Reply.Headers = value;
        }

        #endregion

        /// <summary>
        /// Text inspector for reply event.
        /// </summary>
        public IRpcReplyInInspector ReplyInInspector { get => m_replyInInspector; set => m_replyInInspector = value; }

        #region IInspectorState

        object IRpcInspectorState.CallState { get => m_callState; set => m_callState = value; }

        object IRpcInspectorState.GetCallState(string key)
        {
            if (m_namedCallStates == null)
            {
                return null;
            }

            m_namedCallStates.TryGetValue(key, out object value);

            return value;
        }

        void IRpcInspectorState.SetCallState(string key, object value)
        {
            if (m_namedCallStates == null)
            {
                m_namedCallStates = new Dictionary<string, object>(StringComparer.Ordinal);
            }

            m_namedCallStates[key] = value;
        }

        /// <summary>
        /// Exposes the lazily created field as is, so this can return null before any SetCallState
        /// call.
        /// </summary>
        IDictionary<string, object> IRpcInspectorState.NamedCallStates { get => m_namedCallStates; set => m_namedCallStates = value; }

        #endregion

        #region IOnRequestInArgs

        void IOnRequestInArgs.SetArgs(object[] args) => Request.Args = args;
        void IOnRequestInArgs.SetInboundRequestHeaders(IDictionary<string, string> inboundRequestHeaders) => Request.Headers = inboundRequestHeaders;

        #endregion

        #region IOnRequestOutArgs

        void IOnRequestOutArgs.SetArgs(object[] args) => Request.Args = args;
        void IOnRequestOutArgs.SetOutboundRequestHeaders(IDictionary<string, string> outboundRequestHeaders) => Request.Headers = outboundRequestHeaders;

        #endregion

        #region IOnReplyInArgs

        void IOnReplyInArgs.SetResult(object result) => Reply.Result = result;
        void IOnReplyInArgs.SetInboundReplyHeaders(IDictionary<string, string> inboundReplyHeaders) => Reply.Headers = inboundReplyHeaders;

        #endregion

        #region IOnReplyOutArgs

        /// <summary>
        /// Stores the result and also sets ItemType, so an RpcFault result is sent as a fault
        /// instead of a normal result.
        /// </summary>
        void IOnReplyOutArgs.SetResult(object result) { Reply.Result = result; Reply.ItemType = result is RpcFault ? RpcItemType.Fault : RpcItemType.Reply; }
        void IOnReplyOutArgs.SetOutboundReplyHeaders(IDictionary<string, string> outboundReplyHeaders) => Reply.Headers = outboundReplyHeaders;

        #endregion

        /// <summary>
        /// Asserts that we're in dispatch
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [Conditional("DEBUG")]
        protected void AssertDispatchSide()
        {
            // Compiled only in DEBUG builds, so release builds skip this check entirely.
            if (DispatchSide == null)
            {
                throw new InvalidOperationException("Only supported during dispatch");
            }
        }

        #region Object

        /// <summary>
        /// Gets a debugging string of the RPC Item
        /// </summary>
        public override string ToString()
        {
            // Once a reply is attached, only its message id is shown, since the reply carries no
            // service or operation.
            if (Reply != null)
            {
                return $"Reply: MessageId={Reply.MessageId}";
            }
            return $"Request: ServiceId={Request.ServiceId}, OperationId={Request.OperationId}, MessageId={Request.MessageId}";
        }

        #endregion

        #region Public fields

        /// <summary>
        /// Headers of the outbound request
        /// </summary>
        internal IDictionary<string, string> m_outboundRequestHeaders;

        /// <summary>
        /// Exception to be thrown in case of error
        /// </summary>
        public Exception m_exception;

        /// <summary>
        /// Indicates whether to use a sticky connection or not.
        /// </summary>
        public bool m_sticky;

        /// <summary>
        /// The send timeout for the call.
        /// </summary>
        public TimeSpan? m_sendTimeout;

        /// <summary>
        /// The cancellation for the call.
        /// </summary>
        public CancellationToken m_cancellationToken;

        /// <summary>
        /// The text inspector state.
        /// </summary>
        public IRpcReplyInInspector m_replyInInspector;

        /// <summary>
        /// The text inspector specific call state
        /// </summary>
        public object m_callState;

        /// <summary>
        /// Named inspector call states
        /// </summary>
        private IDictionary<string, object> m_namedCallStates;

        /// <summary>
        /// Operation invoker.
        /// </summary>
        public OperationInvoker Invoker;

        /// <summary>
        /// Target object.
        /// </summary>
        public object Target;

        /// <summary>
        /// RPC connection.
        /// </summary>
        public RpcConnection Connection;

        /// <summary>
        /// Request to be sent or received.
        /// </summary>
        public RpcItem Request;

        /// <summary>
        /// Stopwatch that returns the time since the request was sent
        /// </summary>
        public Stopwatch SendStopwatch;

        /// <summary>
        /// How long the send took
        /// </summary>
        public TimeSpan SendTime;

        /// <summary>
        /// Stopwatch that returns the time since the reply was first received
        /// </summary>
        public Stopwatch ReplyStopwatch;

        /// <summary>
        /// Reply to be sent or received. Must be created if one generated
        /// by the processing.
        /// </summary>
        public RpcItem Reply;

        /// <summary>
        /// For known content types and matching write length hints a <see cref="SegmentedStream"/> would be added here.
        /// This is a different mechanism than the inbound and outbound binaries stream used in the dispatcher.
        /// </summary>
        public SegmentedStream BytesStream;

        /// <summary>
        /// Next work item in the chain of requests awaiting a reply.
        /// </summary>
        public RpcWorkItem Next;
        #endregion
    }
}
