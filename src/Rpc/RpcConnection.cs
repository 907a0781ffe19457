using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Hub;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Rpc;
/// <summary>
/// Each instance belongs to one RpcClient (m_owner) and reads shared state from it: the proxy
/// factories, the pending-call dictionary m_resultHandlers, the encoder and decoder, the message id
/// counter and the thread pools that run send, dispatch and bytes work. The inspector interfaces
/// are satisfied by the four settable inspector properties, whose starting values are copied from
/// the owner in the constructors.
/// </summary>
public class RpcConnection : IDatagramHandler,
                             IHaveRpcRequestReplyInspectors,
                             IHaveRpcInspectorsCallerSide,
                             IHaveRpcRequestOutInspector,
                             IHaveRpcReplyInInspector,
                             IHaveRpcInspectorsDispatchSide,
                             IHaveRpcRequestInInspector,
                             IHaveRpcReplyOutInspector
{
   /// <inheritdoc />
   /// <summary>Serializes a connection with a RpcSendWorker or a RpcPlusBytesSendWorker.</summary>
   private sealed class RpcSendTarget : IDispatchThreadPoolTarget
   {
      private readonly RpcConnection m_connection;

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public RpcSendTarget(RpcConnection connection)
      {
         m_connection = connection;
      }

      /// <inheritdoc />
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      void IDispatchThreadPoolTarget.Dispatch()
      {
         // Drains the send queue in batches without any RpcPlusBytes handling; it is the
         // m_sendWorkItem chosen when bytes are not enabled, and EnqueueWorkItem schedules it on
         // the owner's send pool.
         m_connection.RpcSendWorker();
      }
   }

   /// <summary>
   /// Send-pool target used when RpcPlusBytes is enabled; each run drains queued RPC items, raw
   /// byte streams and wake-up items together.
   /// </summary>
   private sealed class RpcPlusBytesSendTarget : IDispatchThreadPoolTarget
   {
      private readonly RpcConnection m_connection;

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public RpcPlusBytesSendTarget(RpcConnection connection)
      {
         m_connection = connection;
      }

      /// <inheritdoc />
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      void IDispatchThreadPoolTarget.Dispatch()
      {
         // A null stream tells RpcPlusBytesSendWorker to dequeue from m_sendQueue instead of
         // sending one prepared chunk.
         m_connection.RpcPlusBytesSendWorker(null);
      }
   }

   /// <summary>
   /// Carries one chunk already read from a source stream so it is sent on the owner's streaming
   /// pool, apart from the send pool, while the unit of m_queueCount held for it stays in place.
   /// </summary>
   private sealed class RpcPlusBytesStreamingTarget : IDispatchThreadPoolTarget
   {
      private readonly RpcConnection      m_connection;
      private readonly SegmentedStream m_segmentedStream;

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public RpcPlusBytesStreamingTarget(RpcConnection connection, SegmentedStream segmentedStream)
      {
         m_connection    = connection;
         m_segmentedStream = segmentedStream;
      }

      /// <inheritdoc />
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      void IDispatchThreadPoolTarget.Dispatch()
      {
         // Passing the chunk makes the worker skip dequeuing and send this stream alone as one
         // bytes message counted toward pending acks.
         m_connection.RpcPlusBytesSendWorker(m_segmentedStream);
      }
   }

   /// <summary>
   /// Read-only view of a pending call handed out by EnumerateCalls; every property forwards to the
   /// wrapped handler through its IRpcCall interface.
   /// </summary>
   private sealed class EnumerateCallsItem : IRpcCall
   {
      private readonly ResultHandlerBase m_resultHandler;

      public EnumerateCallsItem(ResultHandlerBase rpcCall)
      {
         m_resultHandler = rpcCall;
      }

      /// <inheritdoc />
      public RpcConnection Connection => ((IRpcCall)m_resultHandler).Connection;

      /// <inheritdoc />
      public IRpcRequestInfo RequestInfo => ((IRpcCall)m_resultHandler).RequestInfo;

      /// <inheritdoc />
      public IRpcReplyInfo ReplyInfo => ((IRpcCall)m_resultHandler).ReplyInfo;

      /// <inheritdoc />
      public IRpcTimesCallerSide TimesCallerSide => ((IRpcCall)m_resultHandler).TimesCallerSide;

      /// <inheritdoc />
      public IRpcTimesDispatchSide TimesDispatchSide => ((IRpcCall)m_resultHandler).TimesDispatchSide;

      /// <inheritdoc />
      bool IRpcCall.TrySetCanceled(string message)
      {
         // Cancelling through this view tags the cancellation with ConnectionEnumerateCalls, so it
         // can be told apart from CancelCalls, disconnect or caller-token cancellations.
         return m_resultHandler.TrySetCanceled(message, RpcCallCancellationSource.ConnectionEnumerateCalls);
      }
   }

   /// <summary>
   /// Work item for a request whose operation is one-way: it is queued on the owner's one-way
   /// dispatch pool and no reply is produced for it.
   /// </summary>
   private sealed class OneWayReceiveWorkItem : RpcWorkItem, IDispatchThreadPoolTarget
   {
      /// <inheritdoc />
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      void IDispatchThreadPoolTarget.Dispatch()
      {
         // DispatchDatagram sets Connection to the connection the request is dispatched on, so the
         // call uses that connection's inspectors and owner.
         Connection.OneWayDispatch(this);
      }

      /// <inheritdoc />
      public override RpcSemantics Semantic => RpcSemantics.OneWayDispatch;
   }

   /// <summary>
   /// Work item for an operation without a continuation function; dispatching it fills in Reply and
   /// requeues the same item for sending.
   /// </summary>
   private sealed class SynchronousReceiveWorkItem : RpcWorkItem, IDispatchThreadPoolTarget
   {
      /// <inheritdoc />
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      void IDispatchThreadPoolTarget.Dispatch()
      {
         // Runs on the owner's dispatch pool; the reply is queued only after the service method
         // returns or throws.
         Connection.SynchronousDispatch(this);
      }

      /// <inheritdoc />
      public override RpcSemantics Semantic => RpcSemantics.SynchronowsDispatch;
   }

   /// <summary>
   /// Work item for an operation that has a continuation function, meaning the service method
   /// returns a Task; its reply is queued when that task finishes.
   /// </summary>
   private sealed class AsyncReceiveWorkItem : RpcWorkItem, IDispatchThreadPoolTarget
   {
      /// <inheritdoc />
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      void IDispatchThreadPoolTarget.Dispatch()
      {
         // Runs on the owner's async dispatch pool; the pool thread is released once the task is
         // started and its continuations attached.
         Connection.AsyncDispatch(this);
      }

      /// <inheritdoc />
      public override RpcSemantics Semantic => RpcSemantics.AsyncDispatch;
   }

   /// <summary>Implements a BytesWorkItem target.</summary>
   internal sealed class BytesWorkItem : IDispatchThreadPoolTarget
   {
      /// <summary>Connection.</summary>
      public RpcConnection Connection;

      /// <summary>Bytes.</summary>
      public ReceiveStream Bytes;

      /// <inheritdoc />
      public void Dispatch()
      {
         // Hands one received raw-bytes datagram (message type 65534) to the connection's bytes
         // receiver on the bytes dispatch pool.
         try
         {
            // The receiver has the stream only for the duration of this call; Cleanup runs in
            // finally once it returns or throws, so any data it needs later must be copied out
            // first.
            Connection.m_bytesReceiver.BytesReceived(Connection, Bytes);
         }
         catch (Exception exception)
         {
            // This indicates that the consuming application may have a bug, as consumers are expected to handle the exception.
            var tc = new TC(Connection.m_owner.m_tcms);
            // Exceptions from the receiver are logged and swallowed so one failing consumer does
            // not take down the bytes dispatch pool thread.
            tc.Add("ConnectionId", Connection.m_connectionId);
            Log.Rpc.TraceError(tc, "BytesWorkItem.Dispatch - Error: {0}", exception);
         }
         finally
         {
            // DispatchDatagram set IsSegmentsOwner before queuing this item, which makes this
            // worker responsible for releasing the stream's segments.
            Bytes.Cleanup();
         }
      }
   }

   /// <summary>
   /// Appended to every AppSerializationBroken trace so encode and decode failures point at the
   /// application's contract types.
   /// </summary>
   private const string AppSerializationBrokenLine2  = " \nThe consuming application or component (NOT the WebSocket lib) has a serialization bug.";
   /// <summary>
   /// Cancellation message passed when the token from RpcContext's caller side fires for a call.
   /// </summary>
   private const string RpcContextCallerSideCancellationToken = "Triggered by RpcContext.CallerSide.CancellationToken.";
   /// <summary>
   /// Flow-control offsets on m_queueCount. Closing subtracts TwoB, driving the counter far below
   /// zero so no increment in EnqueueWorkItem can reach 1 and schedule a worker; reopening adds it
   /// back. Plain path example: counter 5 with 3 items taken, minus TwoB gives -1,999,999,995, plus
   /// OneB minus 3 gives -999,999,998; two new enqueues make -999,999,996, and RpcOpenFlowControl's
   /// plus OneB yields 4, the 2 left over and the 2 new items.
   /// </summary>
   private const int OneB = 1000000000;
   /// <summary>
   /// Twice OneB, so one close can be undone in two OneB steps, as the plain worker does, or by a
   /// single TwoB add, as the RpcPlusBytes ack handling does.
   /// </summary>
   private const int TwoB = 2000000000;

   /// <summary>
   /// Owning client; supplies options, encoder, decoder, thread pools, the message id counter and
   /// the pending-call dictionary shared by all its connections.
   /// </summary>
   internal readonly RpcClient m_owner;

   /// <summary>
   /// Fixed at construction; the on-demand constructor sets it to true.
   /// </summary>
   private readonly bool m_isClient;

   /// <summary>
   /// Also the lock object for source streams and the value of SyncRoot; it is an empty string
   /// until SetIdAndTransport runs on an on-demand connection.
   /// </summary>
   private string m_connectionId;

   /// <summary>
   /// Null before an on-demand connection is set up and after a non-virtual disconnect;
   /// IsClosedOrClosing and ThrowObjectDisposedExceptionIfApplicable both treat null as closed.
   /// </summary>
   private IRpcWebSocketTransport m_webSocketTransport;

   /// <summary>
   /// ServiceId to invoker, built by SetupTargets with ordinal comparison; set to null by
   /// InternalDisconnectedAsync after the targets are disposed.
   /// </summary>
   private Dictionary<string, ServiceInvoker> m_serviceInvokers;

   /// <summary>RpcProxyFactory ServiceIndex Slots.</summary>
   internal object[] m_proxies;

   /// <summary>
   /// Either RpcSendTarget or RpcPlusBytesSendTarget depending on whether bytes are enabled; the
   /// same instance is requeued every time work remains.
   /// </summary>
   private IDispatchThreadPoolTarget m_sendWorkItem;

   /// <summary>
   /// Holds outgoing requests, replies, byte streams and empty wake-up items. It doubles as the
   /// closed marker: InternalDisconnectedAsync swaps it to null, after which EnqueueWorkItem throws
   /// NullReferenceException and callers report ObjectDisposedException.
   /// </summary>
   private ConcurrentQueue<RpcWorkItem> m_sendQueue;

   /// <summary>
   /// A <see cref="ConcurrentQueue{T}" /> to manage 1) concurrent thread on IDispatchThreadPoolTarget and 2) if there is no thread, schedule one.
   /// </summary>
   private int m_queueCount;

   /// <summary>
   /// Set from the owner's bytes service in SetupTargets; DispatchDatagram's 65534 branch queues
   /// BytesWorkItems that call it.
   /// </summary>
   private IRpcBytesReceiver m_bytesReceiver;

   /// <summary>
   /// RpcPlusBytes Queue of SendSemgentStreams for which to notify the Task returned by `InternalSendBytesAsync` when the client has acknoweledged receipt
   /// therefore notifying the caller that the bytes stream has been transmitted and it is safe to reuse or free the source of the buffer.
   /// </summary>
   private ConcurrentQueue<Obrotro.Networking.WebSocket.Core.SegmentedStream> m_notifyAckedQueue;

   /// <summary>Used as a simple round-robin balancer for source streams.</summary>
   private int m_sourceStreamSlot;

   /// <summary>RpcPlusBytes SourceStream.</summary>
   private RpcBytesSourceStream[] m_sourceStreams;

   /// <summary>RpcPlusBytes TargetStreams.</summary>
   private RpcBytesTargetStream[] m_targetStreams;

   /// <summary>
   /// Number of outstanding acknowledgments of size one for request/replies and those sent with SendBytesAsync.
   /// This is the number of outstanding buffers that were sent by the peer we have not acknowledged after dispatching.
   /// </summary>
   private int m_pendingAcks;

   /// <summary>Cached value of RpcClient.Options.MaxPendingAcks since it doesn't change while running.</summary>
   private readonly short m_maxPendingAcks;

   /// <summary>
   /// The four inspector fields start as the owner's inspectors and can be replaced per connection
   /// through the public properties; a null field skips that inspection step.
   /// </summary>
   internal IRpcRequestOutInspector m_requestOutInspector;

   internal IRpcRequestInInspector m_requestInInspector;

   internal IRpcReplyOutInspector m_replyOutInspector;

   internal IRpcReplyInInspector m_replyInInspector;

   /// <summary>
   /// Application data, but also read by DatagramReceived: an RpcHubConnection here changes the log
   /// text and enables the gateway retry path.
   /// </summary>
   private object m_tag;

   /// <summary>
   /// Default used by the DisconnectAsync overloads that take no timeout.
   /// </summary>
   public static TimeSpan DefaultDisconnectTimeout => Constants.TimeSpanTenSeconds;

   /// <summary>Gets reference to the RpcClient for which this RpcConnection was created.</summary>
   public RpcClient Owner
   {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => m_owner;
   }

   /// <summary>If this connection was creatd for a client then IsClient is true.</summary>
   public bool IsClient
   {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => m_isClient;
   }
   
   /// <summary>
   /// If a RpcPlusBytes sub-protocol was negotiated then BytesEnabled is true otherwise it is false.
   /// </summary>
   public bool BytesEnabled
   {
      // m_notifyAckedQueue is created only when bytes are enabled, so its presence is the flag
      // every bytes API and the ack handling test.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => m_notifyAckedQueue != null;
   }
   
   /// <summary>A Unique Id created by RpcServer for each new RpcConnection.</summary>
   public string ConnectionId
   {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => m_connectionId;
   }

   /// <summary>
   /// Gets a bool indicating if Close/CloseAsync has been invoked or if the remote endpoint has initiated a close.
   /// </summary>
   public bool IsClosedOrClosing
   {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
         // m_sendQueue is null before SetIdAndTransport on an on-demand connection and from the
         // start of InternalDisconnectedAsync, so both count as closed.
         if (m_sendQueue == null)
            return true;

         // Read once into a local because a disconnect can null the field between the null test
         // and the IsClosedOrClosing call.
         var webSocketTransport = m_webSocketTransport;
         if (webSocketTransport == null || webSocketTransport.IsClosedOrClosing)
            return true;

         // A stopped owner makes every one of its connections report closed.
         return !m_owner.IsStarted;
      }
   }

   /// <summary>Gets or sets an object of application defined data for the application.</summary>
   public object Tag
   {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => m_tag;

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => m_tag = value;
   }

   /// <summary>
   /// Number of outstanding acknowledgments of size one for request/replies and those sent with SendBytesAsync.
   /// This is the number of outstanding buffers that were sent by the peer we have not acknowledged after dispatching.
   /// </summary>
   public int PendingAcks
   {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => m_pendingAcks;
   }

   /// <summary>Gets a bool indicating if the underlying WebSocket is a VirtualWebSocket (i.e. a Obrotro.Networking.WebSocket.Hub.RpcHubClient).</summary>
   public bool IsVirtual
   {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
         var webSocketTransport = m_webSocketTransport;
         // A transport that is not set yet or already released reports false.
         return webSocketTransport != null && webSocketTransport.IsVirtual;
      }
   }

   internal RpcConnection Gateway
   {
      // Null when there is no transport; otherwise whatever the transport reports as its gateway
      // connection.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => m_webSocketTransport?.Gateway;
   }

   /// <summary>Gets bool that indicates if this instance was created in the Disconnected state and will connect when first required.</summary>
   public virtual bool IsOnDemand => false;  // Always false except for RpcConnectionOnDemand! It would be awkward to cast if this bool were not here.

   /// <summary>Blocks the caller until either the connection is connected or throws OperationCanceledException because the cancellation token was cancelled.</summary>
   /// <param name="cancellationToken"></param>
   /// <returns>True unless the cancellation token was cancelled.</returns>
   public async Task<bool> WaitUntilConnectedAsync(CancellationToken cancellationToken = default)
   {
      // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
      // owner's event handler or the cancellation callback.
      var taskCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      CancellationTokenRegistration tokenRegistration = default;

      // A token that cannot be cancelled needs no registration; the default registration disposes
      // harmlessly in finally.
      if (cancellationToken.CanBeCanceled)
         tokenRegistration = cancellationToken.Register(() => taskCompletionSource.TrySetCanceled(cancellationToken));

      // Completes on the next ClientConnectedAsync the owner raises after the subscription below;
      // the event arguments are not examined.
      AsyncEventHandler<RpcClientConnectedEventArgs> Owner_ClientConnectedAsync = (e) =>
      {
            taskCompletionSource.SetResult(true);
            return Task.CompletedTask;
      };

      try
      {
         // Subscribed inside try so finally removes the handler whether the wait completes or is
         // cancelled.
         m_owner.ClientConnectedAsync += Owner_ClientConnectedAsync;
         return await taskCompletionSource.Task.ConfigureAwait(false);
      }
      finally
      {
         m_owner.ClientConnectedAsync -= Owner_ClientConnectedAsync;
         // Releases the token registration so a long-lived token does not keep this closure and
         // its completion source alive.
         await tokenRegistration.DisposeAsync().ConfigureAwait(false);
      }
   }
   
   /// <summary>Gets an IRpcProxy that can be used to create proxies (on demand) for client RPC services.</summary>
   [VisibleForExtensibility]
   public IEnumerable<IRpcProxy> Proxies
   {
      // m_proxies holds one slot per proxy factory; slots whose proxy has not been created yet
      // come back as null entries.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => m_proxies.Cast<IRpcProxy>();
   }

   /// <summary>Gets an IServiceInvoker that can be used to create proxies for server RPC services.</summary>
   [VisibleForExtensibility]
   public IEnumerable<IServiceInvoker> Services
   {
      // Needs SetupTargets to have run; m_serviceInvokers is null before that and after
      // disconnect.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => m_serviceInvokers.Select(i => i.Value);
   }

   /// <summary>Gets a client channel for the service identified using the specified serviceId.</summary>
   /// <remarks>
   /// Proxies are cached in a slot for repeated invocations of the same call on the same connection.  If the service identified by name is a singleton
   /// service then the proxy will also cache calls by operation.
   /// </remarks>
   /// <typeparam name="TContract">Contract</typeparam>
   /// <param name="serviceId"></param>
   /// <returns></returns>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public TContract GetChannel<TContract>(string serviceId)
   {
      // Read once; the owner's factories are null once it has stopped, which is reported as
      // ObjectDisposedException.
      var proxyFactories = m_owner.m_proxyFactories;
      if (proxyFactories == null)
         throw new ObjectDisposedException(ToString(), "Owner stopped");

      // The slot's ServiceIndex locates this connection's cached proxy for the service; a filled
      // slot skips the factory.
      if (proxyFactories.TryGetValue(serviceId, out var proxySlot))
      {
         var channel = m_proxies[proxySlot.ServiceIndex];
         if (channel != null)
            return (TContract) channel;
      }

      // A missing entry or an empty slot goes to the factory, which builds the proxy for this
      // connection.
      return m_owner.GetProxyFactory<TContract>(serviceId).GetProxy(this);
   }

   /// <summary>
   /// Gets a client channel for a service where the serviceId is the name of the type TContract.
   /// </summary>
   /// <typeparam name="TContract"></typeparam>
   /// <returns></returns>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public TContract GetChannel<TContract>()
   {
      var proxyFactories = m_owner.m_proxyFactories;
      if (proxyFactories == null)
         throw new ObjectDisposedException(ToString(), "Owner stopped");

      // Keyed by the contract type's simple Name, so two contracts with the same name in different
      // namespaces map to the same entry.
      if (proxyFactories.TryGetValue(typeof(TContract).Name, out var proxySlot))
      {
         var channel = m_proxies[proxySlot.ServiceIndex];
         if (channel != null)
            return (TContract) channel;
      }

      return m_owner.GetProxyFactory<TContract>().GetProxy(this);
   }

   /// <summary>Gets a proxy based on the Two-Way channel contract that was shared by the server application with the client application.</summary>
   /// <typeparam name="TContract"></typeparam>
   /// <param name="serviceId"></param>
   /// <returns></returns>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public object GetDynamicChannel<TContract>(string serviceId)
   {
      // No slot cache is consulted here; each call asks the factory for a dynamic proxy.
      return m_owner.GetProxyFactory<TContract>(serviceId).GetDynamicProxy(this);
   }

   /// <summary>
   /// Gets a proxy based on the Two-Way channel contract that was shared by the server application with the client application where the serviceId is the name of the contract.
   /// </summary>
   /// <typeparam name="TContract"></typeparam>
   /// <returns></returns>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public object GetDynamicChannel<TContract>()
   {
      return m_owner.GetProxyFactory<TContract>().GetDynamicProxy(this);
   }

   /// <summary>Gets or sets a listener that is invoked for messages before they are sent for requests.</summary>
   public IRpcRequestOutInspector RequestOutInspector
   {
      // Starts as the owner's RequestOutInspector; Send, SendAsync, BeginSend and SendOneWay call
      // it before queuing each request, and its failures are logged without stopping the send.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => m_requestOutInspector;

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => m_requestOutInspector = value;
   }

   /// <summary>Gets or sets a listener that is invoked after messages are received on requests.</summary>
   public IRpcRequestInInspector RequestInInspector
   {
      // Called by the three dispatch methods after the ambient RpcContext is set and before the
      // service method is invoked.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => m_requestInInspector;

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => m_requestInInspector = value;
   }

   /// <summary>Gets or sets a listener that is invoked for messages before they are sent for replies.</summary>
   public IRpcReplyOutInspector ReplyOutInspector
   {
      // Called with the work item after its Reply is filled in, including the fault replies
      // DispatchDatagram builds for unknown services or operations.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => m_replyOutInspector;

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => m_replyOutInspector = value;
   }

   /// <summary>Gets or sets a listener that is invoked after messages are received on replies.</summary>
   public IRpcReplyInInspector ReplyInInspector
   {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => m_replyInInspector;

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => m_replyInInspector = value;
   }
   
   /// <summary>Enumerates RPC calls (and their RequestInfo) which are currently in process and not yet completed.</summary>
   /// <remarks>
   /// Snapshot of the current pending messages associated with these requests, when possible,
   /// and their cooresponding replies are returned in an asynchronous stream.
   /// The set of associated messages may be partial due to the timing of the call versus connections and disconnections.
   /// </remarks>
   /// <param name="predicate">Optional predicate to call instead of TryWaitAsync. Only calls for which predicates return true will be delivered.</param>
   [VisibleForExtensibility]
   public IEnumerable<IRpcCall> EnumerateCalls(Func<IRpcCall, bool> predicate = null)
   {
      // Null when the owner is stopped; an empty dictionary short-circuits to an empty sequence.
      var resultHandlers = m_owner.m_resultHandlers;
      if (resultHandlers == null || resultHandlers.Count == 0)
         return Enumerable.Empty<IRpcCall>();

      // The query is deferred: filtering, predicate calls and wrapping happen as the caller
      // enumerates, against whatever the concurrent dictionary holds at that moment, so calls
      // added or completed after this method returned can be included or missing.
      return (predicate != null ? (from rpcCall in resultHandlers.Values where ReferenceEquals(rpcCall.Connection, this) && predicate(rpcCall) select rpcCall) :
                                  (from rpcCall in resultHandlers.Values where ReferenceEquals(rpcCall.Connection, this)                  select rpcCall))
            .Select(rpcCall => new EnumerateCallsItem(rpcCall));
   }

   /// <summary>Synchronously cancels all calls (Calls-In-Progress-CIP) for this connection.</summary>
   /// <param name="message"></param>
   /// <param name="predicate"></param>
   /// <returns>Count of the calls that were cancelled because they didn't complete in time</returns>
   [VisibleForExtensibility]
   public int CancelCalls(string message = "Cancelling all calls", Func<IRpcCall, bool> predicate = null)
   {
      var resultHandlers = m_owner.m_resultHandlers;
      if (resultHandlers == null || resultHandlers.Count == 0)
         return 0;

      var entries = predicate != null 
            ? (from rpcCall in resultHandlers where ReferenceEquals(rpcCall.Value.Connection, this) && predicate(rpcCall.Value) select rpcCall)
            : (from rpcCall in resultHandlers where ReferenceEquals(rpcCall.Value.Connection, this)                             select rpcCall);
      var cancellCount = 0;
      foreach (var entry in entries)
      {
         // Removed before cancelling so a reply arriving later finds no handler in
         // DispatchDatagram and is only logged.
         resultHandlers.TryRemove(entry.Key, out _);

         // Counts only handlers that TrySetCanceled reports as cancelled by this call; an entry
         // whose handler returns false is still removed but not counted.
         if (entry.Value.TrySetCanceled(message, RpcCallCancellationSource.ConnectionCancelCalls))
            cancellCount++;
      }
      
      return cancellCount;
   }
   
   /// <summary>Synchronously faults all calls (Calls In Process-CIP) for this connection.</summary>
   /// <param name="exceptionToThrow"></param>
   /// <returns></returns>
   [VisibleForExtensibility]
   public int FailCalls(Exception exceptionToThrow)
   {
      // Unlike CancelCalls there is no Count check; an empty dictionary simply yields no entries.
      var resultHandlers = m_owner.m_resultHandlers;
      if (resultHandlers == null)
         return 0;
      
      var faultCount = 0;
      // CollectionToVector takes a snapshot first, so removals inside the loop do not disturb
      // enumeration.
      foreach (var entry in resultHandlers.CollectionToVector())
      {
         if (ReferenceEquals(entry.Value.Connection, this))
         {
            resultHandlers.TryRemove(entry.Key, out _);
            // The null reply item marks a failure raised locally rather than a fault received from
            // the peer.
            if (entry.Value.TrySetException(null, exceptionToThrow))
               faultCount++;
         }
      }

      return faultCount;
   }

   /// <summary>Sends raw bytes without waiting for a response from the receiving peer.</summary>
   /// <param name="fillInData">Callback invoked to write to the stream before the send is queued for transport.</param>
   public unsafe void SendBytesOneWay(Action<Stream> fillInData)
   {
      // Raw bytes need the RpcPlusBytes framing, so this API refuses connections where it was not
      // negotiated.
      if (m_notifyAckedQueue == null)
         throw new InvalidOperationException("RpcPlusBytes sub-protocol was not configured or negotiated.");

      SendStream sendStream = null;
      try
      {
         // Created inside try so any failure below, including in fillInData, cleans the stream up
         // before the exception leaves.
         sendStream = new();
         var segments = sendStream.GetSegments();
         // InitForBlob writes the transport's raw-bytes header into the first segment through a
         // pinned pointer and returns its length; setting the starting position there makes
         // fillInData's writes land after the header.
         fixed (byte* bytes = &segments[0].Array[segments[0].Offset])
            sendStream.SetStartingPosition(m_webSocketTransport.InitForBlob(bytes));
         fillInData(sendStream);

         // Sealed before queuing, since once enqueued the send worker may take the stream on
         // another thread at any time.
         sendStream.Seal();
         // Queued as a BytesStream work item; AckedTcs stays null, so nothing is completed for it
         // when it is sent.
         EnqueueWorkItem(new RpcWorkItem { BytesStream = sendStream });
      }
      catch (Exception exception)
      {
         sendStream?.Cleanup();
         // Turns a NullReferenceException caused by a disconnect into ObjectDisposedException; any
         // other exception propagates unchanged.
         ThrowObjectDisposedExceptionIfApplicable(exception);
         throw;
      }
   }

   /// <summary>Sends raw bytes and waits for an acknowledgement from the receiving peer.</summary>
   /// <param name="fillInData">Callback invoked to write to the stream before the send is queued for transport.</param>
   public unsafe Task SendBytesAsync(Action<Stream> fillInData)
   {
      if (m_notifyAckedQueue == null)
         throw new InvalidOperationException("RpcPlusBytes sub-protocol was not configured or negotiated.");

      SendStream sendStream = null;
      try
      {
         sendStream = new();
         var segments = sendStream.GetSegments();
         fixed (byte* bytes = &segments[0].Array[segments[0].Offset])
            sendStream.SetStartingPosition(m_webSocketTransport.InitForBlob(bytes));
         // The caller's task is this source's Task. RpcPlusBytesSendWorker completes it once the
         // stream is handed to the transport while pending acks are within the limit; otherwise it
         // waits in m_notifyAckedQueue until acks reopen flow control.
         sendStream.AckedTcs = new();
         fillInData(sendStream);

         sendStream.Seal();
         EnqueueWorkItem(new RpcWorkItem { BytesStream = sendStream });
         return sendStream.AckedTcs.Task;
      }
      catch (Exception exception)
      {
         sendStream?.Cleanup();
         ThrowObjectDisposedExceptionIfApplicable(exception);
         throw;
      }
   }

   /// <summary>Sends raw bytes and waits for an acknowledgement from the receiving peer.</summary>
   /// <param name="fillInData">Callback invoked to write to the stream before the send is queued for transport.</param>
   public unsafe Task SendBytesAsync(Func<Stream, Task> fillInData)
   {
      if (m_notifyAckedQueue == null)
         throw new InvalidOperationException("RpcPlusBytes sub-protocol was not configured or negotiated.");

      SendStream sendStream = null;
      try
      {
         sendStream = new();
         var segments = sendStream.GetSegments();
         fixed (byte* bytes = &segments[0].Array[segments[0].Offset])
            sendStream.SetStartingPosition(m_webSocketTransport.InitForBlob(bytes));
         sendStream.AckedTcs = new();

         // The stream is sealed and queued only after the caller's asynchronous fill finishes, so
         // the send worker never sees a half-written stream.
         return fillInData(sendStream).ContinueWith(task =>
         {
            try
            {
               // Wait rethrows the fill task's fault or cancellation, wrapped in
               // AggregateException, into the catch so the stream is cleaned up and the returned
               // task faults.
               if (task.IsFaulted || task.IsCanceled)
                  task.Wait();

               sendStream.Seal();
               EnqueueWorkItem(new RpcWorkItem { BytesStream = sendStream });
               // Returning AckedTcs.Task from the continuation, flattened by Unwrap, makes the
               // caller's task end on the acknowledgment step rather than when queuing finishes.
               return sendStream.AckedTcs.Task;
            }
            catch (Exception exception)
            {
               sendStream?.Cleanup();
               ThrowObjectDisposedExceptionIfApplicable(exception);
               throw;
            }
         }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default).Unwrap();
      }
      catch (Exception exception)
      {
         // Reached by synchronous failures before the continuation exists, such as a null
         // transport or fillInData throwing before it returns its task.
         sendStream?.Cleanup();
         ThrowObjectDisposedExceptionIfApplicable(exception);
         throw;
      }
   }

   /// <summary>Gets a snapshot of current SourceStreams.</summary>
   /// <returns>SourceStreams</returns>
   public IReadOnlyList<RpcBytesSourceStream> GetSourceStreams()
   {
      // Locks the same string as AddSourceStream; the returned wrapper covers the array current at
      // that moment, and later adds or removes install new arrays instead of changing that one.
      lock (m_connectionId)
         return Array.AsReadOnly(m_sourceStreams ?? Array.Empty<RpcBytesSourceStream>());
   }

   /// <summary>Adds a RpcBytesSourceStream from which to read and send raw bytes.</summary>
   /// <param name="id"></param>
   /// <param name="fileStream"></param>
   /// <param name="init">Optional callback which is invoked after RpcBytesSourceStream creation and before the worker threads are activated.</param>
   /// <returns>RpcBytesSourceStream</returns>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public RpcBytesSourceStream AddSourceStream(int id, FileStream fileStream, Action<RpcBytesSourceStream> init = null)
   {
      // The FileStream's own IsAsync decides whether GetNextSourceStream reads with ReadAsync or
      // with Read.
      return AddSourceStream(id, fileStream, init, fileStream.IsAsync);
   }

   /// <summary>Adds a RpcBytesSourceStream from which to read and send raw bytes.</summary>
   /// <param name="id"></param>
   /// <param name="sourceStream"></param>
   /// <param name="isAsync">The underlying OS stream is compatible with asynchronous reading and writing; otherwise false.</param>
   /// <returns>RpcBytesSourceStream</returns>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public RpcBytesSourceStream AddSourceStream(int id, Stream sourceStream, bool isAsync)
   {
      return AddSourceStream(id, sourceStream, null, isAsync);
   }

   /// <summary>Adds a RpcBytesSourceStream from which to read and send raw bytes.</summary>
   /// <param name="id"></param>
   /// <param name="sourceStream"></param>
   /// <returns>RpcBytesSourceStream</returns>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public RpcBytesSourceStream AddSourceStream(int id, Stream sourceStream)
   {
      // RpcBytesStream.DefaultIsAsync picks the read mode when the caller does not say.
      return AddSourceStream(id, sourceStream, null, RpcBytesStream.DefaultIsAsync);
   }

   /// <summary>Adds a RpcBytesSourceStream from which to read and send raw bytes.</summary>
   /// <param name="id"></param>
   /// <param name="sourceStream"></param>
   /// <param name="init">Optional callback which is invoked after RpcBytesSourceStream creation and before the worker threads are activated.</param>
   /// <returns>RpcBytesSourceStream</returns>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public RpcBytesSourceStream AddSourceStream(int id, Stream sourceStream, Action<RpcBytesSourceStream> init)
   {
      return AddSourceStream(id, sourceStream, init, RpcBytesStream.DefaultIsAsync);
   }

   /// <summary>Adds a RpcBytesSourceStream from which to read and send raw bytes.</summary>
   /// <param name="id"></param>
   /// <param name="sourceStream"></param>
   /// <param name="init">Optional callback which is invoked after RpcBytesSourceStream creation and before the worker threads are activated.</param>
   /// <param name="isAsync">The underlying OS stream is compatible with asynchronous reading and writing; otherwise false.</param>
   /// <returns>RpcBytesSourceStream</returns>
   public RpcBytesSourceStream AddSourceStream(int id, Stream sourceStream, Action<RpcBytesSourceStream> init, bool isAsync)
   {
      if (m_notifyAckedQueue == null)
         throw new InvalidOperationException("RpcPlusBytes sub-protocol was not configured or negotiated.");

      // Serialized on m_connectionId so concurrent adds and removes cannot overwrite one another's
      // copy of the array.
      lock (m_connectionId)
      {
         RpcBytesSourceStream rpcBytesSourceStream;
         if (m_sourceStreams == null)
         {
            rpcBytesSourceStream = new(this, (byte) id, sourceStream, isAsync);
            // init runs before the stream is published into m_sourceStreams, so the send worker
            // cannot read from it until init has returned.
            init?.Invoke(rpcBytesSourceStream);

            // The published array is replaced, never edited in place; GetNextSourceStream reads
            // m_sourceStreams without the lock and sees either the old or the new array whole.
            Interlocked.Exchange(ref m_sourceStreams, new[] { rpcBytesSourceStream });
         }
         else
         {
            // A duplicate id is rejected before any new stream object is built.
            var slot = Array.FindLastIndex(m_sourceStreams, item => item.m_id == id);
            if (slot != -1)
               throw new ArgumentException("id is currently in use", nameof(id));

            rpcBytesSourceStream = new(this, (byte) id, sourceStream, isAsync);
            init?.Invoke(rpcBytesSourceStream);

            // Copy-on-write append: with streams for ids [3, 7], adding id 9 publishes a new
            // length-3 array [3, 7, 9].
            slot = m_sourceStreams.Length;
            var sourceStreams = new RpcBytesSourceStream[slot + 1];
            Array.Copy(m_sourceStreams, sourceStreams, slot);
            sourceStreams[slot] = rpcBytesSourceStream;
            Interlocked.Exchange(ref m_sourceStreams, sourceStreams);
         }

         // The empty item wakes the send worker; RpcPlusBytesSendWorker counts such items and,
         // with a source stream registered, reads its first chunk.
         EnqueueWorkItem(RpcWorkItem.Empty);
         return rpcBytesSourceStream;
      }
   }

   /// <summary>Removes a RpcBytesSourceStream from which to read and send raw bytes.</summary>
   /// <param name="id"></param>
   /// <returns>RpcBytesSourceStream or null if there is no RpcBytesSourceStream for the specified id.</returns>
   public RpcBytesSourceStream RemoveSourceStream(int id)
   {
      if (m_notifyAckedQueue == null)
         throw new InvalidOperationException("RpcPlusBytes sub-protocol was not configured or negotiated.");

      lock (m_connectionId)
      {
         if (m_sourceStreams == null)
            return null;

         // FindIndex returns the first match; AddSourceStream's duplicate check keeps at most one
         // stream per id.
         var r = Array.FindIndex(m_sourceStreams, item => item.m_id == id);
         if (r == -1)
            return null;

         var rpcBytesSourceStream = m_sourceStreams[r];

         // Copy others into new array or null
         if (m_sourceStreams.Length == 1)
         {
            // Removing the last stream sets the array to null, which GetNextSourceStream and
            // RpcPlusBytesFlowControlOpened read as no streaming work.
            Interlocked.Exchange(ref m_sourceStreams, null);
         }
         else
         {
            // Copies around index r. Example: [A, B, C] with r = 1 copies A to slot 0, skips B,
            // then copies C into slot r, which is 1, giving [A, C].
            var newSourceStreams = new RpcBytesSourceStream[m_sourceStreams.Length - 1];
            var i = 0;
            while (i < r)
               newSourceStreams[i] = m_sourceStreams[i++];
            i++;
            while (i < m_sourceStreams.Length)
               newSourceStreams[r++] = m_sourceStreams[i++];

            Interlocked.Exchange(ref m_sourceStreams, newSourceStreams);
         }

         // The removed stream is returned to the caller; nothing here closes or disposes it.
         return rpcBytesSourceStream;
      }
   }

   /// <summary>Gets a snapshot of current TargetStreams.</summary>
   /// <returns>SourceStreams</returns>
   public IReadOnlyList<RpcBytesTargetStream> GetTargetStreams()
   {
      try
      {
         // Target streams are guarded by m_sendQueue, which is null after disconnect; locking null
         // throws ArgumentNullException, which the catch turns into ObjectDisposedException.
         lock (m_sendQueue)
            return Array.AsReadOnly(m_targetStreams ?? Array.Empty<RpcBytesTargetStream>());
      }
      catch (Exception exception)
      {
         ThrowObjectDisposedExceptionIfApplicable(exception);
         throw;
      }
   }

   /// <summary>Adds a RpcBytesTargetStream into which raw bytes are written upon receipt.</summary>
   /// <param name="fileStream"></param>
   /// <returns>RpcBytesTargetStream</returns>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public RpcBytesTargetStream AddTargetStream(FileStream fileStream)
   {
      return AddTargetStream(fileStream, fileStream.IsAsync);
   }

   /// <summary>Adds a RpcBytesTargetStream into which raw bytes are written upon receipt.</summary>
   /// <param name="targetStream"></param>
   /// <returns>RpcBytesTargetStream</returns>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public RpcBytesTargetStream AddTargetStream(Stream targetStream)
   {
      return AddTargetStream(targetStream, RpcBytesStream.DefaultIsAsync);
   }

   /// <summary>Adds a RpcBytesTargetStream into which raw bytes are written upon receipt.</summary>
   /// <param name="targetStream"></param>
   /// <param name="isAsync">The underlying OS stream is compatible with asynchronous reading and writing; otherwise false.</param>
   /// <returns>RpcBytesTargetStream</returns>
   public RpcBytesTargetStream AddTargetStream(Stream targetStream, bool isAsync)
   {
      if (m_notifyAckedQueue == null)
         throw new InvalidOperationException("RpcPlusBytes sub-protocol was not configured or negotiated.");

      try
      {
         lock (m_sendQueue)
         {
            RpcBytesTargetStream rpcBytesTargetStream;
            if (m_targetStreams == null)
            {
               // The first target gets id 0; the id is also the message type DispatchDatagram uses
               // to index m_targetStreams for incoming bytes.
               rpcBytesTargetStream = !isAsync ? new RpcBytesSyncTargetStream(this, 0, targetStream) :
                                                 new RpcBytesAsyncTargetStream(this, 0, targetStream);
               Interlocked.Exchange(ref m_targetStreams, new[] { rpcBytesTargetStream });

               return rpcBytesTargetStream;
            }

            // Holes left in the middle of the array by RemoveTargetStream are reused before the
            // array grows.
            var id = Array.FindIndex(m_targetStreams, t => t == null);
            if (id == -1)
            {
               id = m_targetStreams.Length;

               rpcBytesTargetStream = !isAsync ? new RpcBytesSyncTargetStream(this, (byte) id, targetStream) :
                                                 new RpcBytesAsyncTargetStream(this, (byte) id, targetStream);

               // 0xFF is refused as a new slot, so appended ids run from 0 to 254.
               if (id == 0xFF)
                  throw new InvalidOperationException("Too many target streams");
               // Grows by one: a full array of length 3 becomes length 4 with the new stream at id
               // 3.
               var targetStreams = new RpcBytesTargetStream[id + 1];
               Array.Copy(m_targetStreams, targetStreams, id);
               targetStreams[id] = rpcBytesTargetStream;
               Interlocked.Exchange(ref m_targetStreams, targetStreams);

               return rpcBytesTargetStream;
            }

            rpcBytesTargetStream = !isAsync ? new RpcBytesSyncTargetStream(this, (byte) id, targetStream) :
                                              new RpcBytesAsyncTargetStream(this, (byte) id, targetStream);
            // Fills a hole in place; a reader already holding this array sees the new entry at
            // once.
            Interlocked.Exchange(ref m_targetStreams[id], rpcBytesTargetStream);

            return rpcBytesTargetStream;
         }
      }
      catch (Exception exception)
      {
         ThrowObjectDisposedExceptionIfApplicable(exception);
         throw;
      }
   }

   /// <summary>Removes a RpcBytesTargetStream into which raw bytes are written upon receipt.</summary>
   /// <param name="id"></param>
   /// <returns></returns>
   public RpcBytesTargetStream RemoveTargetStream(int id)
   {
      if (m_notifyAckedQueue == null)
         throw new InvalidOperationException("RpcPlusBytes sub-protocol was not configured or negotiated.");

      try
      {
         lock (m_sendQueue)
         {
            if (m_targetStreams == null)
               return null;
            // An id past the end returns null instead of throwing.
            if (id >= m_targetStreams.Length)
               return null;

            // The slot is cleared first so DispatchDatagram stops routing to the stream, then
            // trailing empty slots are trimmed.
            var rpcBytesTargetStream = Interlocked.Exchange(ref m_targetStreams[id], null);

            // if there are no more targets, release the array
            var count = Array.FindLastIndex(m_targetStreams, t => t != null) + 1;
            // count is one past the last occupied slot. Example: [A, null, C] after removing id 2
            // becomes [A, null, null], count is 1, and the array shrinks to [A]; removing id 0
            // from [A, null, C] leaves count 3 and the array as it is.
            if (count < m_targetStreams.Length)
            {
               // No occupied slot is left, so the array is dropped and DispatchDatagram's target
               // branch sees null.
               if (count == 0)
                  Interlocked.Exchange(ref m_targetStreams, null);
               else
               {
                  var targetStreams = new RpcBytesTargetStream[count];

                  Array.Copy(m_targetStreams, targetStreams, count);
                  Interlocked.Exchange(ref m_targetStreams, targetStreams);
               }
            }

            // Null when the slot was already empty; the stream itself is not closed here.
            return rpcBytesTargetStream;
         }
      }
      catch (Exception exception)
      {
         ThrowObjectDisposedExceptionIfApplicable(exception);
         throw;
      }
   }

   #region Internal

   /// <summary>
   /// Constructor for a connection whose id and transport are known when it is created.
   /// </summary>
   internal RpcConnection(RpcClient rpcClient, bool bytesEnabled, bool isClient, string connectionId, IRpcWebSocketTransport webSocketTransport)
   {
      m_owner              = rpcClient;
      m_isClient           = isClient;
      m_connectionId       = connectionId;
      m_webSocketTransport = webSocketTransport;
      // Virtual transports get -1; every flow-control check is guarded by m_maxPendingAcks >= 0,
      // so acks are neither counted nor used to throttle on virtual connections.
      m_maxPendingAcks     = webSocketTransport.IsVirtual ? (short)-1 : rpcClient.m_options.m_maxPendingAcks;

      // bytesEnabled picks the worker and creates m_notifyAckedQueue, the marker every bytes API
      // tests.
      if (bytesEnabled)
      {
         m_notifyAckedQueue = new();
         m_sendWorkItem = new RpcPlusBytesSendTarget(this);
      }
      else
      {
         m_sendWorkItem = new RpcSendTarget(this);
      }

      // One slot per proxy factory, indexed by ServiceIndex; GetChannel looks here before asking
      // the factory.
      if (rpcClient.m_proxyFactories != null)
         m_proxies = new object[rpcClient.m_proxyFactories.Count];

      m_requestOutInspector  = rpcClient.m_requestOutInspector;
      m_requestInInspector   = rpcClient.m_requestInInspector;
      m_replyOutInspector    = rpcClient.m_replyOutInspector;
      m_replyInInspector     = rpcClient.m_replyInInspector;
      
      // Assigned last: while m_sendQueue is null the connection reports closed, so it looks open
      // only once the other fields are set.
      m_sendQueue  = new();
   }

   /// <summary>
   /// On-demand constructor: no id, transport or send queue yet, so IsClosedOrClosing reports true
   /// until SetIdAndTransport runs.
   /// </summary>
   internal RpcConnection(RpcClient rpcClient)
   {
      m_owner              = rpcClient;
      m_isClient           = true;
      m_connectionId       = string.Empty;
      // With no transport to ask about IsVirtual, the limit comes straight from the options.
      m_maxPendingAcks     = rpcClient.m_options.m_maxPendingAcks;

      if (rpcClient.m_proxyFactories != null)
         m_proxies = new object[rpcClient.m_proxyFactories.Count];

      m_requestOutInspector  = rpcClient.m_requestOutInspector;
      m_requestInInspector   = rpcClient.m_requestInInspector;
      m_replyOutInspector    = rpcClient.m_replyOutInspector;
      m_replyInInspector     = rpcClient.m_replyInInspector;
   }

   /// <summary>
   /// Completes an on-demand connection with the same bytes-dependent setup as the full
   /// constructor, again assigning m_sendQueue last.
   /// </summary>
   internal void SetIdAndTransport(bool bytesEnabled, string connectionId, IRpcWebSocketTransport webSocketTransport)
   {
      m_connectionId       = connectionId;
      m_webSocketTransport = webSocketTransport;
      if (bytesEnabled)
      {
         m_notifyAckedQueue = new();
         m_sendWorkItem = new RpcPlusBytesSendTarget(this);
      }
      else
      {
         m_sendWorkItem = new RpcSendTarget(this);
      }

      m_sendQueue  = new();
   }

   // Called when creating an accepted connection needed to register services.
   /// <summary>Sets up service invokers.  Also creates the bytes target if the connection has a registered IRpcBytesService.</summary>
   /// <param name="acceptDataThatWillBeSentToClient">Object received from the server application.  This could contain client port assignment data and such for the client.</param>
   /// <param name="acceptTag">Object received locally from the server application.  This could contain reference to a database connection and such for the server.</param>
   internal void SetupTargets(object acceptDataThatWillBeSentToClient, object acceptTag)
   {
      // Services are optional; without registered services m_serviceInvokers stays null.
      if (m_owner.m_rpcServices != null)
         m_serviceInvokers = CreateServiceInvokers(m_owner.m_rpcServices, acceptDataThatWillBeSentToClient, acceptTag);
      // acceptData and acceptTag go to both the service targets and the bytes receiver, so they
      // share whatever the accept step produced.
      m_bytesReceiver = m_owner.m_bytesService.GetTarget(this, acceptDataThatWillBeSentToClient, acceptTag);
   }

   /// <summary>
   /// A thin wrapper around WebSocket.CloseAsync. Adds Proactive Duct Tape logic "to get this done today".
   /// Eventually WebSocket.CloseAsync will always throw if the WebSocket is not open, in which case the following "check" will not be necessary,
   /// we will just catch the exception.
   /// </summary>
   /// <param name="statusDescription"></param>
   /// <returns>True if the connection has been Disconnected.</returns>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public Task<bool> DisconnectAsync(string statusDescription = null)
   {
      // Uses LocalClose as the reason and DefaultDisconnectTimeout.
      return DisconnectAsync(DisconnectedReason.LocalClose, DefaultDisconnectTimeout, statusDescription);
   }

   /// <summary>
   /// A thin wrapper around WebSocket.CloseAsync. Adds Proactive Duct Tape logic "to get this done today".
   /// Eventually WebSocket.CloseAsync will always throw if the WebSocket is not open, in which case the following "check" will not be necessary,
   /// we will just catch the exception.
   /// </summary>
   /// <param name="statusDescription"></param>
   /// <returns>True if the connection has been Disconnected.</returns>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public Task<bool> DisconnectAsync(TimeSpan timeout, string statusDescription = null)
   {
      return DisconnectAsync(DisconnectedReason.LocalClose, timeout, statusDescription);
   }

   /// <summary>
   /// A thin wrapper around WebSocket.CloseAsync. Adds Proactive Duct Tape logic "to get this done today".
   /// Eventually WebSocket.CloseAsync will always throw if the WebSocket is not open, in which case the following "check" will not be necessary,
   /// we will just catch the exception.
   /// </summary>
   /// <param name="reason"></param>
   /// <param name="timeout"></param>
   /// <param name="statusDescription"></param>
   /// <returns>True if the connection has been Disconnected.</returns>
   internal virtual async Task<bool> DisconnectAsync(DisconnectedReason reason, TimeSpan timeout, string statusDescription = null)
   {
      // With no transport there is nothing to close, and false tells the caller this call did not
      // disconnect.
      var webSocketTransport = m_webSocketTransport;
      if (webSocketTransport == null)
         return false;

      // A non-virtual transport that is already closed or closing returns false without a second
      // close.
      if (!webSocketTransport.IsVirtual)
      {
         // The exchange acts on the local copy, so m_webSocketTransport itself is left for
         // InternalDisconnectedAsync to clear.
         webSocketTransport = Interlocked.Exchange(ref webSocketTransport, null);
         if (webSocketTransport == null || webSocketTransport.IsClosedOrClosing)
            return false;
      }

      await webSocketTransport.CloseAsync(reason, timeout, statusDescription).ConfigureAwait(false); // No-op if virtual.

      // True means CloseAsync was issued and finished, not that the disconnect handling has run.
      return true;
   }

   /// <summary>
   /// Maps the null-reference failures that follow a disconnect into ObjectDisposedException; other
   /// exceptions, and nulls while still connected, fall through so the caller's throw rethrows the
   /// original.
   /// </summary>
   private void ThrowObjectDisposedExceptionIfApplicable(Exception exception)
   {
      if (exception is NullReferenceException || exception is ArgumentNullException)
      {
         // m_sendQueue is nulled by InternalDisconnectedAsync and m_webSocketTransport by a
         // non-virtual disconnect, so either being null means disconnected.
         if (m_sendQueue == null || m_webSocketTransport == null)
            throw new ObjectDisposedException(ToString(), "Disconnected");
      }
   }

   /// <summary>
   /// Called by RpcProxies to send a message.
   /// </summary>
   /// <param name="serviceId"></param>
   /// <param name="operationId"></param>
   /// <param name="args"></param>
   internal void SendOneWay(string serviceId, string operationId, object[] args)
   {
      // Read before the try so the ambient context of the calling thread or async flow is captured
      // before the resets below.
      var currentRpcContext = RpcContext._current.Value;

      try
      {
         // Ids come from the owner's shared counter, so they are unique across all its connections
         // and serve as keys in m_resultHandlers.
         var messageId = Interlocked.Increment(ref m_owner.m_messageId).ToString(CultureInfo.InvariantCulture);
      
         var requestRpcItem = new RpcItem { ServiceId = serviceId, MessageId = messageId, OperationId = operationId, Args = args };
         // A one-way call still gets a handler so inspectors and the send worker see the same
         // shape as for two-way calls; it is not added to m_resultHandlers.
         var resultHandler  = new ResultHandlerBase(requestRpcItem, this);
         if (currentRpcContext != null)
         {
            // Headers set on the context travel with this call.
            resultHandler.m_outboundRequestHeaders  = currentRpcContext.m_outboundRequestHeaders;
            // A non-sticky context applies to one call. Inside an async dispatch, with Semantic at
            // or above AsyncDispatch, only its per-call fields are cleared; otherwise the ambient
            // context is dropped.
            if (!currentRpcContext.m_sticky)
            {
               // NOTE: The RpcWorkItem passed here will be reused on **this** thread to quickly continue the call.
               if (currentRpcContext.Semantic >= Rpc.RpcSemantics.AsyncDispatch)
               {
                  currentRpcContext.m_outboundRequestHeaders = null;
                  currentRpcContext.m_replyInInspector = null;
                  currentRpcContext.m_sendTimeout = null;
               }
               else
               {
                  RpcContext._current.Value = null;
               }
            }
         }

         // Assigned after the context step so the packet carries the headers captured above.
         requestRpcItem.Headers = resultHandler.m_outboundRequestHeaders;

         // An inspector failure is logged and the send goes on.
         if (m_requestOutInspector != null)
         {
            try
            {
               m_requestOutInspector.OnRequestOut(resultHandler);
            }
            catch (Exception ex)
            {
               var tc = new TC(m_owner.m_tcms);
               tc.Add("ConnectionId", m_connectionId);
               tc.Add("MessageId", messageId);
               tc.Add("ServiceId", serviceId);
               tc.Add("OperationId", operationId);
               Log.Rpc.TraceError(tc, "RpcConnection.SendOneWay - Connection's OnRequestOut failed. Error: {0}", ex);
            }
         }

         // An on-demand connection that has not connected yet has a null m_sendQueue, so enqueuing
         // throws NullReferenceException; the filter catches only that case.
         try
         {
            EnqueueWorkItem(resultHandler);      // Sets Stopwatch
         }
         catch (NullReferenceException) when (m_sendQueue == null) // rare race condition only for RpcConnectionOnDemand
         {
            // For other connection types a null send queue means disconnected, and the outer catch
            // turns the exception into ObjectDisposedException.
            if (this is not RpcConnectionOnDemand connectionOnDemand)
               throw;

            // Connects synchronously, which sets m_sendQueue, then retries the enqueue once.
            connectionOnDemand.ConnectOnDemand();
            EnqueueWorkItem(resultHandler);      // Sets Stopwatch
         }
      }
      catch (Exception exception)
      {
         ThrowObjectDisposedExceptionIfApplicable(exception);
         throw;
      }
   }

   /// <summary>Called by RpcProxies to synchronously send a message and get a reply or a fault. Also called by SendBytesOneWay.</summary>
   /// <remarks>
   /// The RpcWorkItems are dispatched on d thread pool specifically for sends which does not need syncronizers.
   /// The RpcWorkItems this thread is waiting for may or may not have been completed when this method returns.
   /// </remarks>
   /// <param name="sendTimeout"></param>
   /// <param name="serviceId"></param>
   /// <param name="operationId"></param>
   /// <param name="args"></param>
   internal TResult Send<TResult>(TimeSpan sendTimeout, string serviceId, string operationId, object[] args)
   {
      var messageId = Interlocked.Increment(ref m_owner.m_messageId).ToString(CultureInfo.InvariantCulture);

      var currentRpcContext = RpcContext._current.Value;
      CancellationTokenRegistration cancellationRegistration = default;

      try
      {
         var requestRpcItem = new RpcItem { ServiceId = serviceId, MessageId = messageId, OperationId = operationId, Args = args };
         // Completed by whichever happens first of a matching reply in DispatchDatagram, a
         // cancellation, a disconnect or a send failure; this thread waits on it as a monitor.
         var resultHandler  = new ResultHandler(requestRpcItem, this);
         if (currentRpcContext != null)
         {
            resultHandler.m_outboundRequestHeaders  = currentRpcContext.m_outboundRequestHeaders;
            // A context can override the reply inspector and the timeout for this call.
            resultHandler.m_replyInInspector        = currentRpcContext.m_replyInInspector;
            if (currentRpcContext.m_sendTimeout.HasValue)
               sendTimeout = currentRpcContext.m_sendTimeout.Value;
            if (currentRpcContext.m_cancellationToken != null)
            {
               // The registration is disposed when Send returns. An already cancelled token runs the
               // callback at once, which sets m_exception, and that exception is then thrown.
               cancellationRegistration = currentRpcContext.m_cancellationToken.Register(() => resultHandler.TrySetCanceled(RpcContextCallerSideCancellationToken, RpcCallCancellationSource.RpcContextCallerSide), false);
               if (currentRpcContext.m_cancellationToken.IsCancellationRequested)
                  throw resultHandler.m_exception;
            }
            if (!currentRpcContext.m_sticky)
            {
               // NOTE: The RpcWorkItem passed here will be reused on **this** thread to quickly continue the call.
               if (currentRpcContext.Semantic >= Rpc.RpcSemantics.AsyncDispatch)
               {
                  currentRpcContext.m_outboundRequestHeaders = null;
                  currentRpcContext.m_replyInInspector = null;
                  currentRpcContext.m_sendTimeout = null;
               }
               else
               {
                  RpcContext._current.Value = null;
               }
            }
         }

         requestRpcItem.Headers = resultHandler.m_outboundRequestHeaders;

         if (m_requestOutInspector != null)
         {
            try
            {
               m_requestOutInspector.OnRequestOut(resultHandler);
            }
            catch (Exception ex)
            {
               var tc = new TC(m_owner.m_tcms);
               tc.Add("ConnectionId", m_connectionId);
               tc.Add("MessageId", messageId);
               tc.Add("ServiceId", serviceId);
               tc.Add("OperationId", operationId);
               Log.Rpc.TraceError(tc, "RpcConnection.Send - Connection's OnRequestOut failed. Error: {0}", ex);
            }
         }
         
         // The lock is held from registration through Monitor.Wait. A completion that wakes the
         // wait with Monitor.Pulse must hold this lock, which Wait releases only while waiting, so
         // a reply arriving right after the enqueue cannot signal before the wait starts.
         lock (resultHandler)
         {
            // Registered before enqueuing so a reply that comes back quickly finds its handler by
            // message id.
            m_owner.m_resultHandlers.TryAdd(messageId, resultHandler);

            try
            {
               EnqueueWorkItem(resultHandler);      // Sets Stopwatch
            }
            catch (NullReferenceException) when (m_sendQueue == null) // rare race condition only for RpcConnectionOnDemand
            {
               if (this is not RpcConnectionOnDemand connectionOnDemand)
                  throw;

               connectionOnDemand.ConnectOnDemand();
               EnqueueWorkItem(resultHandler);  // Sets Stopwatch
            }

            try
            {
               // True means the handler was pulsed within sendTimeout; false falls through to the
               // timeout path below.
               if (Monitor.Wait(resultHandler, sendTimeout))
               {
                  // A set m_exception means a fault, cancellation or local failure; otherwise
                  // Result holds the reply value, cast to the caller's type.
                  if (resultHandler.m_exception == null)
                     return (TResult) resultHandler.Result;

                  throw resultHandler.m_exception;
               }
            }
            catch
            {
               // Any failure while enqueuing or waiting removes the registration so the dictionary
               // does not keep a dead call.
               m_owner.m_resultHandlers.TryRemove(messageId, out _);
               throw;
            }
         }

         // It was not signalled
         m_owner.m_resultHandlers.TryRemove(messageId, out _);
      }
      catch (Exception exception)
      {
         ThrowObjectDisposedExceptionIfApplicable(exception);
         throw;
      }
      finally
      {
         // Runs on every exit, including the already-cancelled throw, so the token no longer
         // references the handler.
         cancellationRegistration.Dispose();
      }

      // Reached only when the wait timed out; the handler was removed above, so a late reply is
      // logged as unmatched by DispatchDatagram.
      throw new TimeoutException(string.Format(CultureInfo.InvariantCulture, "RpcConnection.Send - [MessageId={0}, ServiceId='{1}', OperationId='{2}'] Timed out!", messageId, serviceId, operationId));
   }

   /// <summary>Called by RpcProxies to asynchronously send a message and wait for a reply or a fault.</summary>
   /// <param name="sendTimeout"></param>
   /// <param name="serviceId"></param>
   /// <param name="operationId"></param>
   /// <param name="args"></param>
   internal Task<TResult> SendAsync<TResult>(TimeSpan sendTimeout, string serviceId, string operationId, object[] args)
   {
      AsyncResultHandler<TResult> resultHandler;
      
      try
      {
         var messageId = Interlocked.Increment(ref m_owner.m_messageId).ToString(CultureInfo.InvariantCulture);

         var requestRpcItem = new RpcItem { ServiceId = serviceId, MessageId = messageId, OperationId = operationId, Args = args };
         // The caller gets Tcs.Task; completion comes from DispatchDatagram, TimeoutAsyncCall,
         // cancellation, a send failure or disconnect.
         resultHandler      = new AsyncResultHandler<TResult>(requestRpcItem, this);

         var currentRpcContext = RpcContext._current.Value;

         if (currentRpcContext != null)
         {
            resultHandler.m_outboundRequestHeaders = currentRpcContext.m_outboundRequestHeaders;
            resultHandler.m_replyInInspector = currentRpcContext.m_replyInInspector;
            if (currentRpcContext.m_sendTimeout.HasValue)
               sendTimeout = currentRpcContext.m_sendTimeout.Value;
            if (currentRpcContext.m_cancellationToken != null)
            {
               // Stored on the handler as well as registered; the registration cancels the call
               // when the token fires.
               resultHandler.m_cancellationToken = currentRpcContext.m_cancellationToken;
               // For a token that is already cancelled, Register runs the callback at once, so
               // TrySetCanceled is called before the request is even queued.
               resultHandler.CancellationRegistration = currentRpcContext.m_cancellationToken.Register(() => resultHandler.TrySetCanceled(RpcContextCallerSideCancellationToken, RpcCallCancellationSource.RpcContextCallerSide), false);
            }
            if (!currentRpcContext.m_sticky)
            {
               // NOTE: The RpcWorkItem passed here will be reused on **this** thread to quickly continue the call.
               if (currentRpcContext.Semantic >= Rpc.RpcSemantics.AsyncDispatch)
               {
                  currentRpcContext.m_outboundRequestHeaders = null;
                  currentRpcContext.m_replyInInspector = null;
                  currentRpcContext.m_sendTimeout = null;
               }
               else
               {
                  RpcContext._current.Value = null;
               }
            }
         }
            
         requestRpcItem.Headers = resultHandler.m_outboundRequestHeaders;

         if (m_requestOutInspector != null)
         {
            try
            {
               m_requestOutInspector.OnRequestOut(resultHandler);
            }
            catch (Exception ex)
            {
               var tc = new TC(m_owner.m_tcms);
               tc.Add("ConnectionId", m_connectionId);
               tc.Add("MessageId", messageId);
               tc.Add("ServiceId", serviceId);
               tc.Add("OperationId", operationId);
               Log.Rpc.TraceError(tc, "RpcConnection.SendAsync - Connection's OnRequestOut failed. Error: {0}", ex);
            }
         }

         // Registered before enqueuing so a fast reply finds its handler.
         m_owner.m_resultHandlers.TryAdd(messageId, resultHandler);

         // The RpcWorkItem must be queued first in case the User code immediately invokes one or more SendAsync and we don't want the replies to jump in front of the sends.
         try
         {
            EnqueueWorkItem(resultHandler);      // Sets Stopwatch
         }
         catch (NullReferenceException) when (m_sendQueue == null) // rare race condition only for RpcConnectionOnDemand
         {
            if (this is not RpcConnectionOnDemand connectionOnDemand)
               throw;

            // Connects asynchronously and enqueues in the continuation; a failed or cancelled
            // connect rethrows through Wait and faults the call instead of throwing to the caller.
            connectionOnDemand.ConnectOnDemandAsync().ContinueWith(task =>
            {
               try
               {
                  if (task.IsFaulted || task.IsCanceled)
                     task.Wait();
                  EnqueueWorkItem(resultHandler);
               }
               catch (Exception exception)
               {
                  resultHandler.TrySetException(null, exception);
               }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
         }
         // The timeout is scheduled after the enqueue; TimeoutAsyncCall removes and faults the
         // call if nothing has completed it by then.
         resultHandler.WorkItem = StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(sendTimeout, TimeoutAsyncCall, resultHandler);
         return resultHandler.Tcs.Task;
      }
      catch (Exception exception)
      {
         ThrowObjectDisposedExceptionIfApplicable(exception);
         throw;
      }
   }

   /// <summary>Asynchronously sends a message and waits for a reply or a fault using the Asynchronous Programming Model (APM).</summary>
   /// <param name="sendTimeout"></param>
   /// <param name="serviceId"></param>
   /// <param name="operationId"></param>
   /// <param name="args"></param>
   internal IAsyncResult BeginSend<TResult>(TimeSpan sendTimeout, string serviceId, string operationId, object[] args)
   {
      AsyncResultHandler<TResult> resultHandler;

      try
      {
         // APM convention: the callback and the state object are the last two arguments. Example:
         // [a, b, callback, state] gives state = args[3], callback = args[2] and rpcArgs = [a, b];
         // fewer than two arguments throws IndexOutOfRangeException here.
         var count = args.Length;
         var state = args[--count];
         var apmCallback = (AsyncCallback) args[--count];

         var rpcArgs = new object[count];
         // Copies the leading arguments from index count-1 down to 0.
         while (--count >= 0)
            rpcArgs[count] = args[count];

         var messageId = Interlocked.Increment(ref m_owner.m_messageId).ToString(CultureInfo.InvariantCulture);

         var requestRpcItem = new RpcItem { ServiceId = serviceId, MessageId = messageId, OperationId = operationId, Args = rpcArgs };
         // Without a callback the plain async handler carries the state; with one,
         // ApmResultHandler is given the callback as well.
         resultHandler      = apmCallback == null ? new AsyncResultHandler<TResult>(requestRpcItem, this, state) : new ApmResultHandler<TResult>(requestRpcItem, this, apmCallback, state);

         var currentRpcContext = RpcContext._current.Value;

         if (currentRpcContext != null)
         {
            resultHandler.m_outboundRequestHeaders = currentRpcContext.m_outboundRequestHeaders;
            resultHandler.m_replyInInspector = currentRpcContext.m_replyInInspector;
            if (currentRpcContext.m_sendTimeout.HasValue)
               sendTimeout = currentRpcContext.m_sendTimeout.Value;
            if (currentRpcContext.m_cancellationToken != null)
               resultHandler.CancellationRegistration = currentRpcContext.m_cancellationToken.Register(() => resultHandler.TrySetCanceled(RpcContextCallerSideCancellationToken, RpcCallCancellationSource.RpcContextCallerSide), false);
            if (!currentRpcContext.m_sticky)
            {
               // NOTE: The RpcWorkItem passed here will be reused on **this** thread to quickly continue the call.
               if (currentRpcContext.Semantic >= Rpc.RpcSemantics.AsyncDispatch)
               {
                  currentRpcContext.m_outboundRequestHeaders = null;
                  currentRpcContext.m_replyInInspector = null;
                  currentRpcContext.m_sendTimeout = null;
               }
               else
               {
                  RpcContext._current.Value = null;
               }
            }
         }

         requestRpcItem.Headers = resultHandler.m_outboundRequestHeaders;

         if (m_requestOutInspector != null)
         {
            try
            {
               m_requestOutInspector.OnRequestOut(resultHandler);
            }
            catch (Exception ex)
            {
               var tc = new TC(m_owner.m_tcms);
               tc.Add("ConnectionId", m_connectionId);
               tc.Add("MessageId", messageId);
               tc.Add("ServiceId", serviceId);
               tc.Add("OperationId", operationId);
               Log.Rpc.TraceError(tc, "RpcConnection.BeginSend - Connection's OnRequestOut failed. Error: {0}", ex);
            }
         }

         m_owner.m_resultHandlers.TryAdd(messageId, resultHandler);

         // The RpcWorkItem must be queued first in case the User code immediately invokes one or more SendAsync and we don't want the replies to jump in front of the sends.
         try
         {
            EnqueueWorkItem(resultHandler);      // Sets Stopwatch
         }
         catch (NullReferenceException) when (m_sendQueue == null) // rare race condition only for RpcConnectionOnDemand
         {
            if (this is not RpcConnectionOnDemand connectionOnDemand)
               throw;

            connectionOnDemand.ConnectOnDemandAsync().ContinueWith(task =>
            {
               try
               {
                  if (task.IsFaulted || task.IsCanceled)
                     task.Wait();
                  EnqueueWorkItem(resultHandler);
               }
               catch (Exception exception)
               {
                  resultHandler.TrySetException(null, exception);
               }
            },                                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
         }
         resultHandler.WorkItem = StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(sendTimeout, TimeoutAsyncCall, resultHandler);
         // Tcs.Task serves as the IAsyncResult, since Task implements that interface.
         return resultHandler.Tcs.Task;
      }
      catch (Exception exception)
      {
         ThrowObjectDisposedExceptionIfApplicable(exception);
         throw;
      }
   }

   /// <summary>Callback for a TimeoutAsynCall.  Will synchronize with DispatchDatagram to ensure that the WaitAsync operation has completed before calling Cancell.</summary>
   private void TimeoutAsyncCall(object state)
   {
      // Runs on the deferred scheduler when sendTimeout elapses for a SendAsync or BeginSend call.
      var resultHandler = (ResultHandlerBase) state;

      try
      {
         // The following TimeoutException that is passed to cancellation needs to be consumed by the user code before it hits the Rpc stack.
         var exceptionMessage = string.Format(CultureInfo.InvariantCulture, "RpcConnection.TimeoutAsyncCall - [MessageId={0}, ServiceId=\"{1}\", OperationId=\"{2}\"] Timed out!", resultHandler.Request.MessageId, resultHandler.Request.ServiceId, resultHandler.Request.OperationId);
         // Removing first means a reply racing with the timeout either completes the call before
         // this point or is dropped as unmatched; the dictionary can already be null after the
         // owner stops, hence ?..
         m_owner.m_resultHandlers?.TryRemove(resultHandler.Request.MessageId, out _);
         // Faults the caller's task with a TimeoutException naming the message, service and
         // operation ids.
         resultHandler.TrySetException(null, new TimeoutException(exceptionMessage));
      }
      catch (Exception exception)
      {
         var tc = new TC(m_owner.m_tcms);
         tc.Add("ConnectionId", m_connectionId);
         tc.Add("MessageId", resultHandler.Request.MessageId);
         tc.Add("ServiceId", resultHandler.Request.ServiceId);
         tc.Add("OperationId", resultHandler.Request.OperationId);
         Log.Rpc.TraceError(tc, "RpcConnection.TimeoutAsyncCall - Error: {0}", exception);
      }
   }

   /// <summary>Creates a WebSocket SendStream that will be serialized and passed to the SendWorkItem to transmit.</summary>
   /// <param name="rpcWorkItem"></param>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   internal void EnqueueWorkItem(RpcWorkItem rpcWorkItem)
   {
      m_sendQueue.Enqueue(rpcWorkItem);  // ConcurrentQueue.Enqueue is a synchronous operation under normal conditions.  Barely bogs the thread at all.
      // Only the increment that takes the counter from 0 to 1 schedules the worker; later items
      // ride on the run already pending, and the worker reschedules itself while the counter stays
      // positive. While flow control holds the counter below zero no increment can reach 1, so
      // nothing is scheduled until acks reopen it.
      if (Interlocked.Increment(ref m_queueCount) == 1)
         m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
   }

   /// <summary>Serializes and sends a SendStream.  Dequeues up to a maximum of RpcClient.MaxBatchSize RpcWorkItems and serializes them into the SendStream, then pass the SendStream to the WebSocket.</summary>
   private void RpcSendWorker()
   {
      List<RpcItem> rpcItems = null; // Needs to be allocated outside of the try-catch

      SendStream sendStream = null;
      try
      {
         var sendRequestCount  = 0;
         var sendReplyCount    = 0;
         // Caps the number of requests and replies per packet.
         var maxBatchSize = m_owner.m_options.m_maxBatchSize;

         if (m_sendQueue.TryDequeue(out var rpcWorkItem))    // ConcurrentQueue.TryDequeue synchronous operation usually completed within a few CPU cycles.   
         {
            // Common Case
            rpcItems = new List<RpcItem>(m_sendQueue.Count);
            // Reply is tested before Request because a dispatched request's work item carries
            // both: SynchronousDispatch and AsyncDispatch put the reply on the same item and
            // requeue it.
            do
            {
               if (rpcWorkItem.Reply != null)
               {
                  ++sendReplyCount;
                  rpcItems.Add(rpcWorkItem.Reply);
                  // DispatchTime is the time since the request's packet arrived, from the
                  // ReplyStopwatch started in DispatchDatagram; the caller later subtracts
                  // MethodTime to get the server-side overhead.
                  rpcWorkItem.Reply.DispatchTime = rpcWorkItem.ReplyStopwatch.Elapsed;
               }
               else if (rpcWorkItem.Request != null)
               {
                  ++sendRequestCount;
                  rpcItems.Add(rpcWorkItem.Request);
                  // SendTime is read from the handler's SendStopwatch when it is batched;
                  // DispatchDatagram later uses it in the round-trip breakdown.
                  rpcWorkItem.SendTime = rpcWorkItem.SendStopwatch.Elapsed; 
               }

               // Checked after adding, so a packet holds at most maxBatchSize items and the rest
               // stay queued for the next run.
               if (rpcItems.Count >= maxBatchSize)
                  break;
            } while (m_sendQueue.TryDequeue(out rpcWorkItem));
         }
         else
         {
            // Rare? - this condition may be identified by stressing the thread pooling code over a week!
            if (m_webSocketTransport != null)
            {
               // The counter said an item was pending but none could be dequeued. Returning
               // without rescheduling would leave m_queueCount above zero with no worker pending,
               // so later enqueues would never schedule one; the short sleep and requeue keep the
               // claim alive.
               Thread.Sleep(1);
               // Rechecked after the sleep so a connection that disconnected in the meantime stops
               // being rescheduled.
               if (m_webSocketTransport != null)
                  m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
            }
            return;
         }

         // count is the number of queue entries this run owns and later subtracts from
         // m_queueCount.
         var count = rpcItems.Count;
         var rpcPacket = new RpcPacket { Items = rpcItems };

         sendStream = new();
         try
         {
            m_owner.m_encoder.Encode(sendStream, rpcPacket);
         }
         catch (Exception exception1)
         {
            try
            {
               var tc = new TC(m_owner.m_tcms);
               tc.Add("*Event");
               tc.Add("ConnectionId", m_connectionId);
               tc.Add("EventName", "AppSerializationBroken");
               m_owner.m_support.TraceFailure(Log.Rpc, tc, "WebSocket.AppSerializationBroken : Encode failed: {0}" + AppSerializationBrokenLine2, exception1);
            }
            catch {}
            // Re-encodes each item alone to find the bad ones: failing requests are faulted to
            // their callers and removed, failing replies become RpcFault replies, and
            // rpcPacket.Items is left null if nothing remains.
            HandleEncodeException(sendStream, rpcPacket, exception1);
            if (rpcPacket.Items == null)
            {
               // Nothing sendable remains, so the stream is released and the batch's share of the
               // counter returned, rescheduling if more items were queued meanwhile.
               sendStream.Cleanup();
               // This isn't disruptive. If we're calling HandleEncodeException that means that the Encoder has un-released references from the ArraySegmentPool which is not good.
               // We're trying to be defensive here that these "junk" bytes never get to the network.   Iff and only if we call HandleDecodeException will we arrive here.
               if (Interlocked.Add(ref m_queueCount, -count) > 0)
                   m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
               return;
            }
            
            // HandleEncodeException wrote trial encodings into the same stream, so the position is
            // reset before the real encode.
            sendStream.SetStartingPosition(0);
            try
            {
               m_owner.m_encoder.Encode(sendStream, rpcPacket);
            }
            catch (Exception exception2)
            {
               try
               {
                  var tc = new TC(m_owner.m_tcms);
                  tc.Add("*Event");
                  tc.Add("ConnectionId", m_connectionId);
                  tc.Add("EventName", "AppSerializationBroken");
                  m_owner.m_support.TraceFailure(Log.Rpc, tc, "WebSocket.AppSerializationBroken : Encode failed: {0}" + AppSerializationBrokenLine2, exception2);
               }
               catch {}
               sendStream.Cleanup();
               // This isn't disruptive. If we're calling HandleEncodeException that means that the Encoder has un-released references from the ArraySegmentPool which is not good.
               // We're trying to be defensive here that these "junk" bytes never get to the network.   Iff and only if we call HandleDecodeException will we arrive here.
               if (Interlocked.Add(ref m_queueCount, -count) > 0)
                   m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
               return;
            }
         }

         sendStream.Seal();

         // This bool slows things down, yes...   However, a common case is that connections are shut down because of serialization bugs.
         // And those bugs get logged so forcing the log this aids quickly detecting bugs before shipping.
         // The lesser of two evils!? Or do we just need a better overall logger/debug experience!!
         if (m_owner.m_options.m_dumpSerialization)
         {
            try
            {
               var text = m_owner.m_encoder.ToText(rpcPacket);
               var tc = new TC(m_owner.m_tcms);
               tc.Add("ConnectionId", m_connectionId);
               Log.Rpc.TraceVerbose(tc, "RpcConnection.RpcSendWorker - Sending:\n{0}", text);
            }
            catch (Exception exception)
            {
               var tc = new TC(m_owner.m_tcms);
               tc.Add("ConnectionId", m_connectionId);
               Log.Rpc.TraceError(tc, "RpcConnection.RpcSendWorker - ToText failed: {0}", exception);
            }
         }

         // One pending ack per packet sent; a virtual connection, with limit -1, skips counting
         // and gets -1, which never exceeds the limit.
         var pendingAcks = m_maxPendingAcks >= 0 ? Interlocked.Increment(ref m_pendingAcks) : -1;
         // Over the limit this packet is still sent, but flow control closes first. Example with
         // limit 4: the fifth unacknowledged packet makes pendingAcks 5, so m_queueCount drops by
         // TwoB and stays negative until an ack brings pendingAcks back to 4.
         if (pendingAcks > m_maxPendingAcks)
         {
            // Subtracted before the stream is handed over, so an ack racing in from the peer finds
            // the counter already closed when it adds OneB.
            Interlocked.Add(ref m_queueCount, -TwoB);
            m_webSocketTransport.EnqueueStream(sendStream);

            var sb = ThreadStaticStringBuilder.Acquire("RpcConnection.RpcSendWorker - Out: ", 512);
            PrettyPrintRequestsAndReplies(sb, sendRequestCount, sendReplyCount, sendStream.Length, pendingAcks);
            // Recovers the queue length for the log. Example: counter -1,999,999,995 after the
            // subtract with count 3: -1,999,999,995 + 1,000,000,000 - 3 = -999,999,998, negative,
            // so adding OneB gives 2 still waiting.
            var queueCount = m_queueCount + OneB - count;
            if (queueCount < 0)
               queueCount += OneB;
            sb.Append("  Close (with ").Append(queueCount.ToString(CultureInfo.InvariantCulture)).Append(')');
            var tc = new TC(m_owner.m_tcms);
            tc.Add("ConnectionId", m_connectionId);
            Log.Rpc.TraceVerbose(tc, ThreadStaticStringBuilder.ReleaseToString(sb));
            // Adds back OneB and releases this batch; the counter normally stays near -OneB, so
            // nothing is rescheduled. If the reopening ack already added its OneB, the sum is the
            // real queue length and the worker continues.
            if (Interlocked.Add(ref m_queueCount, OneB - count) > 0)
               m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
            return;
         }
         m_webSocketTransport.EnqueueStream(sendStream);   // Even if WebSocket is closed, this method also cleans up the WebSocketSendStream.
         {
            var sb = ThreadStaticStringBuilder.Acquire("RpcConnection.RpcSendWorker - Out: ", 512);
            PrettyPrintRequestsAndReplies(sb, sendRequestCount, sendReplyCount, sendStream.Length, pendingAcks);
            var tc = new TC(m_owner.m_tcms);
            tc.Add("ConnectionId", m_connectionId);
            Log.Rpc.TraceVerbose(tc, ThreadStaticStringBuilder.ReleaseToString(sb));
         }
         // Releases the batch's share; a positive remainder means items arrived during this run,
         // so the same target is queued again.
         if (Interlocked.Add(ref m_queueCount, -count) > 0)
            m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
      }
      catch (Exception exception)
      {
         try
         {
            try
            {
               // The stream is released before the calls are failed.
               sendStream?.Cleanup();
               // A failure on a closing connection is reported to callers as the peer closing
               // instead of the raw exception, and is not logged as an error.
               if (IsClosedOrClosing)
                  exception = new CommunicationException("The remote endpoint has closed the connection.");
               else
               {
                  try
                  {
                     var tc = new TC(m_owner.m_tcms);
                     tc.Add("ConnectionId", m_connectionId);
                     Log.Rpc.TraceError(tc, "RpcConnection.RpcSendWorker - Error: {0}", exception);
                  }
                  catch {}
               }
               // The batch's requests are removed and failed so their callers do not wait for a
               // timeout; the batch's replies are not retried.
               var resultHandlers = m_owner.m_resultHandlers;
               if (resultHandlers != null)
               {
                  // An empty Reply item stands in as the reply for these locally failed requests.
                  var rpcReply = new RpcItem {ItemType = RpcItemType.Reply};
                  if (rpcItems != null)
                     foreach (var requestRpcItem in rpcItems)
                        if (requestRpcItem.ItemType == RpcItemType.Request && resultHandlers.TryRemove(requestRpcItem.MessageId, out var resultHandler))
                           resultHandler.TrySetException(rpcReply, exception);
               }
            }
            catch (Exception exception2)
            {
               var tc = new TC(m_owner.m_tcms);
               tc.Add("ConnectionId", m_connectionId);
               Log.Rpc.TraceError(tc, "RpcConnection.RpcSendWorker - Error: {0}", exception2);
            }
         }
         finally
         {
            // An unexpected failure on a live connection restarts the owner on the thread pool; on
            // a closing connection the failure is expected and nothing is restarted.
            if (!IsClosedOrClosing)
            {
               try
               {
                  // This is not a fatal problem.  Sometimes the connection was indeeded closed by the peer for any of a number of reasons.
                  var tc = new TC(m_owner.m_tcms);
                  tc.Add("ConnectionId", m_connectionId);
                  Log.Rpc.TraceWarning(tc, "RpcConnection.RpcSendWorker - Restarting owner to recover from a fatal condition...");
               }
               catch {}
               ThreadPool.UnsafeQueueUserWorkItem(RestartOwner, null);
               // If this call throws the application won't be able to deal with it.  This should be asynchronous!
            }
         }

         return;
      }
   }

   /// <summary>
   /// Send worker for RpcPlusBytes connections. With state null it drains m_sendQueue, linking
   /// queued byte streams and, on a wake-up item, one chunk from a source stream behind the encoded
   /// RPC packet, and sends the chain as one transport stream. With a state stream it sends just
   /// that chunk. Pending acks are counted per message under the m_notifyAckedQueue lock, and the
   /// run then chooses between draining again and streaming the next chunk.
   /// </summary>
   private unsafe void RpcPlusBytesSendWorker(SegmentedStream state)
   {
      SegmentedStream sendStream = null; // Needs to be allocated outside of the try-catch

      // Number of queue entries this run accounts for in m_queueCount, which can differ from the
      // number of messages sent.
      int count;
      List<RpcItem> rpcItems = null; // Needs to be allocated outside of the try-catch

      try
      {
         int sendRequestCount;
         int sendReplyCount;
         int sendBytesCount;
         // Head of the chain of byte streams linked through Next; when there is an RPC packet it
         // goes in front of this chain.
         SegmentedStream firstBytesStream = null;
         if (state == null)
         {
            sendRequestCount = 0;
            sendReplyCount  = 0;
            var sendMessageCount = 0;
            var rpcPlusBytesCount = 0;
            var maxBatchSize = m_owner.m_options.m_maxBatchSize;

            rpcItems = new(m_sendQueue.Count);
            SegmentedStream rpcPlusBytesStream = null;
            while (m_sendQueue.TryDequeue(out var rpcWorkItem))   // ConcurrentQueue.TryDequeue synchronous operation usually completed within a few CPU cycles.
            {
               if (rpcWorkItem.Reply != null)
               {
                  ++sendReplyCount;
                  rpcItems.Add(rpcWorkItem.Reply);
                  rpcWorkItem.Reply.DispatchTime = rpcWorkItem.ReplyStopwatch.Elapsed;
                  // Requests and replies count toward maxBatchSize per packet item, byte streams
                  // per message; either cap ends the dequeue loop.
                  if (rpcItems.Count == maxBatchSize)
                     break;
               }
               else if (rpcWorkItem.Request != null)
               {
                  ++sendRequestCount;
                  rpcItems.Add(rpcWorkItem.Request);
                  rpcWorkItem.SendTime = rpcWorkItem.SendStopwatch.Elapsed; 
                  if (rpcItems.Count == maxBatchSize)
                     break;
               }
               else if (rpcWorkItem.BytesStream != null)
               {
                  // Byte streams are linked in dequeue order through Next, and rpcPlusBytesStream
                  // tracks the tail for appending.
                  if (firstBytesStream == null)
                     rpcPlusBytesStream = firstBytesStream = rpcWorkItem.BytesStream;
                  else
                     rpcPlusBytesStream = rpcPlusBytesStream.Next = rpcWorkItem.BytesStream;
                  ++sendMessageCount;
                  if (sendMessageCount == maxBatchSize)
                     break;
               }
               else
               {
                  // Empty
                  ++rpcPlusBytesCount;
               }
            }

            count = rpcItems.Count;
            if (count > 0)
            {
               var rpcPacket = new RpcPacket { Items = rpcItems };

               // Any number of wake-up items earns at most one source chunk per run;
               // GetNextSourceStream returns null when no stream is registered, an async read is
               // still pending or the read failed.
               if (rpcPlusBytesCount > 0 && GetNextSourceStream() is { } rpcPlusBytesSendStream)
               {
                  if (firstBytesStream == null)
                     rpcPlusBytesStream = firstBytesStream = rpcPlusBytesSendStream;
                  else
                     rpcPlusBytesStream.Next = rpcPlusBytesSendStream;

                  ++sendMessageCount;
                  // Wake-up items are dequeued entries but the chunk is not, while
                  // sendMessageCount now includes the chunk and is added to count below; minus one
                  // cancels that. Example: 2 RPC items, 1 byte stream, 3 wake-ups and a chunk give
                  // count = 2 + (3 - 1) + 2 = 6, the six entries dequeued.
                  count += rpcPlusBytesCount - 1;
               }
               else
               {
                  count += rpcPlusBytesCount;
               }

               var packetStream = new SendStream();
               sendStream = packetStream;
               var segments = packetStream.GetSegments();
               // InitForRpcPacket writes the packet framing into the first segment and returns
               // where the encoded packet begins.
               fixed (byte* bytes = &segments[0].Array[segments[0].Offset])
                  packetStream.SetStartingPosition(m_webSocketTransport.InitForRpcPacket(bytes)); // Needs to be after rpcPlusBytesSendStream since that can overwrite the same bytes.
               if (firstBytesStream != null)
               {
                  count += sendMessageCount;
                  // The packet stream becomes the head of the chain, so the transport sends the
                  // RPC packet first and then each byte stream.
                  packetStream.Next = firstBytesStream;
               }
               // Pending acks for this run: one for the RPC packet plus one per byte message.
               var sendMessageCountB1 = sendMessageCount+1;
               try
               {
                  m_owner.m_encoder.Encode(packetStream, rpcPacket);
               }
               catch (Exception exception1)
               {
                  try
                  {
                     var tc = new TC(m_owner.m_tcms);
                     tc.Add("*Event");
                     tc.Add("ConnectionId", m_connectionId);
                     tc.Add("EventName", "AppSerializationBroken");
                     m_owner.m_support.TraceFailure(Log.Rpc, tc, "WebSocket.AppSerializationBroken : Encode failed: {0}" + AppSerializationBrokenLine2, exception1);
                  }
                  catch {}
                  HandleEncodeException(packetStream, rpcPacket, exception1);
                  if (rpcPacket.Items == null)
                  {
                     if (firstBytesStream == null)
                     {
                        packetStream.Cleanup();
                        // This isn't disruptive. If we're calling HandleEncodeException that means that the Encoder has un-released references from the ArraySegmentPool which is not good.
                        // We're trying to be defensive here that these "junk" bytes never get to the network.   Iff and only if we call HandleDecodeException will we arrive here.
                        if (Interlocked.Add(ref m_queueCount, -count) > 0)
                            m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
                        return;
                     }
                     // Every RPC item was dropped but byte streams remain, so the chain is still
                     // sent and the packet no longer counts toward pending acks.
                     --sendMessageCountB1;
                  }
                  // Rewrites the framing and resets the position before the second encode,
                  // overwriting the trial encodings.
                  fixed (byte* bytes = &segments[0].Array[segments[0].Offset])
                     packetStream.SetStartingPosition(m_webSocketTransport.InitForRpcPacket(bytes));
                  try
                  {
                     m_owner.m_encoder.Encode(packetStream, rpcPacket);
                  }
                  catch (Exception exception2)
                  {
                     try
                     {
                        var tc = new TC(m_owner.m_tcms);
                        tc.Add("*Event");
                        tc.Add("ConnectionId", m_connectionId);
                        tc.Add("EventName", "AppSerializationBroken");
                        m_owner.m_support.TraceFailure(Log.Rpc, tc, "WebSocket.AppSerializationBroken : Encode failed: {0}" + AppSerializationBrokenLine2, exception2);
                     }
                     catch {}
                     packetStream.Cleanup();
                     // This isn't disruptive. If we're calling HandleEncodeException that means that the Encoder has un-released references from the ArraySegmentPool which is not good.
                     // We're trying to be defensive here that these "junk" bytes never get to the network.   Iff and only if we call HandleDecodeException will we arrive here.
                     if (Interlocked.Add(ref m_queueCount, -count) > 0)
                         m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
                     return;
                  }
               }

               packetStream.Seal();

               // This bool slows things down, yes...   However, a common case is that connections are shut down because of serialization bugs.
               // And those bugs get logged so forcing the log this aids quickly detecting bugs before shipping.
               // The lesser of two evils!? Or do we just need a better overall logger/debug experience!!
               if (m_owner.m_options.m_dumpSerialization)
               {
                  try
                  {
                     var text = m_owner.m_encoder.ToText(rpcPacket);
                     var tc = new TC(m_owner.m_tcms);
                     tc.Add("ConnectionId", m_connectionId);
                     Log.Rpc.TraceVerbose(tc, "RpcConnection.RpcPlusBytesSendWorker - Sending:\n{0}", text);
                  }
                  catch (Exception exception)
                  {
                     var tc = new TC(m_owner.m_tcms);
                     tc.Add("ConnectionId", m_connectionId);
                     Log.Rpc.TraceError(tc, "RpcConnection.RpcPlusBytesSendWorker - ToText failed: {0}", exception);
                  }
               }

               // The packet plus each byte message, less one when the packet's items were all
               // dropped.
               sendBytesCount = sendMessageCountB1;
            }
            else if (firstBytesStream != null)
            {
               // No RPC items, only byte streams: one queue entry each, sent as their own chain
               // starting at firstBytesStream.
               count          = sendMessageCount;
               if (rpcPlusBytesCount > 0)
               {
                  if (GetNextSourceStream() is {} rpcPlusBytesSendStream)
                  {
                     // The chunk is appended at the tail; count was taken before the increment, so
                     // it stays the number of dequeued entries without a correction.
                     rpcPlusBytesStream.Next = rpcPlusBytesSendStream;
                     ++sendMessageCount;
                  }
                  count += rpcPlusBytesCount;
               }
               sendStream     = firstBytesStream;   // Needed by ackedStreams code after SendWorker will also activate when the transmission is complete.
               
               sendBytesCount = sendMessageCount;
            }
            else if (rpcPlusBytesCount > 0)
            {
               // Only wake-up items: send one source chunk if there is one; otherwise give back
               // the wake-ups' share of the counter and stop.
               if ((sendStream = GetNextSourceStream()) == null)
               {
                  if (Interlocked.Add(ref m_queueCount, -rpcPlusBytesCount) > 0)
                      m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
                  return;
               }

               count = rpcPlusBytesCount;
               // A lone chunk counts as one pending ack.
               sendBytesCount   = 1;
            }
            else
            {
               // Rare? - this condition may be identified by stressing the thread pooling code over a week!
               if (m_webSocketTransport != null)
               {
                  // Same empty-queue case as in RpcSendWorker: the worker reschedules so the
                  // counter's claim is not stranded.
                  Thread.Sleep(1);
                  if (m_webSocketTransport != null)
                     m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
               }
               return;
            }
         }
         else
         {
            // Streaming run: the chunk from RpcPlusBytesStreamingTarget is the whole send, and
            // count is 1 to match the unit the previous run held back for it.
            sendRequestCount = 0;
            sendReplyCount   = 0;
            sendBytesCount   = 1;

            count = 1;
            sendStream = state;
         }

         var locked = false;
         int pendingAcks;
         try
         {
            // The lock on m_notifyAckedQueue makes the pending-ack update, the limit check and the
            // queueing of deferred chains atomic with respect to DatagramReceived's ack handling,
            // which takes the same lock.
            Monitor.Enter(m_notifyAckedQueue, ref locked);
            if (m_maxPendingAcks >= 0)
            {
               // Adds this run's messages; with limit 8 and 6 pending, a packet plus two byte
               // streams makes 9 and closes flow control.
               m_pendingAcks += sendBytesCount;
               pendingAcks = m_pendingAcks;
            }
            else
               pendingAcks = -1;

            if (pendingAcks > m_maxPendingAcks)
            {
               // The chain's AckedTcs completions are deferred; RpcPlusBytesFlowControlOpened
               // completes them once acks bring pending back to the limit.
               if (firstBytesStream != null)
                  m_notifyAckedQueue.Enqueue(firstBytesStream);
               // Closes flow control and releases this run's entries in one step while still
               // holding the lock, so an ack that reopens cannot slip in between.
               Interlocked.Add(ref m_queueCount, -TwoB - count);
               // Released before EnqueueStream so the transport call does not run under the lock.
               Monitor.Exit(m_notifyAckedQueue);
               locked = false;

               m_webSocketTransport.EnqueueStream(sendStream);
               return;
            }
         }
         finally
         {
            if (locked)
               Monitor.Exit(m_notifyAckedQueue);
         }

         m_webSocketTransport.EnqueueStream(sendStream);

         // Within the limit the byte streams' AckedTcs complete as soon as the chain is handed to
         // the transport.
         if (firstBytesStream != null)
         {
            var segmentedStream = firstBytesStream;
            do
            {
               segmentedStream.AckedTcs?.SetResult(null);
               segmentedStream = segmentedStream.Next;
            } while (segmentedStream != null);
         }

         // One unit stays held on the counter during this check. Above 1 means more entries
         // arrived, so the hold is dropped and the worker requeued; at 1 the hold is kept while a
         // source chunk is tried, so new enqueues cannot schedule a second worker in the meantime.
         if (Interlocked.Add(ref m_queueCount, 1 - count) > 1)
         {
            Interlocked.Decrement(ref m_queueCount);
            m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
         }
         else
         {
            // A chunk goes to the streaming pool with the hold still in place; that run's count of
            // 1 makes its Add(1 - count) add nothing, keeping the hold across consecutive chunks.
            if ((sendStream = GetNextSourceStream()) != null)
               m_owner.m_streamingQueueThreadPool.Enqueue(new RpcPlusBytesStreamingTarget(this, sendStream));
            else if (Interlocked.Decrement(ref m_queueCount) > 0)
               m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
         }
      }
      catch (Exception exception)
      {
         try
         {
            try
            {
               // Walks the whole chain, releasing the packet and each byte stream linked to it.
               while (sendStream != null)
               {
                  sendStream.Cleanup();
                  sendStream = sendStream.Next;
               }
               if (IsClosedOrClosing)
                  exception = new CommunicationException("The remote endpoint has closed the connection.");
               else
               {
                  try
                  {
                     var tc = new TC(m_owner.m_tcms);
                     tc.Add("ConnectionId", m_connectionId);
                     Log.Rpc.TraceError(tc, "RpcConnection.RpcPlusBytesSendWorker - Error: {0}", exception);
                  }
                  catch {}
               }
               // The requests in this run's packet are removed and failed so their callers are not
               // left waiting.
               var resultHandlers = m_owner.m_resultHandlers;
               if (resultHandlers != null)
               {
                  var rpcReply = new RpcItem {ItemType = RpcItemType.Reply};
                  if (rpcItems != null)
                     foreach (var requestRpcItem in rpcItems)
                        if (requestRpcItem.ItemType == RpcItemType.Request && resultHandlers.TryRemove(requestRpcItem.MessageId, out var resultHandler))
                           resultHandler.TrySetException(rpcReply, exception);
               }
            }
            catch (Exception exception2)
            {
               var tc = new TC(m_owner.m_tcms);
               tc.Add("ConnectionId", m_connectionId);
               Log.Rpc.TraceError(tc, "RpcConnection.RpcPlusBytesSendWorker - Error: {0}", exception2);
            }
         }
         finally
         {
            if (!IsClosedOrClosing)
            {
               try
               {
                  // This is not a fatal problem.  Sometimes the connection was indeeded closed by the peer for any of a number of reasons.
                  var tc = new TC(m_owner.m_tcms);
                  tc.Add("ConnectionId", m_connectionId);
                  Log.Rpc.TraceWarning(tc, "RpcConnection.RpcPlusBytesSendWorker - Restarting owner to recover from a fatal condition...");
               }
               catch {}
               
               // Restart happens off this thread, and only when the connection is not closing.
               ThreadPool.UnsafeQueueUserWorkItem(RestartOwner, null);
               // If this call throws the application won't be able to deal with it.  This should be asynchronous!
            }
         }
      }
   }
   
   /// <summary>
   /// Returns one chunk read from a registered source stream, choosing streams round-robin, or null
   /// when there is nothing to send now. Each chunk fills one pool segment that starts with the
   /// transport's streaming header for the stream's id.
   /// </summary>
   private unsafe SendStream GetNextSourceStream()
   {
      // Snapshot of the copy-on-write array; no lock is needed because the array is replaced
      // rather than edited.
      var sourceStreams = m_sourceStreams;
      if (sourceStreams == null)
         return null;

      // Round-robin: with three streams, successive calls take slots 0, 1, 2, 0 and so on.
      var sourceStream = sourceStreams[m_sourceStreamSlot++ % sourceStreams.Length];

      if (sourceStream.m_isAsync)
      {
         // While a read is pending its chunk is still to come; a second read now could overtake it.
         if (Interlocked.Exchange(ref sourceStream.m_reading, 1) == 1)
            return null;

         // The segment goes back to the pool on every failure path; on success it leaves inside
         // the returned or queued SendStream.
         ArraySegmentPool.Acquire(out var segment);
         try
         {
            int startingPosition;
            // InitForStreaming writes the streaming header, including the stream id, at the start
            // of the segment and returns its length.
            fixed (byte* bytes = &segment.Array[segment.Offset])
               startingPosition = m_webSocketTransport.InitForStreaming(bytes, sourceStream.m_id);

            // Reads at most what is left of the segment after the header, so one chunk never spans
            // more than one segment.
            var readTask = sourceStream.m_stream.ReadAsync(segment.Array, segment.Offset + startingPosition, ArraySegmentPoolSettings.SegmentByteSize - startingPosition);
            // A read that finished at once is returned directly, with the reading flag cleared
            // first.
            if (readTask.IsCompleted)
            {
               sourceStream.m_reading = 0;
               var count = readTask.ConfigureAwait(false).GetAwaiter().GetResult();
               // Zero bytes means the source is exhausted; TrySetResult(null) is called on the
               // source stream, and the chunk holding only the header is still returned.
               if (count == 0)
                  sourceStream.TrySetResult(null);

               // The segment length is header plus bytes read: if the header took 10 bytes and
               // 4,000 were read, the chunk spans 4,010 bytes.
               return new(WebSocketMessageType.Binary, new []{new ArraySegment<byte>(segment.Array, segment.Offset, startingPosition + count)});
            }
            
            // Read still pending: this call returns null and the continuation queues the chunk
            // itself as a BytesStream work item when it arrives.
            readTask.ContinueWith(task =>
            {
               try
               {
                  // Result rethrows a faulted read, sending control to the catch that releases the
                  // segment.
                  var count = task.Result;
                  if (count == 0)
                     sourceStream.TrySetResult(null);

                  RpcWorkItem rpcWorkItem = new();
                  rpcWorkItem.BytesStream = new SendStream(WebSocketMessageType.Binary, new[]{new ArraySegment<byte>(segment.Array, segment.Offset, startingPosition + count)});
                  EnqueueWorkItem(rpcWorkItem);
               }
               catch (Exception exception)
               {
                  ArraySegmentPool.Release(ref segment);
                  var tc = new TC(m_owner.m_tcms);
                  tc.Add("ConnectionId", m_connectionId);
                  Log.Rpc.TraceError(tc, "RpcConnection.GetNextSourceStream - Error: {0}", exception);
               }
               // The next read may start only now that this chunk is queued; the empty item wakes
               // the send worker in case it found this read still pending.
               sourceStream.m_reading = 0;
               EnqueueWorkItem(RpcWorkItem.Empty);
            },                     CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
         }
         catch (Exception exception)
         {
            // Synchronous failure: the flag is cleared so later calls can read again, and the
            // segment returns to the pool.
            sourceStream.m_reading = 0;
            ArraySegmentPool.Release(ref segment);
            var tc = new TC(m_owner.m_tcms);
            tc.Add("ConnectionId", m_connectionId);
            Log.Rpc.TraceError(tc, "RpcConnection.GetNextSourceStream - Error: {0}", exception);
         }
      }
      else
      {
         ArraySegmentPool.Acquire(out var segment);
         try
         {
            int startingPosition;
            fixed (byte* bytes = &segment.Array[segment.Offset])
               startingPosition = m_webSocketTransport.InitForStreaming(bytes, sourceStream.m_id);

            // Blocking read on the worker's own thread; a slow source holds that thread until the
            // read returns.
            var count = sourceStream.m_stream.Read(segment.Array, segment.Offset + startingPosition, ArraySegmentPoolSettings.SegmentByteSize - startingPosition);
            if (count == 0)
               sourceStream.TrySetResult(null);

            return new(WebSocketMessageType.Binary, new []{new ArraySegment<byte>(segment.Array, segment.Offset, startingPosition + count)});
         }
         catch (Exception exception)
         {
            ArraySegmentPool.Release(ref segment);
            var tc = new TC(m_owner.m_tcms);
            tc.Add("ConnectionId", m_connectionId);
            Log.Rpc.TraceError(tc, "RpcConnection.GetNextSourceStream - Error: {0}", exception);
         }
      }

      // Reached when a read is pending, a read failed or, on the async path, a read was already in
      // progress.
      return null;
   }
   
   /// <summary>
   /// Queued on the thread pool by the send workers after an unexpected failure.
   /// </summary>
   private void RestartOwner(object state)
   {
      var entryExitTc = new TC(m_owner.m_tcms);
      entryExitTc.Add("ConnectionId", m_connectionId);
      using (Log.Rpc.TraceEntryExit(entryExitTc, "RpcConnection.ReStartOwner"))
      {
         // A connection that closed in the meantime needs no restart.
         if (IsClosedOrClosing)
         {
            var tc = new TC(m_owner.m_tcms);
            tc.Add("ConnectionId", m_connectionId);
            Log.Rpc.TraceWarning(tc, "RpcConnection.ReStartOwner - Connection disposed. ReStartOwner cancelled.");
            return;
         }

         try
         {
            // Blocks this pool thread until the owner's restart finishes; a failure is logged, not
            // rethrown.
            m_owner.RestartAsync().ConfigureAwait(false).GetAwaiter().GetResult();
         }
         catch (Exception exception)
         {
            var tc = new TC(m_owner.m_tcms);
            tc.Add("ConnectionId", m_connectionId);
            Log.Rpc.TraceError(tc, "RpcConnection.ReStartOwner - Error: {0}", exception);
         }
      }
   }

   #endregion

   #region IDatagramHandler - Implemented for RpcServer and RpcClient

   /// <summary>
   /// Taken from the owner's options, so it is the same for all its connections.
   /// </summary>
   int IDatagramHandler.MaxMessageSize => m_owner.Options.MaxMessageSize;

   /// <summary>
   /// Reopens the plain send path by adding back OneB. A result from 1 to OneB-1 means items wait
   /// and no worker is scheduled, so one is queued: -999,999,996 becomes 4 and schedules. At 0
   /// nothing waits; a still negative value means the closing worker has not yet added its own OneB
   /// and will reschedule itself.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   private void RpcOpenFlowControl(int pendingAcks)
   {
      var queueCount = Interlocked.Add(ref m_queueCount, OneB);
      if (queueCount > 0 && queueCount < OneB)
         m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
   }

   /// <summary>
   /// Runs after acks brought pending back to the limit and TwoB was added back. A positive counter
   /// means entries wait, so the worker is scheduled first; with none, a registered source stream
   /// gets a wake-up item so streaming resumes.
   /// </summary>
   private void RpcPlusBytesFlowControlOpened(int pendingAcks, int queueCount)
   {
      if (queueCount > 0)
         m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem); // Send first
      else if (m_sourceStreams != null)
         EnqueueWorkItem(RpcWorkItem.Empty);                    // if there is an active sourceStream,

      if (m_notifyAckedQueue != null)
      {
         // Completes the AckedTcs of every chain deferred while flow control was closed, following
         // each chain through Next.
         while (m_notifyAckedQueue.TryDequeue(out var sendStream))
         {
            do
            {
               sendStream.AckedTcs?.SetResult(null);
               sendStream = sendStream.Next;
            } while (sendStream != null);
         }
      }
   }
   
   /// <summary>
   /// Entry point for every datagram the transport delivers. Acknowledgment datagrams are consumed
   /// here; any other datagram is acknowledged back, counted, and then dispatched locally by
   /// message type or forwarded to another connection according to its gateway header.
   /// </summary>
   unsafe void IDatagramHandler.DatagramReceived(ReceiveStream receiveStream)  // This method is the consuming applications callback method for incoming datagrams!!
   {
      try
      {
         var datagramBytes = receiveStream.GetLength();
         int shortMessageType;
         if (m_maxPendingAcks >= 0)  // !IsVirtual
         {
            // A zero-length datagram acknowledges one message this side sent.
            if (datagramBytes == 0)
            {
               if (m_notifyAckedQueue != null)
               {
                  var locked = false;
                  try
                  {
                     Monitor.Enter(m_notifyAckedQueue, ref locked);
                     // Decremented under the same lock the bytes send worker uses to raise pending
                     // acks and to queue deferred chains.
                     var pendingAcks = --m_pendingAcks;
                     
                     // Equal to the limit after the decrement means this ack took pending from
                     // over the limit down to it, so flow control reopens. Example: limit 8,
                     // pending 9 before the ack and 8 after.
                     if (pendingAcks == m_maxPendingAcks)
                     {
                        // Adds TwoB back; the returned counter tells RpcPlusBytesFlowControlOpened
                        // whether entries are waiting.
                        var queueCount = Interlocked.Add(ref m_queueCount, TwoB);
                        // Lock released before scheduling work and completing tasks.
                        Monitor.Exit(m_notifyAckedQueue);
                        locked = false;

                        RpcPlusBytesFlowControlOpened(pendingAcks, queueCount);
                     }
                  }
                  finally
                  {
                     if (locked)
                        Monitor.Exit(m_notifyAckedQueue);
                  }
               }
               else
               {
                  // Connections without bytes count acks with Interlocked alone.
                  var pendingAcks = Interlocked.Decrement(ref m_pendingAcks);
                  if (pendingAcks == m_maxPendingAcks)
                     RpcOpenFlowControl(pendingAcks);
               }
               return;
            }

            if (datagramBytes == 1)
            {
               // A one-byte datagram acknowledges several messages at once; the byte is how many.
               var count = receiveStream.PeekFirstByte();
               if (m_notifyAckedQueue != null)
               {
                  var locked = false;
                  try
                  {
                     Monitor.Enter(m_notifyAckedQueue, ref locked);
                     var pendingAcks = m_pendingAcks;
                     m_pendingAcks -= count;
                     
                     var newPendingAcks = m_pendingAcks;
                     // Reopens only on crossing: over the limit before and at or under it after.
                     // Example: limit 8, pending 11, count 4: 11 > 8 and 7 <= 8, so it reopens;
                     // pending 7 with count 2 was already open and nothing happens.
                     if (newPendingAcks <= m_maxPendingAcks && pendingAcks > m_maxPendingAcks)
                     {
                        var queueCount = Interlocked.Add(ref m_queueCount, TwoB);
                        Monitor.Exit(m_notifyAckedQueue);
                        locked = false;

                        RpcPlusBytesFlowControlOpened(newPendingAcks, queueCount);
                     }
                  }
                  finally
                  {
                     if (locked)
                        Monitor.Exit(m_notifyAckedQueue);
                  }
               }
               else
               {
                  var pendingAcks = Interlocked.Add(ref m_pendingAcks, -count);
                  // Rebuilds the value before the subtraction for the crossing test.
                  var previousPendingAcks = pendingAcks + count;
                  if (pendingAcks <= m_maxPendingAcks && previousPendingAcks > m_maxPendingAcks)
                     RpcOpenFlowControl(pendingAcks);
               }
               // Counted as one transport byte received; other datagrams add their full length
               // below.
               Interlocked.Add(ref m_owner.m_transportBytesReceived, 1);
               return;
            }
            
            try
            {
               // On non-virtual connections each data datagram is acknowledged as soon as it
               // arrives, before it is decoded or dispatched.
               m_webSocketTransport.SendAck(); // Could throw if disconnecting
            }
            catch (NullReferenceException)
            {
               // Race condition on disconnect and we didn't think we'd ever hit this condition!
               if (m_webSocketTransport != null) // Didn't think this could ever happen.   By implications it does happen.
                  throw;
               // The transport was nulled by a disconnect, so the datagram is dropped.
               return;
            }
         }

         Interlocked.Add(ref m_owner.m_transportBytesReceived, datagramBytes);
         
         // Without RpcPlusBytes every datagram is an RPC packet, type 65535, with no framing to
         // parse.
         if (m_notifyAckedQueue == null) // !BytesEnabled
            shortMessageType = 65535;
         else
         {
            var segments = receiveStream.GetSegments();
            // Fast path when the first segment holds the first short, a whole GatewayHeader and
            // the message-type short, so the framing can be read in place.
            if (segments[0].Count >= 2 + sizeof(GatewayHeader) + 2)
            {
               var array  = segments[0].Array;
               var offset = segments[0].Offset;
               // The first short, big-endian, is zero for a direct message followed by its type;
               // any other value means a GatewayHeader follows.
               if ((array[offset] << 8 | array[offset + 1]) == 0)
               {
                  // Big-endian type: bytes FF FF give 65535, an RPC packet; FF FE give 65534, raw
                  // bytes; smaller values index target streams.
                  shortMessageType = array[offset + 2] << 8 | array[offset + 3];
                  receiveStream.PositionAfterTwoShorts();
               }
               else
               {
                  // Pins the array so the header can be read and rewritten in place through a
                  // pointer.
                  fixed (byte* bytes = &array[offset + 2])
                  {
                     var gatewayHeader = (GatewayHeader*) bytes;
                     var flags = gatewayHeader->Flags;
                     // Flag bit 1 clear: the payload is sent on to another connection or handled
                     // here; set: it is dispatched by a connection the owner picks, without
                     // sending.
                     if ((flags & 1) == 0)
                     {
                        // Bit 4 clear: the destination is looked up by the header's Subject; set:
                        // the owner supplies the next forwarding connection.
                        if ((flags & 4) == 0)
                        {
                           var subject = gatewayHeader->Subject.ToString();
                           var target = m_owner.LookupConnectionForForwarding(subject);
                           if (target == null)
                           {
                              if (Tag is RpcHubConnection hubConnection)
                              {
                                 var tc = new TC(m_owner.m_tcms);
                                 tc.Add("*Event");
                                 tc.Add("EventName", "InterGatewayNotFound");
                                 tc.Add("ConnectionId", m_connectionId);
                                 tc.Add("Subject", subject);
                                 Log.Rpc.TraceError(tc, "RpcConnection.DatagramReceived - Connection: [{0}] unable to forward payload to: [{1}]", hubConnection.ToShortString(), subject);
                              }
                              else
                              {
                                 var tc = new TC(m_owner.m_tcms);
                                 tc.Add("*Event");
                                 tc.Add("EventName", "InterGatewayNotFound");
                                 tc.Add("ConnectionId", m_connectionId);
                                 tc.Add("Subject", subject);
                                 Log.Rpc.TraceError(tc, "RpcConnection.DatagramReceived - Connection: [{0}] unable to forward payload to: [{1}]", m_connectionId, subject);
                              }
                              // The owner decides what happens to a payload whose destination is
                              // unknown; the stream is not passed on from here.
                              m_owner.HandleInterGatewayNotFound(this, subject);
                           }
                           else
                           {
                              if (Tag is RpcHubConnection hubConnection)
                              {
                                 var tc = new TC(m_owner.m_tcms);
                                 tc.Add("ConnectionId", m_connectionId);
                                 Log.Rpc.TraceVerbose(tc, "RpcConnection.DatagramReceived - Connection: [{0}] forwarding payload to: [{1}]", hubConnection.ToShortString(), RpcHubConnection.FromRpc(target).ToShortString());
                              }
                              else
                              {
                                 var tc = new TC(m_owner.m_tcms);
                                 tc.Add("ConnectionId", m_connectionId);
                                 Log.Rpc.TraceVerbose(tc, "RpcConnection.DatagramReceived - Connection: [{0}] forwarding payload to: [{1}]", m_connectionId, subject);
                              }
                              // The transport rewrites the header for the next hop, and any
                              // original flags are ORed back in.
                              m_webSocketTransport.OverwriteHeader(gatewayHeader);
                              if (flags != 0)
                                 gatewayHeader->Flags |= flags;
                              // Turns the received buffer into a send stream so the same bytes go
                              // out on the target connection without copying.
                              receiveStream.ReuseForSend();
                              // Queued as a byte stream on the target's own send queue, so the
                              // target's batching and flow control apply.
                              target.EnqueueWorkItem(new RpcWorkItem { BytesStream = receiveStream });
                           }
                        }
                        else
                        {
                           var target = m_owner.NextConnectionForForwarding();
                           if (target == null)
                           {
                              // No forwarding connection: the payload is handled here, reading the
                              // message type that follows the header.
                              shortMessageType = bytes[sizeof(GatewayHeader)] << 8 | bytes[sizeof(GatewayHeader) + 1];
                              receiveStream.PositionAfterGatewayHeader();
                              DispatchDatagram(shortMessageType, receiveStream);
                           }
                           else
                           {
                              if (Tag is RpcHubConnection hubConnection)
                              {
                                 var tc = new TC(m_owner.m_tcms);
                                 tc.Add("ConnectionId", m_connectionId);
                                 Log.Rpc.TraceVerbose(tc, "RpcConnection.DatagramReceived - Connection: [{0}] forwarding payload to: [{1}]", hubConnection.ToShortString(), RpcHubConnection.FromRpc(target).ToShortString());
                              }
                              else
                              {
                                 var tc = new TC(m_owner.m_tcms);
                                 tc.Add("ConnectionId", m_connectionId);
                                 Log.Rpc.TraceVerbose(tc, "RpcConnection.DatagramReceived - Connection: [{0}] forwarding payload to: [{1}]", m_connectionId, target.m_connectionId);
                              }
                              m_webSocketTransport.OverwriteHeader(gatewayHeader);
                              if (flags != 0)
                                 gatewayHeader->Flags |= flags;
                              receiveStream.ReuseForSend();
                              target.EnqueueWorkItem(new RpcWorkItem { BytesStream = receiveStream });
                           }
                        }
                     }
                     else if ((flags & 4) == 0)
                     {
                        var subject = gatewayHeader->Subject.ToString();
                        var target = m_owner.LookupConnectionForForwarding(subject);
                        if (target == null)
                        {
                           var hubConnection = Tag as RpcHubConnection;
                           // A hub connection that is not a gateway client retries the lookup when
                           // flag bit 2 is set; otherwise the miss is reported at once.
                           if (hubConnection != null && !hubConnection.IsGatewayClient && (flags & 2) != 0)
                           {
                              // The retry runs on another task and takes ownership of the stream.
                              GatewayDestinationNotFoundRetry(hubConnection, receiveStream, subject, bytes[sizeof(GatewayHeader)] << 8 | bytes[sizeof(GatewayHeader) + 1]);
                           }
                           else
                           {
                              var tc = new TC(m_owner.m_tcms);
                              tc.Add("*Event");
                              tc.Add("EventName", "GatewayDestinationNotFound");
                              tc.Add("ConnectionId", m_connectionId);
                              tc.Add("Subject", subject);
                              Log.Rpc.TraceError(tc, "RpcConnection.DatagramReceived - Connection: [{0}] unable to dispatch forwarded payload to: [{1}]", m_connectionId, subject);
                              m_owner.HandleGatewayDestinationNotFound(this, subject);
                           }
                        }
                        else
                        {
                           if (Tag is RpcHubConnection hubConnection)
                           {
                              var tc = new TC(m_owner.m_tcms);
                              tc.Add("ConnectionId", m_connectionId);
                              Log.Rpc.TraceVerbose(tc, "RpcConnection.DatagramReceived - Connection: [{0}] dispatching forwarded payload to: [{1}]", hubConnection.ToShortString(), RpcHubConnection.FromRpc(target).ToShortString());
                           }
                           else
                           {
                              var tc = new TC(m_owner.m_tcms);
                              tc.Add("ConnectionId", m_connectionId);
                              Log.Rpc.TraceVerbose(tc, "RpcConnection.DatagramReceived - Connection: [{0}] dispatching forwarded payload to: [{1}]", m_connectionId, subject);
                           }
                           shortMessageType = bytes[sizeof(GatewayHeader)] << 8 | bytes[sizeof(GatewayHeader) + 1];
                           receiveStream.PositionAfterGatewayHeader();
                           // Dispatched by the destination connection, so its service invokers,
                           // result handlers and target streams are used.
                           target.DispatchDatagram(shortMessageType, receiveStream);
                        }
                     }
                     else
                     {
                        // Bits 1 and 4 both set: handled by a hub server, using the Subject's
                        // connection when found and the call-balancing connection otherwise.
                        if (Tag is RpcHubConnection hubConnection && hubConnection.Owner is RpcHubServer hubServer)
                        {
                           shortMessageType = bytes[sizeof(GatewayHeader)] << 8 | bytes[sizeof(GatewayHeader) + 1];
                           receiveStream.PositionAfterGatewayHeader();
                           // The sender's virtual connection here carries the reply back; a gateway
                           // balances calls to a peer only after it has sent the peer its clients.
                           (m_owner.LookupConnectionForForwarding(gatewayHeader->Subject.ToString()) ?? hubServer.CallBalancingConnection.Connection).DispatchDatagram(shortMessageType, receiveStream);
                        }
                        else
                        {
                           // Reported with an empty Guid as subject since there is no hub server
                           // to dispatch to.
                           m_owner.HandleGatewayDestinationNotFound(this, Guid.Empty.ToString());
                        }
                     }
                  }
                  // The stream was forwarded, dispatched or reported inside the header branch.
                  return;
               }
            }
            else if ((receiveStream.ReadByte() << 8 | receiveStream.ReadByte()) == 0)
            {
               // Slow path for a first segment too short to parse in place: the same framing is
               // read from the stream byte by byte.
               shortMessageType = receiveStream.ReadByte() << 8 | receiveStream.ReadByte();
            }
            else
            {
               // The header is copied out of the stream into a separate array, so forwarding must
               // write it back with WriteGatewayHeaderAndReuseForSend instead of editing the
               // buffer.
               var headerBytes = receiveStream.ReadGatewayHeader();
               fixed (byte* bytes = headerBytes)
               {
                  var gatewayHeader = (GatewayHeader*) bytes;
                  var flags = gatewayHeader->Flags;
                  if ((flags & 1) == 0)
                  {
                     if ((flags & 4) == 0)
                     {
                        var subject = gatewayHeader->Subject.ToString();
                        var target = m_owner.LookupConnectionForForwarding(subject);
                        if (target == null)
                        {
                           if (Tag is RpcHubConnection hubConnection)
                           {
                              var tc = new TC(m_owner.m_tcms);
                              tc.Add("*Event");
                              tc.Add("EventName", "InterGatewayNotFound");
                              tc.Add("ConnectionId", m_connectionId);
                              tc.Add("Subject", subject);
                              Log.Rpc.TraceError(tc, "RpcConnection.DatagramReceived - Connection: [{0}] unable to forward payload to: [{1}]", hubConnection.ToShortString(), subject);
                           }
                           else
                           {
                              var tc = new TC(m_owner.m_tcms);
                              tc.Add("*Event");
                              tc.Add("EventName", "InterGatewayNotFound");
                              tc.Add("ConnectionId", m_connectionId);
                              tc.Add("Subject", subject);
                              Log.Rpc.TraceError(tc, "RpcConnection.DatagramReceived - Connection: [{0}] unable to forward payload to: [{1}]", m_connectionId, subject);
                           }
                           m_owner.HandleInterGatewayNotFound(this, subject);
                        }
                        else
                        {
                           if (Tag is RpcHubConnection hubConnection)
                           {
                              var tc = new TC(m_owner.m_tcms);
                              tc.Add("ConnectionId", m_connectionId);
                              Log.Rpc.TraceVerbose(tc, "RpcConnection.DatagramReceived - Connection: [{0}] forwarding payload to: [{1}]", hubConnection.ToShortString(), RpcHubConnection.FromRpc(target).ToShortString());
                           }
                           else
                           {
                              var tc = new TC(m_owner.m_tcms);
                              tc.Add("ConnectionId", m_connectionId);
                              Log.Rpc.TraceVerbose(tc, "RpcConnection.DatagramReceived - Connection: [{0}] forwarding payload to: [{1}]", m_connectionId, subject);
                           }
                           m_webSocketTransport.OverwriteHeader(gatewayHeader);
                           if (flags != 0)
                              gatewayHeader->Flags |= flags;
                           // Writes the rewritten header back into the stream before it is reused
                           // for sending.
                           receiveStream.WriteGatewayHeaderAndReuseForSend(headerBytes);
                           target.EnqueueWorkItem(new RpcWorkItem { BytesStream = receiveStream });
                        }
                     }
                     else
                     {
                        var target = m_owner.NextConnectionForForwarding();
                        if (target == null)
                        {
                           shortMessageType = receiveStream.ReadByte() << 8 | receiveStream.ReadByte();
                           DispatchDatagram(shortMessageType, receiveStream);
                        }
                        else
                        {
                           if (Tag is RpcHubConnection hubConnection)
                           {
                              var tc = new TC(m_owner.m_tcms);
                              tc.Add("ConnectionId", m_connectionId);
                              Log.Rpc.TraceVerbose(tc, "RpcConnection.DatagramReceived - Connection: [{0}] forwarding payload to: [{1}]", hubConnection.ToShortString(), RpcHubConnection.FromRpc(target).ToShortString());
                           }
                           else
                           {
                              var tc = new TC(m_owner.m_tcms);
                              tc.Add("ConnectionId", m_connectionId);
                              Log.Rpc.TraceVerbose(tc, "RpcConnection.DatagramReceived - Connection: [{0}] forwarding payload to: [{1}]", m_connectionId, target.m_connectionId);
                           }
                           m_webSocketTransport.OverwriteHeader(gatewayHeader);
                           if (flags != 0)
                              gatewayHeader->Flags |= flags;
                           receiveStream.WriteGatewayHeaderAndReuseForSend(headerBytes);
                           target.EnqueueWorkItem(new RpcWorkItem { BytesStream = receiveStream });
                        }
                     }
                  }
                  else if ((flags & 4) == 0)
                  {
                     var subject = gatewayHeader->Subject.ToString();
                     var target = m_owner.LookupConnectionForForwarding(subject);
                     if (target == null)
                     {
                        var hubConnection = Tag as RpcHubConnection;
                        if (hubConnection != null && !hubConnection.IsGatewayClient && (flags & 2) != 0)
                        {
                           GatewayDestinationNotFoundRetry(hubConnection, receiveStream, subject, bytes[sizeof(GatewayHeader)] << 8 | bytes[sizeof(GatewayHeader) + 1]);
                        }
                        else
                        {
                           var tc = new TC(m_owner.m_tcms);
                           tc.Add("*Event");
                           tc.Add("EventName", "GatewayDestinationNotFound");
                           tc.Add("ConnectionId", m_connectionId);
                           tc.Add("Subject", subject);
                           Log.Rpc.TraceError(tc, "RpcConnection.DatagramReceived - Connection: [{0}] unable to dispatch forwarded payload to: [{1}]", m_connectionId, subject);
                           m_owner.HandleGatewayDestinationNotFound(this, subject);
                        }
                     }
                     else
                     {
                        if (Tag is RpcHubConnection hubConnection)
                        {
                           var tc = new TC(m_owner.m_tcms);
                           tc.Add("ConnectionId", m_connectionId);
                           Log.Rpc.TraceVerbose(tc, "RpcConnection.DatagramReceived - Connection: [{0}] dispatching forwarded payload to: [{1}]", hubConnection.ToShortString(), RpcHubConnection.FromRpc(target).ToShortString());
                        }
                        else
                        {
                           var tc = new TC(m_owner.m_tcms);
                           tc.Add("ConnectionId", m_connectionId);
                           Log.Rpc.TraceVerbose(tc, "RpcConnection.DatagramReceived - Connection: [{0}] dispatching forwarded payload to: [{1}]", m_connectionId, subject);
                        }
                        shortMessageType = receiveStream.ReadByte() << 8 | receiveStream.ReadByte();
                        target.DispatchDatagram(shortMessageType, receiveStream);
                     }
                  }
                  else
                  {
                     if (Tag is RpcHubConnection hubConnection && hubConnection.Owner is RpcHubServer hubServer)
                     {
                        shortMessageType = receiveStream.ReadByte() << 8 | receiveStream.ReadByte();
                        (m_owner.LookupConnectionForForwarding(gatewayHeader->Subject.ToString()) ?? hubServer.CallBalancingConnection.Connection).DispatchDatagram(shortMessageType, receiveStream);
                     }
                     else
                     {
                        m_owner.HandleGatewayDestinationNotFound(this, Guid.Empty.ToString());
                     }
                  }
               }
               return;
            }
         }
         
         // Direct messages, and every datagram on connections without bytes, end here.
         DispatchDatagram(shortMessageType, receiveStream);
      }
      catch (Exception exception)
      {
         // Only a stream marked as owning its segments is cleaned up here.
         if (receiveStream.IsSegmentsOwner)
            receiveStream.Cleanup();
         
         // When you call WebSocket.CloseAsync, it closes the underlying socket which causes ReadAsync operations to be interrupted with ObjectDisposedException
         // because the Socket has been disposed of even if you didn't call Dispose on the socket.   This is a problem and we should use CTS to cancel the ReadAsync
         // operation before closing the WebSocket... more details here--> http://stackoverflow.com/questions/9061865/stopping-an-asynchronous-socket-read-operation

         if (!IsClosedOrClosing)
         {
            // Errors while closing are expected, as the note above explains, and are not logged.
            var tc = new TC(m_owner.m_tcms);
            tc.Add("ConnectionId", m_connectionId);
            Log.Rpc.TraceError(tc, "RpcConnection.DatagramReceived - Error: {0}", exception);
         }
      }
   }

   /// <summary>
   /// Retries delivery to a destination that may not be registered yet, backing off on a separate
   /// task so the receive path is not blocked.
   /// </summary>
   private void GatewayDestinationNotFoundRetry(RpcHubConnection rpcHubConnection, ReceiveStream receiveStream, string destinationId, int secondShort)
   {
      // The stream must outlive this callback, so the retry task takes ownership and cleans it up
      // in finally, unless the dispatch hands it on to raw bytes or a target stream, whose
      // dispatcher cleans it up.
      receiveStream.IsSegmentsOwner = true;
      // Task.Run moves the sleeps off the transport's receive path.
      Task.Run(() =>
      {
         var handedOn = false;
         try
         {
            RpcConnection destination = null;
            // Backoff sleeps 20, 40, 80 and so on up to 2,560 ms, looking up the destination after
            // each: eight lookups and 5,100 ms of sleep before giving up. elapsed is the sleep
            // total including the next sleep, so it is 5,100 when the last one starts.
            var elapsed = 20;
            var delay = elapsed;
            while (elapsed <= 5100)
            {
               Thread.Sleep(delay);
               destination = m_owner.LookupConnectionForForwarding(destinationId);
               if (destination != null)
                  break;
               delay *= 2;
               elapsed += delay;
            }

            // A destination that was found but is closing is treated like one not found.
            if (destination != null && !destination.IsClosedOrClosing)
            {
               receiveStream.PositionAfterGatewayHeader();
               // Cleared before dispatch so that afterwards a true value shows DispatchDatagram
               // handed the stream to a bytes or target-stream dispatcher, which then owns
               // cleanup.
               receiveStream.IsSegmentsOwner = false;
               destination.DispatchDatagram(secondShort, receiveStream);
               handedOn = receiveStream.IsSegmentsOwner;
            }
            else
            {
               var tc = new TC(m_owner.m_tcms);
               tc.Add("*Event");
               tc.Add("EventName", "GatewayDestinationNotFound");
               tc.Add("ConnectionId", m_connectionId);
               tc.Add("Subject", destinationId);
               Log.Rpc.TraceError(tc, "RpcConnection.DatagramReceived - Connection: [{0}] unable to dispatch forwarded payload to: [{1}]", rpcHubConnection.ToShortString(), destinationId);
               m_owner.HandleGatewayDestinationNotFound(this, destinationId);
            }
         }
         catch (Exception exception)
         {
            var tc = new TC(m_owner.m_tcms);
            tc.Add("ConnectionId", m_connectionId);
            Log.Rpc.TraceError(tc, "RpcConnection.GatewayDestinationNotFoundRetry - Error: {0}", exception);
         }
         finally
         {
            // Cleaned here unless handed on, which covers RPC-packet dispatch, a miss and any
            // exception.
            if (!handedOn)
               receiveStream.Cleanup();
         }
      });
   }

   /// <summary>
   /// Routes one datagram by message type: 65535 decodes an RPC packet of requests and replies,
   /// 65534 is raw bytes for the bytes receiver, and any other value indexes m_targetStreams.
   /// </summary>
   private void DispatchDatagram(int shortMessageType, ReceiveStream receiveStream)
   {
      if (shortMessageType == 65535)
      {
         // Saved so the dump and the decode-error recovery can rewind to the start of the packet.
         var bytesPosition = receiveStream.GetPosition();
         if (m_owner.m_options.m_dumpSerialization)
         {
            try
            {
               var text = m_owner.m_decoder.ToText<RpcPacket>(receiveStream);
               // ToText consumed the stream; rewinding lets Decode read it again.
               receiveStream.Position = bytesPosition;
               var tc = new TC(m_owner.m_tcms);
               tc.Add("ConnectionId", m_connectionId);
               Log.Rpc.TraceVerbose(tc, "RpcConnection.DispatchDatagram - Received:\n{0}", text);
            }
            catch (Exception exception)
            {
               var tc = new TC(m_owner.m_tcms);
               tc.Add("ConnectionId", m_connectionId);
               Log.Rpc.TraceError(tc, "RpcConnection.DispatchDatagram - ToText failed: {0}", exception);
            }
         }
         RpcPacket rpcPacket;
         try
         {
            rpcPacket = m_owner.m_decoder.Decode<RpcPacket>(receiveStream);
         }
         catch (Exception exception1)
         {
            try
            {
               var tc = new TC(m_owner.m_tcms);
               tc.Add("*Event");
               tc.Add("ConnectionId", m_connectionId);
               tc.Add("EventName", "AppSerializationBroken");
               m_owner.m_support.TraceFailure(Log.Rpc, tc, "WebSocket.AppSerializationBroken : Decode failed: {0}" + AppSerializationBrokenLine2, exception1);
            }
            catch {}

            receiveStream.Position = bytesPosition;
            // Offers the raw packet to a recovering decoder, which may fault the affected calls
            // one by one.
            rpcPacket = HandleDecodeException(receiveStream, exception1);
            // HandleDecodeException returns null on every path, so the packet is dropped here once
            // recovery has run.
            if (rpcPacket == null)
               return;
            try
            {
               rpcPacket = m_owner.m_decoder.Decode<RpcPacket>(receiveStream);
            }
            catch (Exception exception2)
            {
               try
               {
                  var tc = new TC(m_owner.m_tcms);
                  tc.Add("*Event");
                  tc.Add("ConnectionId", m_connectionId);
                  tc.Add("EventName", "AppSerializationBroken");
                  m_owner.m_support.TraceFailure(Log.Rpc, tc, "WebSocket.AppSerializationBroken : Decode failed: {0}" + AppSerializationBrokenLine2, exception2);
               }
               catch {}
               if (rpcPacket == null)
                  return;
            }
         }

         Stopwatch sw = null; // Lazy init - very uncommon so we skip it unless if there are Request RpcItems 
         var requestCount = 0;
         var replyCount = 0;
         foreach (var rpcItem in rpcPacket.Items)
         {
            if (rpcItem.ItemType == RpcItemType.Request)
            {
               ++requestCount;
               // One stopwatch is shared by every request in this packet, started at the first
               // one; each reply's DispatchTime and MethodTime are measured on it.
               sw ??= Stopwatch.StartNew();
               // An unknown service gets an InvalidServiceId fault reply rather than an exception,
               // so the remote caller fails instead of timing out.
               if (!m_serviceInvokers.TryGetValue(rpcItem.ServiceId, out var serviceInvoker))
               {
                  var message = string.Format(CultureInfo.InvariantCulture, "Invalid ServiceId: '{0}'.", rpcItem.ServiceId);
                  var tc = new TC(m_owner.m_tcms);
                  tc.Add("ConnectionId", m_connectionId);
                  Log.Rpc.TraceError(tc, "RpcConnection.DispatchDatagram - Error: {0}", message);
                  var workItem = new RpcWorkItem
                  {
                     Connection = this,
                     Request = rpcItem,
                     ReplyStopwatch = sw,
                     Reply = new()
                     {
                        MessageId = rpcItem.MessageId,
                        ItemType = RpcItemType.Fault,
                        Result = new RpcFault
                        {
                           Code = RpcFaultCode.InvalidServiceId, Message = message
                        }
                     }
                  };
                  if (m_replyOutInspector != null)
                  {
                     try
                     {
                        m_replyOutInspector.OnReplyOut(workItem);
                     }
                     catch (Exception ex)
                     {
                        var replyTc = new TC(m_owner.m_tcms);
                        replyTc.Add("ConnectionId", m_connectionId);
                        replyTc.Add("MessageId", rpcItem.MessageId);
                        replyTc.Add("ServiceId", rpcItem.ServiceId);
                        replyTc.Add("OperationId", rpcItem.OperationId);
                        Log.Rpc.TraceError(replyTc, "RpcConnection.SynchronousDispatch - Connection's OnReplyOut failed. Error: {0}", ex);
                     }
                  }
                  // Queued straight to the send queue; no dispatch pool is involved for a fault
                  // reply.
                  EnqueueWorkItem(workItem);
               }
               else if (!serviceInvoker.OperationInvokers.TryGetValue(rpcItem.OperationId, out var operationInvoker))
               {
                  // An unknown operation on a known service gets an InvalidOperationId fault reply
                  // the same way.
                  var message = string.Format(CultureInfo.InvariantCulture, "Invalid OperationId: '{0}'.", rpcItem.OperationId);
                  var tc = new TC(m_owner.m_tcms);
                  tc.Add("ConnectionId", m_connectionId);
                  Log.Rpc.TraceError(tc, "RpcConnection.DispatchDatagram - Error: {0}", message);
                  var workItem = new RpcWorkItem
                  {
                     Connection = this,
                     Request = rpcItem,
                     ReplyStopwatch = sw,
                     Reply = new()
                     {
                        MessageId = rpcItem.MessageId,
                        ItemType = RpcItemType.Fault,
                        Result = new RpcFault
                        {
                           Code = RpcFaultCode.InvalidOperationId, Message = message
                        }
                     }
                  };
                  if (m_replyOutInspector != null)
                  {
                     try
                     {
                        m_replyOutInspector.OnReplyOut(workItem);
                     }
                     catch (Exception ex)
                     {
                        var replyTc = new TC(m_owner.m_tcms);
                        replyTc.Add("ConnectionId", m_connectionId);
                        replyTc.Add("MessageId", rpcItem.MessageId);
                        replyTc.Add("ServiceId", rpcItem.ServiceId);
                        replyTc.Add("OperationId", rpcItem.OperationId);
                        Log.Rpc.TraceError(replyTc, "RpcConnection.SynchronousDispatch - Connection's OnReplyOut failed. Error: {0}", ex);
                     }
                  }
                  EnqueueWorkItem(workItem);
               }
               else if (operationInvoker.ContinuationFunction == null)
               {
                  // Operations without a continuation function run synchronously; one-way ones go
                  // to their own pool, separate from calls that reply.
                  if (operationInvoker.IsOneWay)
                  {
                     m_owner.m_oneWaydispatchThreadPool.Enqueue(new OneWayReceiveWorkItem    { Connection = this, Request = rpcItem, ReplyStopwatch = sw, Invoker = operationInvoker, Target = serviceInvoker.Target });
                  }
                  else
                  {
                     m_owner.m_dispatchThreadPool.Enqueue(   new SynchronousReceiveWorkItem { Connection = this, Request = rpcItem, ReplyStopwatch = sw, Invoker = operationInvoker, Target = serviceInvoker.Target });
                  }
               }
               else
               {
                  // Operations with a continuation function return a Task and run on the async
                  // dispatch pool.
                  m_owner.m_asyncDispatchThreadPool.Enqueue(new AsyncReceiveWorkItem  { Connection = this, Request = rpcItem, ReplyStopwatch = sw, Invoker = operationInvoker, Target = serviceInvoker.Target });
               }
            }
            else
            {
               // Anything other than a request is treated as a reply or fault for a call this side
               // made.
               ++replyCount;
               // Removed first so a concurrent timeout or cancellation cannot also complete the
               // call; a miss means the call was already finished or cancelled.
               if (m_owner.m_resultHandlers.TryRemove(rpcItem.MessageId, out var resultHandler))
               {
                  if (rpcItem.ItemType == RpcItemType.Fault)
                  {
                     // The owner turns the peer's fault result into an exception for the caller,
                     // using the call's request info.
                     if (!resultHandler.TrySetException(rpcItem, m_owner.ConvertResultToException(this, ((IRpcCall) resultHandler).RequestInfo, rpcItem.Result)))
                     {
                        var tc = new TC(m_owner.m_tcms);
                        tc.Add("ConnectionId", m_connectionId);
                        Log.Rpc.TraceWarning(tc, "RpcConnection.DispatchDatagram - TrySetException returned false for [MessageId={0}]", rpcItem.MessageId);
                     }
                  }
                  else
                  {
                     if (!resultHandler.TrySetResult(rpcItem))
                     {
                        var tc = new TC(m_owner.m_tcms);
                        tc.Add("ConnectionId", m_connectionId);
                        Log.Rpc.TraceWarning(tc, "RpcConnection.DispatchDatagram - TrySetResult returned false for [MessageId={0}]", rpcItem.MessageId);
                     }
                  }
                  // Round-trip breakdown. Example: rtt 50 ms, MethodTime 20, DispatchTime 30 and
                  // SendTime 5 give roundtripTime 30, dispatchTime 10 and dequeueTime 30 - (10 +
                  // 5) = 15.
                  var rtt               = resultHandler.SendStopwatch.Elapsed;
                  var roundtripTime     = rtt - rpcItem.MethodTime;             // Total time doing non-serving work / PingTime-MethodTime

                  var dispatchTime      = rpcItem.DispatchTime - rpcItem.MethodTime;
                  var dequeueTime       = roundtripTime - (dispatchTime + resultHandler.SendTime);
                  
                  m_owner.OnRpcRoundtrip(resultHandler, rtt, rpcItem.MethodTime, resultHandler.SendTime, dequeueTime, dispatchTime, roundtripTime);
               }
               else
               {
                  var tc = new TC(m_owner.m_tcms);
                  tc.Add("ConnectionId", m_connectionId);
                  Log.Rpc.TraceVerbose(tc, "RpcConnection.DispatchDatagram - TryRemove returned false for [MessageId={0}] (likely cancelled)", rpcItem.MessageId);
               }
            }
         }
      }
      else if (shortMessageType == 65534)
      {
         // The bytes work item owns the stream and cleans it up after the receiver runs.
         receiveStream.IsSegmentsOwner = true;
         m_owner.m_bytesDispatchThreadPool.Enqueue(new BytesWorkItem { Connection = this, Bytes = receiveStream });
      }
      else if ((m_targetStreams is {} targetStreams))
      {
         try
         {
            // The message type is the target stream's id.
            var rpcBytesTargetStream = targetStreams[shortMessageType];
            // Ownership passes to the target stream before BytesReceived is called.
            receiveStream.IsSegmentsOwner = true;
            rpcBytesTargetStream.BytesReceived(receiveStream);
         }
         catch (NullReferenceException)
         {
            // A NullReferenceException is tolerated only when the slot is empty; one from anywhere
            // else is rethrown.
            if (targetStreams[shortMessageType] != null)
               throw;

            var tc = new TC(m_owner.m_tcms);
            tc.Add("ConnectionId", m_connectionId);
            Log.Rpc.TraceWarning(tc, "RpcConnection.DispatchDatagram - Streaming id not found: {0}", shortMessageType);
         }
         catch (IndexOutOfRangeException)
         {
            // Likewise an out-of-range index is tolerated only when the id is past the end of the
            // array.
            if (shortMessageType < targetStreams.Length)
               throw;

            var tc = new TC(m_owner.m_tcms);
            tc.Add("ConnectionId", m_connectionId);
            Log.Rpc.TraceWarning(tc, "RpcConnection.DispatchDatagram - Streaming id not found: {0}", shortMessageType);
         }
      }
   }
   
   /// <summary>
   /// The owner's disconnecting hook runs first; a failure there is logged and does not prevent the
   /// internal teardown.
   /// </summary>
   async Task IDatagramHandler.DisconnectedAsync(DisconnectedReason reason, string closeStatusDescription, Exception exceptionCaught)
   {
      try
      {
         await m_owner.OnDisconnectingAsync(this, reason, closeStatusDescription, exceptionCaught).ConfigureAwait(false);
      }
      catch (Exception exception)
      {
         var tc = new TC(m_owner.m_tcms);
         tc.Add("ConnectionId", m_connectionId);
         Log.Rpc.TraceError(tc, "RpcConnection.Disconnected - OnDisconnected failed. Error: {0}", exception);
      }

      await InternalDisconnectedAsync(reason, closeStatusDescription, exceptionCaught).ConfigureAwait(false);
   }
   
   internal async Task InternalDisconnectedAsync(DisconnectedReason reason, string closeStatusDescription, Exception exceptionCaught)
   {
      if (exceptionCaught == null)
      {
         var tc = new TC(m_owner.m_tcms);
         tc.Add("ConnectionId", m_connectionId);
         Log.Rpc.TraceEntry(tc, "RpcConnection.InternalDisconnectedAsync - Reason: {0}", reason);
      }
      else
      {
         var tc = new TC(m_owner.m_tcms);
         tc.Add("ConnectionId", m_connectionId);
         Log.Rpc.TraceEntry(tc, "RpcConnection.InternalDisconnectedAsync - Reason: {0}, Caused by: {1}", reason, exceptionCaught.GetBaseException().Message);
      }

      try
      {
         // Prevent Multiple Task.Run()s
         if (Interlocked.Exchange(ref m_sendQueue, null) == null)
            return;

         // From here IsClosedOrClosing is true and EnqueueWorkItem throws, so new sends fail with
         // ObjectDisposedException.
         RpcDisconnectedException disconnectedException = null;
         // On OwnerStop the owner's calls are not cancelled or failed here.
         var resultHandlers = reason != DisconnectedReason.OwnerStop ? m_owner.m_resultHandlers : null;
         if (resultHandlers != null)
         {
            // A disconnect without an exception cancels this connection's calls; one caused by an
            // exception faults them with an RpcDisconnectedException wrapping it.
            if (exceptionCaught == null)
               CancellAllCalls(resultHandlers, reason);
            else
            {
               disconnectedException = new RpcDisconnectedException("Disconnected.", reason, exceptionCaught);
               FailAllCalls(resultHandlers, disconnectedException);
            }
         }

         try
         {
            if (m_serviceInvokers != null)
            {
               foreach (var serviceInvoker in m_serviceInvokers.Values)
               {
                  // Only targets whose service asks for disposal and that implement IDisposable
                  // are disposed; each failure is logged and the loop continues.
                  if (serviceInvoker.DisposeTarget)
                     if (serviceInvoker.Target is IDisposable disposable)
                        try
                        {
                           disposable.Dispose();
                        }
                        catch (Exception exception)
                        {
                           var tc = new TC(m_owner.m_tcms);
                           tc.Add("ConnectionId", m_connectionId);
                           Log.Rpc.TraceError(tc, "RpcConnection.InternalDisconnectedAsync - Disposing ServiceId: '{0}', Type: '{1}' failed.  Error: {2}", serviceInvoker.RpcService.ServiceId, serviceInvoker.Target.GetType().FullName, exception);
                        }
               }

               m_serviceInvokers = null; // This could crash someone eventually, but to fix this we would need to add a lot of really hacky boolean checks again, so let's avoid that as long as possible.
            }
         }
         catch (Exception exception)
         {
            var tc = new TC(m_owner.m_tcms);
            tc.Add("ConnectionId", m_connectionId);
            Log.Rpc.TraceError(tc, "RpcConnection.InternalDisconnectedAsync - Error disposing service invokers: {0}", exception);
         }

         var isVirtual = false;
         var webSocketTransport = m_webSocketTransport;
         if (webSocketTransport != null)
         {
            isVirtual = webSocketTransport.IsVirtual;
            // A virtual transport is left in place; only a real one is taken from the field and
            // closed.
            if (!isVirtual)
            {
               // The exchange lets exactly one caller obtain and close the transport.
               webSocketTransport = Interlocked.Exchange(ref m_webSocketTransport, null);
               if (webSocketTransport != null)
               {
                  try
                  {
                     // This might throw if already closed/closing
                     await webSocketTransport.CloseAsync(reason, null).ConfigureAwait(false);
                  }
                  catch (Exception exception)
                  {
                     var tc = new TC(m_owner.m_tcms);
                     tc.Add("ConnectionId", m_connectionId);
                     Log.Rpc.TraceError(tc, "RpcConnection.InternalDisconnectedAsync - WebSocketTransport.CloseAsync failed. Error: {0}", exception);
                  }
               }
            }
         }
         
         // OnDisconnectedAsync is raised only for non-virtual connections.
         if (!isVirtual)
         {
            try
            {
               // This event is to give code generated with internal rpc the same last chance as ContractBase provides.
               await m_owner.OnDisconnectedAsync(this, reason, closeStatusDescription, exceptionCaught).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
               var tc = new TC(m_owner.m_tcms);
               tc.Add("ConnectionId", m_connectionId);
               Log.Rpc.TraceError(tc, "RpcConnection.Disconnected - OnDisconnected failed. Error: {0}", exception);
            }
         }

         // Repeated because calls may have been registered during the awaits above; the same
         // cancel-or-fail choice is used as in the first pass.
         if (resultHandlers != null)
         {
            if (disconnectedException == null)
               CancellAllCalls(resultHandlers, reason);
            else
               FailAllCalls(resultHandlers, disconnectedException);
         }

         // Virtual hook for subclasses, the last step of teardown.
         OnDisconnected(reason);
      }
      finally
      {
         var exitTc = new TC(m_owner.m_tcms);
         exitTc.Add("ConnectionId", m_connectionId);
         Log.Rpc.TraceExit(exitTc, "RpcConnection.InternalDisconnectedAsync");
      }
   }

   /// <summary>
   /// Called once the connection is torn down, with the reason the transport or a virtual connection gave.
   /// </summary>
   internal virtual void OnDisconnected(DisconnectedReason reason)
   {
   }

   void IDatagramHandler.AddBytesSent(long count)
   {
      Interlocked.Add(ref m_owner.m_transportBytesSent, count);
   }

   string IDatagramHandler.Tcms => m_owner.m_tcms;

   /// <summary>
   /// Cancels every call of this connection from a snapshot of the owner's dictionary with the
   /// reason in the message; failures are logged, not thrown, so teardown continues.
   /// </summary>
   private void CancellAllCalls(ConcurrentDictionary<string, ResultHandlerBase> resultHandlers, DisconnectedReason reason)
   {
      try
      {
         var exceptionMessage = $"Disconnecting. (Reason='{reason}')";
         foreach (var entry in resultHandlers.CollectionToVector())
         {
            if (ReferenceEquals(entry.Value.Connection, this))
            {
               resultHandlers.TryRemove(entry.Key, out _);
               // Removed before cancelling, as in CancelCalls, so a late reply finds nothing.
               entry.Value.TrySetCanceled(exceptionMessage, RpcCallCancellationSource.ConnectionDisconnected);
            }
         }
      }
      catch (Exception exception)
      {
         var tc = new TC(m_owner.m_tcms);
         tc.Add("ConnectionId", m_connectionId);
         Log.Rpc.TraceError(tc, "RpcConnection.CancellAllCalls - Error: {0}", exception);
      }
   }

   /// <summary>
   /// Like CancellAllCalls, but faults each call with the one shared RpcDisconnectedException.
   /// </summary>
   private void FailAllCalls(ConcurrentDictionary<string, ResultHandlerBase> resultHandlers, RpcDisconnectedException disconnectedException)
   {
      try
      {
         foreach (var entry in resultHandlers.CollectionToVector())
         {
            if (ReferenceEquals(entry.Value.Connection, this))
            {
               resultHandlers.TryRemove(entry.Key, out _);
               entry.Value.TrySetException(null, disconnectedException);
            }
         }

      }
      catch (Exception exception)
      {
         var tc = new TC(m_owner.m_tcms);
         tc.Add("ConnectionId", m_connectionId);
         Log.Rpc.TraceError(tc, "RpcConnection.FaultAllCalls - Error: {0}", exception);
      }
   }
   #endregion

   #region IRpcDispatch - Implemented for RpcServer and RpcClient

   /// <param name="eventArgs">RPC options parsed by the GatewayFilter and negotiated during the WebSocket opening handshake from the RpcServerOptions.</param>
   internal void OnConnected(RpcClientConnectedEventArgs eventArgs)
   {
      // Targets are created at connect time, so each new connection gets its own service targets
      // and bytes receiver.
      SetupTargets(eventArgs.AcceptData, eventArgs.AcceptTag);
      if (m_serviceInvokers != null)
      {
         foreach (var serviceInvoker in m_serviceInvokers.Values)
         {
            // Don't initialize it twice for duplex services.
            if (serviceInvoker.RpcService.m_shareTargetFrom == null)
            {
               // Only targets implementing IRpcClientService are notified; a throwing target is
               // logged and the rest are still notified.
               if (serviceInvoker.Target is IRpcClientService rpcClientService)
               {
                  try
                  {
                     rpcClientService.Connected(serviceInvoker.RpcService, eventArgs);
                  }
                  catch (Exception exception)
                  {
                     var tc = new TC(m_owner.m_tcms);
                     tc.Add("ConnectionId", m_connectionId);
                     Log.Rpc.TraceError(tc, "RpcConnection.OnConnected - Error: {0}", exception);
                  }
               }
            }
         }
      }
      if (m_bytesReceiver != null)
      {
         // A receiver implementing IRpcClientBytesService gets the same connected notification.
         if (m_bytesReceiver is IRpcClientBytesService rpcClientBytesService)
         {
            try
            {
               rpcClientBytesService.Connected(eventArgs);
            }
            catch (Exception exception)
            {
               var tc = new TC(m_owner.m_tcms);
               tc.Add("ConnectionId", m_connectionId);
               Log.Rpc.TraceError(tc, "RpcConnection.OnConnected - Error: {0}", exception);
            }
         }
      }
   }
   
   

   /// <summary>
   /// Server-side counterpart of the client overload, notifying IRpcServerService targets and an
   /// IRpcServerBytesService receiver.
   /// </summary>
   internal void OnConnected(RpcServerConnectedEventArgs eventArgs)
   {
      SetupTargets(eventArgs.AcceptData, eventArgs.AcceptTag);

      if (m_serviceInvokers != null)
      {
         foreach (var serviceInvoker in m_serviceInvokers.Values)
         {
            // Don't initialize it twice for duplex services.
            if (serviceInvoker.RpcService.m_shareTargetFrom == null)
            {
               if (serviceInvoker.Target is IRpcServerService rpcServerService)
               {
                  try
                  {
                     rpcServerService.Connected(serviceInvoker.RpcService, eventArgs);
                  }
                  catch (Exception exception)
                  {
                     var tc = new TC(m_owner.m_tcms);
                     tc.Add("ConnectionId", m_connectionId);
                     Log.Rpc.TraceError(tc, "RpcConnection.OnConnected - Error: {0}", exception);
                  }
               }
            }
         }
      }

      // The type pattern fails for null, so no separate null check is needed.
      if (m_bytesReceiver is IRpcServerBytesService rpcServerBytesService)
      {
         try
         {
            rpcServerBytesService.Connected(eventArgs);
         }
         catch (Exception exception)
         {
            var tc = new TC(m_owner.m_tcms);
            tc.Add("ConnectionId", m_connectionId);
            Log.Rpc.TraceError(tc, "RpcConnection.OnConnected - Error: {0}", exception);
         }
      }
   }


   /// <summary>
   /// Runs a one-way request with its work item as the ambient RpcContext, so service code and any
   /// sends it makes see this call's context.
   /// </summary>
   private void OneWayDispatch(RpcWorkItem rpcWorkItem)
   {
      RpcContext._current.Value = rpcWorkItem;

      if (m_requestInInspector != null)
      {
         try
         {
            m_requestInInspector.OnRequestIn(rpcWorkItem);
         }
         catch (Exception ex)
         {
            var tc = new TC(m_owner.m_tcms);
            tc.Add("ConnectionId", m_connectionId);
            tc.Add("MessageId", rpcWorkItem.Request.MessageId);
            tc.Add("ServiceId", rpcWorkItem.Request.ServiceId);
            tc.Add("OperationId", rpcWorkItem.Request.OperationId);
            Log.Rpc.TraceError(tc, "RpcConnection.OneWayDispatch - Connection's OnRequestIn failed. Error: {0}", ex);
         }
      }

      try
      {
         // The return value is ignored and no reply is queued, so the remote caller does not learn
         // of a failure; errors are only logged.
         rpcWorkItem.Invoker.MethodInvoker.Invoke(rpcWorkItem.Target, rpcWorkItem.Request.Args);
      }
      catch (Exception exception)
      {
         // For an InvalidCastException the log lists the method name, target and argument types to
         // show the mismatch.
         var exceptionMessage = HandleInvalidCast                (exception, null, rpcWorkItem.Invoker.MethodInvoker.Method, rpcWorkItem.Target, rpcWorkItem.Request.Args);
         var tc = new TC(m_owner.m_tcms);
         tc.Add("ConnectionId", m_connectionId);
         tc.Add("MessageId", rpcWorkItem.Request.MessageId);
         tc.Add("ServiceId", rpcWorkItem.Request.ServiceId);
         tc.Add("OperationId", rpcWorkItem.Request.OperationId);
         Log.Rpc.TraceError(tc, "RpcConnection.OneWayDispatch - Error: {0}", exceptionMessage);
      }

      RpcContext._current.Value = null; // Do not clean-up shared context (CIP) dispatches
   }

   /// <summary>Processes an Rpc Request.</summary>
   private void SynchronousDispatch(RpcWorkItem rpcWorkItem)
   {
      var requestItem = rpcWorkItem.Request;
      var replyItem   = new RpcItem { MessageId = requestItem.MessageId };
      // The reply is attached to the same work item; once it is enqueued, the send worker sees
      // Reply and sends it.
      rpcWorkItem.Reply = replyItem;

      RpcContext._current.Value = rpcWorkItem;

      if (m_requestInInspector != null)
      {
         try
         {
            m_requestInInspector.OnRequestIn(rpcWorkItem);
         }
         catch (Exception ex)
         {
            var tc = new TC(m_owner.m_tcms);
            tc.Add("ConnectionId", m_connectionId);
            tc.Add("MessageId", requestItem.MessageId);
            tc.Add("ServiceId", requestItem.ServiceId);
            tc.Add("OperationId", requestItem.OperationId);
            Log.Rpc.TraceError(tc, "RpcConnection.SynchronousDispatch - Connection's OnRequestIn failed. Error: {0}", ex);
         }
      }

      // MethodTime covers only the invocation, measured on the ReplyStopwatch started when the
      // packet arrived.
      var beginInvokeTime = rpcWorkItem.ReplyStopwatch.Elapsed;
      try
      {
         replyItem.ItemType = RpcItemType.Reply;
         replyItem.Result = rpcWorkItem.Invoker.MethodInvoker.Invoke(rpcWorkItem.Target, requestItem.Args);
         replyItem.MethodTime = rpcWorkItem.ReplyStopwatch.Elapsed - beginInvokeTime;
         if (m_replyOutInspector != null)
         {
            try
            {
               m_replyOutInspector.OnReplyOut(rpcWorkItem);
            }
            catch (Exception ex)
            {
               var tc = new TC(m_owner.m_tcms);
               tc.Add("ConnectionId", m_connectionId);
               tc.Add("MessageId", requestItem.MessageId);
               tc.Add("ServiceId", requestItem.ServiceId);
               tc.Add("OperationId", requestItem.OperationId);
               Log.Rpc.TraceError(tc, "RpcConnection.SynchronousDispatch - Connection's OnReplyOut failed. Error: {0}", ex);
            }
         }
      }
      catch (Exception exception)
      {
         var exceptionResult  = m_owner.ConvertExceptionToResult(this, exception);

         var exceptionMessage = HandleInvalidCast              (exception, exceptionResult, rpcWorkItem.Invoker.MethodInvoker.Method, rpcWorkItem.Target, requestItem.Args);
         var tc = new TC(m_owner.m_tcms);
         tc.Add("ConnectionId", m_connectionId);
         tc.Add("MessageId", requestItem.MessageId);
         tc.Add("ServiceId", requestItem.ServiceId);
         tc.Add("OperationId", requestItem.OperationId);
         Log.Rpc.TraceError(tc, "RpcConnection.SynchronousDispatch - Error: {0}", exceptionMessage);

         // The fault result replaces the normal reply on the same item.
         replyItem.ItemType = RpcItemType.Fault;
         replyItem.Result = m_owner.ConvertExceptionToResult(this, exception);
         replyItem.MethodTime = rpcWorkItem.ReplyStopwatch.Elapsed - beginInvokeTime;
         if (m_replyOutInspector != null)
         {
            // Gives the reply inspector access to the exception.
            rpcWorkItem.m_exception = exception;
            try
            {
               m_replyOutInspector.OnReplyOut(rpcWorkItem);
            }
            catch (Exception ex)
            {
               var replyTc = new TC(m_owner.m_tcms);
               replyTc.Add("ConnectionId", m_connectionId);
               replyTc.Add("MessageId", requestItem.MessageId);
               replyTc.Add("ServiceId", requestItem.ServiceId);
               replyTc.Add("OperationId", requestItem.OperationId);
               Log.Rpc.TraceError(replyTc, "RpcConnection.SynchronousDispatch - Connection's OnReplyOut failed. Error: {0}", ex);
            }
         }
      }

      RpcContext._current.Value = null; // Do not clean-up shared context (CIP) dispatches

      // The work item returns to this connection's send queue as a reply after the context is
      // cleared.
      EnqueueWorkItem(rpcWorkItem);
   }

   private void AsyncDispatch(RpcWorkItem rpcWorkItem)
   {
      var requestItem = rpcWorkItem.Request;
      rpcWorkItem.Reply = new RpcItem { MessageId = requestItem.MessageId };
      RpcContext._current.Value = rpcWorkItem;

      if (m_requestInInspector != null)
      {
         try
         {
            m_requestInInspector.OnRequestIn(rpcWorkItem);
         }
         catch (Exception ex)
         {
            var tc = new TC(m_owner.m_tcms);
            tc.Add("ConnectionId", m_connectionId);
            tc.Add("MessageId", requestItem.MessageId);
            tc.Add("ServiceId", requestItem.ServiceId);
            tc.Add("OperationId", requestItem.OperationId);
            Log.Rpc.TraceError(tc, "RpcConnection.AsyncDispatch - Connection's OnRequestIn failed. Error: {0}", ex);
         }
      }

      var beginInvokeTime = rpcWorkItem.ReplyStopwatch.Elapsed;
      var invoker = rpcWorkItem.Invoker;
      try
      {
         // The invoker returns the operation's Task; a throw before the task is returned goes to
         // the catch below.
         var task = (Task) invoker.MethodInvoker.Invoke(rpcWorkItem.Target, requestItem.Args);
         // Continuations run on the send pool's scheduler.
         var taskScheduler = m_owner.m_sendQueueThreadPool.TaskScheduler; // ReplyReceivedThreadPool.Instance
         // The first continuation applies the invoker's continuation function to the finished
         // task; the second builds the reply from that function's result or fault.
         task.ContinueWith(invoker.ContinuationFunction, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, taskScheduler).ContinueWith(task =>
                                                                                                                                                           {
                                                                                                                                                              var replyItem = rpcWorkItem.Reply;
                                                                                                                                                              replyItem.MethodTime = rpcWorkItem.ReplyStopwatch.Elapsed - beginInvokeTime;
                                                                                                                                                              // A fault from the operation or the continuation
                                                                                                                                                              // function surfaces here, and its base exception is
                                                                                                                                                              // converted into the fault result.
                                                                                                                                                              if (task.IsFaulted)
                                                                                                                                                              {
                                                                                                                                                                 var tc = new TC(m_owner.m_tcms);
                                                                                                                                                                 tc.Add("ConnectionId", m_connectionId);
                                                                                                                                                                 tc.Add("MessageId", requestItem.MessageId);
                                                                                                                                                                 tc.Add("ServiceId", requestItem.ServiceId);
                                                                                                                                                                 tc.Add("OperationId", requestItem.OperationId);
                                                                                                                                                                 Log.Rpc.TraceError(tc, "RpcConnection.AsyncDispatch - Error: {0}", task.Exception);
                                                                                                                                                                 replyItem.ItemType = RpcItemType.Fault;
                                                                                                                                                                 replyItem.Result   = m_owner.ConvertExceptionToResult(this, task.Exception.GetBaseException());
                                                                                                                                                              }
                                                                                                                                                              else
                                                                                                                                                              {
                                                                                                                                                                 replyItem.ItemType = RpcItemType.Reply;
                                                                                                                                                                 // task.Result is what the continuation function
                                                                                                                                                                 // returned, sent as the reply value.
                                                                                                                                                                 replyItem.Result   = task.Result;
                                                                                                                                                              }

                                                                                                                                                              rpcWorkItem.Reply = replyItem; 
                                                                                                                                                              if (m_replyOutInspector != null)
                                                                                                                                                              {
                                                                                                                                                                 try
                                                                                                                                                                 {
                                                                                                                                                                    m_replyOutInspector.OnReplyOut(rpcWorkItem);
                                                                                                                                                                 }
                                                                                                                                                                 catch (Exception ex)
                                                                                                                                                                 {
                                                                                                                                                                    var tc = new TC(m_owner.m_tcms);
                                                                                                                                                                    tc.Add("ConnectionId", m_connectionId);
                                                                                                                                                                    tc.Add("MessageId", requestItem.MessageId);
                                                                                                                                                                    tc.Add("ServiceId", requestItem.ServiceId);
                                                                                                                                                                    tc.Add("OperationId", requestItem.OperationId);
                                                                                                                                                                    Log.Rpc.TraceError(tc, "RpcConnection.AsyncDispatch - Connection's OnRequestIn failed. Error: {0}", ex);
                                                                                                                                                                 }
                                                                                                                                                              }

                                                                                                                                                              RpcContext._current.Value = null; // Do not clean-up shared context (CIP) dispatches

                                                                                                                                                              EnqueueWorkItem(rpcWorkItem);
                                                                                                                                                           }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, taskScheduler);
      }
      catch (Exception exception)
      {
         var exceptionResult  = m_owner.ConvertExceptionToResult(this, exception);

         var exceptionMessage = HandleInvalidCast              (exception, exceptionResult, invoker.MethodInvoker.Method, rpcWorkItem.Target, requestItem.Args);
         var tc = new TC(m_owner.m_tcms);
         tc.Add("ConnectionId", m_connectionId);
         tc.Add("MessageId", requestItem.MessageId);
         tc.Add("ServiceId", requestItem.ServiceId);
         tc.Add("OperationId", requestItem.OperationId);
         Log.Rpc.TraceError(tc, "RpcConnection.AsyncDispatch - Error: {0}", exceptionMessage);

         // A new fault reply, since the method never returned a task.
         var replyRpcItem = new RpcItem
         {
            MessageId    = requestItem.MessageId, 
            ItemType     = RpcItemType.Fault,
            Result       = exceptionResult, 
            MethodTime   = rpcWorkItem.ReplyStopwatch.Elapsed - beginInvokeTime
         };
         if (m_replyOutInspector != null)
         {
            rpcWorkItem.m_exception = exception;
            try
            {
               m_replyOutInspector.OnReplyOut(rpcWorkItem);
            }
            catch (Exception ex)
            {
               var replyTc = new TC(m_owner.m_tcms);
               replyTc.Add("ConnectionId", m_connectionId);
               replyTc.Add("MessageId", requestItem.MessageId);
               replyTc.Add("ServiceId", requestItem.ServiceId);
               replyTc.Add("OperationId", requestItem.OperationId);
               Log.Rpc.TraceError(replyTc, "RpcConnection.AsyncDispatch - Connection's OnRequestIn failed. Error: {0}", ex);
            }
         }
         rpcWorkItem.Reply = replyRpcItem; 

         RpcContext._current.Value = null; // Do not clean-up shared context (CIP) dispatches

         EnqueueWorkItem(rpcWorkItem);
      }
   }

   /// <summary>
   /// Builds the log message for a dispatch failure. For InvalidCastException it lists the method,
   /// target and argument types and also replaces the fault's message; other exceptions are logged
   /// with ToString. Example: args (1, "x") give [System.Int32, System.String].
   /// </summary>
   private static string HandleInvalidCast(Exception exception, object result, MethodInfo method, object target, object[] args)
   {
      string exceptionMessage;
      if (exception is InvalidCastException)
      {
         // A null args array prints as null.
         var argTypes = args == null ? "null" : "[" + string.Join(", ", args.Select(a => a.GetType().FullName)) + "]";
         exceptionMessage = $"Method: '{method.Name}', Target: '{target}', Args: {argTypes}\n{exception}";
         if (result is RpcFault rpcFault)
            rpcFault.Message = exceptionMessage; // Display a better exception message int he RPC logs
      }
      else
      {
         exceptionMessage = exception.ToString();
      }
      return exceptionMessage;
   }

   #endregion

   /// <summary>
   /// Builds one invoker per service, keyed by ServiceId with ordinal comparison. Services that
   /// share another service's target are handled in a second pass, once every owning service's
   /// target exists.
   /// </summary>
   private Dictionary<string, ServiceInvoker> CreateServiceInvokers(RpcService[] rpcServices, object acceptData, object acceptTag)
   {
      var serviceInvokers        = new Dictionary<string, ServiceInvoker>(rpcServices.Length, StringComparer.Ordinal);
      var targetsByServiceIndex  = new object[rpcServices.Length];
      for (var i = rpcServices.Length - 1; i >= 0; i--)
      {
         var rpcService = rpcServices[i];
         if (rpcService.m_sharedTargetService == null)
         {
            // Targets are kept by service index so sharing services can find them in the second
            // pass.
            targetsByServiceIndex[i] = rpcService.GetTarget(this, acceptData, acceptTag);
            // Dictionary.Add throws ArgumentException on a duplicate ServiceId.
            serviceInvokers.Add(rpcService.ServiceId, new(rpcService, targetsByServiceIndex[i], rpcService.DisposeTarget));
         }
      }

      // Fewer invokers than services means some share a target; otherwise the second pass is
      // skipped.
      if (serviceInvokers.Count < rpcServices.Length)
      {
         for (var i = rpcServices.Length - 1; i >= 0; i--)
         {
            var rpcService = rpcServices[i];
            if (rpcService.m_sharedTargetService != null)
            {
               // The owning service's m_serviceIndex selects the target created for it in the
               // first pass.
               var target = targetsByServiceIndex[rpcService.m_sharedTargetService.m_serviceIndex];
               serviceInvokers.Add(rpcService.ServiceId, new(rpcService, target, rpcService.DisposeTarget));
            }
         }
      }
      return serviceInvokers;
   }

   /// <summary>Some objects couldn't be serialized.  Handle each RpcItem separately and remove the offending items from the items list.  The items list des not get serialized.</summary>
   /// <param name="sendStream"></param>
   /// <param name="rpcPacket"></param>
   private void HandleEncodeException(SendStream sendStream, RpcPacket rpcPacket, Exception exception)
   {
      // Want to filter each RpcItem in Rpc_Items into exception_Items while removing them from Rpc_Items.
      var goodSendRpcPacket = new RpcPacket
      {
         Items = [null]
      };

      // Collects the items that encode alone, plus replies turned into faults.
      var exceptionItems = new List<RpcItem>(rpcPacket.Items.Count);
      foreach (var rpcItem in rpcPacket.Items)
      {
         try
         {
            // Each trial encode starts over at position 0, overwriting the previous trial.
            sendStream.SetStartingPosition(0);

            // A one-item packet isolates the item under test.
            goodSendRpcPacket.Items[0] = rpcItem;
            m_owner.m_encoder.Encode(sendStream, goodSendRpcPacket);

            exceptionItems.Add(rpcItem);
         }
         catch (Exception encodeException)
         {
            // A request that cannot be encoded is not sent: its caller's handler is removed and
            // faulted with the encode exception.
            if (rpcItem.ItemType == RpcItemType.Request)
            {
               if (m_owner.m_resultHandlers.TryRemove(rpcItem.MessageId, out var resultHandler))
                  resultHandler.TrySetException(rpcItem, encodeException);
            }
            else
            {
               // A reply that cannot be encoded is kept but turned into an RpcFault with code
               // Other, so the remote caller gets a fault instead of waiting.
               rpcItem.ItemType = RpcItemType.Fault;
               rpcItem.Result = new RpcFault {Code = RpcFaultCode.Other, Message = encodeException.ToString()};
               exceptionItems.Add(rpcItem);
            }
         }
      }

      // Null tells the send workers nothing remains to send.
      rpcPacket.Items = exceptionItems.Count > 0 ? exceptionItems : null;
   }

   private RpcPacket HandleDecodeException(ReceiveStream receiveStream, Exception rpcException)
   {
      // Recovery needs a decoder implementing IRpcDecoderRecovery; without one nothing is
      // recovered.
      if (m_owner.m_decoder is IRpcDecoderRecovery rpcDecoderRecovery)
      {
         IEnumerable<RpcDecoderRecoveryItem> recoveredRpcItems;
         try
         {
            // A failing recovery drops the packet.
            recoveredRpcItems = rpcDecoderRecovery.Recover(receiveStream);
         }
         catch
         {
            return null;
         }

         // One fault result built from the decode error is shared by all recovered requests.
         var exceptionResult = m_owner.ConvertExceptionToResult(this, rpcException);
         foreach (var recoveredRpcItem in recoveredRpcItems)
         {
            var rpcItem = new RpcItem
            {
               ItemType    = RpcItemType.Request,
               MessageId   = recoveredRpcItem.MessageId, 
               ServiceId   = recoveredRpcItem.ServiceId, 
               OperationId = recoveredRpcItem.OperationId
            };

            // Request
            if (recoveredRpcItem.ItemType == null)
            {
               // A recovered request gets a fault reply queued at once, so the remote caller fails
               // fast.
               var workItem = new RpcWorkItem
               {
                  Connection     = this,
                  Request        = rpcItem,
                  ReplyStopwatch = Stopwatch.StartNew(),
                  Reply          = new RpcItem
                  {
                     MessageId = recoveredRpcItem.MessageId,
                     ItemType  = RpcItemType.Fault,
                     Result    = exceptionResult
                  }
               };
               EnqueueWorkItem(workItem);
            }
            else
            {
               // A recovered reply fails the matching local call with the decode exception.
               if (m_owner.m_resultHandlers.TryRemove(recoveredRpcItem.MessageId, out var resultHandler))
                  resultHandler.TrySetException(rpcItem, rpcException);
            }
         }
      }

      // Null on every path: recovered items are dealt with here, and the caller stops processing
      // the packet.
      return null;
   }

   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   private void PrettyPrintRequestsAndReplies(StringBuilder sb, int requests, int replies, long bytes, int pendingAcks)
   {
      // first records whether any counts were written, so the byte count gets a leading space.
      // Example: 2 requests, 1 reply, 340 bytes and 3 pending acks give "2 REQUESTS, 1 Reply (340
      // bytes)  [InCall=n, PA=3]" followed by the thread pool summary.
      var first = false;
      if (requests > 0)
      {
         if (requests == 1)
            sb.Append("1 Request");
         else
         {
            sb.Append(requests.ToString(CultureInfo.InvariantCulture));
            sb.Append(" REQUESTS");
         }
         first = true;
      }

      if (replies > 0)
      {
         if (requests != 0)
            sb.Append(", ");
         if (replies == 1)
            sb.Append("1 Reply");
         else
         {
            sb.Append(replies.ToString(CultureInfo.InvariantCulture));
            sb.Append(" REPLIES");
         }
         first = true;
      }

      if (first)
         sb.Append(" (");
      else
         sb.Append('(');

      sb.Append(bytes.ToString(CultureInfo.InvariantCulture));
      // InCall is the owner's pending-call count across all its connections.
      sb.Append(" bytes)  [InCall=").Append(m_owner.m_resultHandlers.Count.ToString(CultureInfo.InvariantCulture));
      // PA is left out when -1 is passed, as it is for virtual connections.
      if (pendingAcks >= 0)
         sb.Append(", PA=").Append(pendingAcks.ToString(CultureInfo.InvariantCulture));
      sb.Append(']');

      m_owner.PrettyPrintThreadPools(sb);
   }

   // For use with lock (requires reference type)
   internal object SyncRoot => m_connectionId;
}
