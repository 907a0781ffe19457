using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Provides additional information for a connection established by an <see cref="RpcHubClient"/> instance, and
    /// access to some additional communication features.
    /// </summary>
    public sealed class RpcHubConnection : IHaveRpcRequestReplyInspectors
    {
        /// <summary>
        /// The RpcHub version of the remote host.
        /// </summary>
        public readonly Version RpcHubVersion;

        /// <summary>
        /// The <see cref="RpcHubClient"/> instance which has established this connection.
        /// </summary>
        public readonly RpcHubClient Owner;

        /// <summary>
        /// The remote host ID.
        /// </summary>
        public readonly string HostId;

        /// <summary>
        /// The UTC date and time when this instance was created.
        /// </summary>
        public readonly DateTime ConnectedAt;

        /// <summary>
        /// Wrapped transport connection; every forwarding member below reads its state live, so
        /// this wrapper holds no copy of connection state except the properties and request URI.
        /// </summary>
        internal readonly RpcConnection Connection;

        /// <summary>
        /// A free-to-use object.
        /// </summary>
        public object Tag;

        /// <summary>
        /// The order in which this connection has been connected.
        /// </summary>
        public readonly int ConnectSequence;

        /// <summary>
        /// The UTC date and time at which the connection was requested by the client.
        /// </summary>
        public readonly DateTime ConnectTime;

        /// <summary>
        /// Stays null until first read through Properties, so HasProperties can report absence
        /// without allocating a set.
        /// </summary>
        private DynamicProperties m_properties;
        Uri requestUri;

        /// <summary>
        /// Initializes a new instance of the <see cref="RpcHubConnection"/> class.
        /// </summary>
        /// <param name="rpcHubVersion">The <see cref="RpcHubVersion"/> of the remote host.</param>
        /// <param name="owner">The client which owns this connection.</param>
        /// <param name="rpcConnection">The underlying <see cref="RpcConnection"/> instance.</param>
        /// <param name="hostId">The remote host ID.</param>
        /// <param name="requestUri">The <see cref="RequestUri"/> of the established connection.</param>
        /// <param name="properties">The <see cref="Properties"/> of this instance.</param>
        /// <param name="connectSequence">The value for <see cref="ConnectSequence"/> property.</param>
        /// <param name="connectTime">The value for <see cref="ConnectTime"/> property.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal RpcHubConnection(Version rpcHubVersion, RpcHubClient owner, RpcConnection rpcConnection, string hostId, Uri requestUri, DynamicProperties properties, int connectSequence, DateTime connectTime)
        {
            // ConnectedAt is stamped here from the clock, while ConnectTime comes from the caller,
            // so the two can differ by the time the handshake took.
            RpcHubVersion = rpcHubVersion;
            Owner = owner;
            Connection = rpcConnection;
            HostId = hostId;
            RequestUri = requestUri;
            m_properties = properties;
            // Taken at construction rather than passed in, so it marks when the wrapper was built,
            // not when the connect was requested.
            ConnectedAt = DateTime.UtcNow;
            ConnectSequence = connectSequence;
            ConnectTime = connectTime;
        }

        /// <summary>
        /// Gets the URI which this connection has been established with.
        /// </summary>
        public Uri RequestUri
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return requestUri; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal set { requestUri = value; }
        }

        /// <summary>
        /// Gets a value that indicates whether there are any <see cref="Properties"/> for that connection.
        /// </summary>
        public bool HasProperties
        {
            // Checks the field directly; reading Properties here would create the set and make
            // this always true.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_properties != null; }
        }

        /// <summary>
        /// Gets the <see cref="DynamicProperties"/> instance of this connection, creating it when absent.
        /// </summary>
        public DynamicProperties Properties
        {
            get
            {
                // Double-checked creation under the connection's SyncRoot, so concurrent first
                // readers all get the same set and none is lost.
                if (m_properties == null)
                {
                    // Locks the underlying connection's SyncRoot, so this creation is serialized
                    // with any other work that locks that same object.
                    lock (Connection.SyncRoot)
                    {
                        if (m_properties == null)
                            m_properties = new DynamicProperties();
                    }
                }
                return m_properties;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the underlying connection is closed or closing.
        /// </summary>
        public bool IsClosedOrClosing
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return Connection.IsClosedOrClosing; }
        }

        /// <summary>
        /// Gets a value indicating whether the underlying connection is a client-side connection.
        /// </summary>
        public bool IsClient
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return Connection.IsClient; }
        }

        /// <summary>
        /// Gets a value indicating whether the connection is marked as a gateway client.
        /// </summary>
        public bool IsGatewayClient
        {
            // Reading this goes through Properties, so even asking creates an empty property set
            // when none existed.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return Properties.GetValueOrDefault<bool>("*GatewayClient", defaultValue: false); }
        }

        /// <summary>
        /// Gets the <see cref="RpcHubConnection"/> instance that wraps the gateway connection of the underlying connection.
        /// </summary>
        /// <value>The <see cref="RpcHubConnection"/> instance for the gateway, or <c>null</c> if there is none.</value>
        /// <seealso cref="IsVirtual"/>
        public RpcHubConnection Gateway
        {
            // The gateway's wrapper is found through its Tag; a gateway connection whose Tag is
            // not an RpcHubConnection yields null here.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return Connection.Gateway?.Tag as RpcHubConnection; }
        }

        /// <summary>
        /// Gets the ID of this connection.
        /// </summary>
        public string ConnectionId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return Connection.ConnectionId; }
        }

        /// <summary>
        /// Gets whether the underlying connection is a virtual connection.
        /// </summary>
        /// <value><c>true</c> if this instance is virtual; otherwise, <c>false</c>.</value>
        /// <seealso cref="RpcConnection.IsVirtual"/>
        public bool IsVirtual
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return Connection.IsVirtual; }
        }

        /// <summary>
        /// Creates a channel for calling the specified <typeparamref name="TContract"/> on the remote host over this connection.
        /// </summary>
        /// <typeparam name="TContract">The type of the contract to proxy.</typeparam>
        /// <returns>A channel that implements <typeparamref name="TContract"/> for sending messages over this connection.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract GetChannel<TContract>() where TContract : class
        {
            return Connection.GetChannel<TContract>();
        }

        /// <summary>
        /// Creates a channel for calling the specified <typeparamref name="TContract"/> on the remote host over this connection.
        /// </summary>
        /// <typeparam name="TContract">The type of the contract to proxy.</typeparam>
        /// <param name="serviceId">The ID of the specific service implementation to reach.</param>
        /// <returns>A channel that implements <typeparamref name="TContract"/> for sending messages over this connection.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract GetChannel<TContract>(string serviceId) where TContract: class
        {
            return Connection.GetChannel<TContract>(serviceId);
        }

        /// <summary>
        /// Creates a dynamic channel for calling the specified <typeparamref name="TContract"/> on the remote host over this connection.
        /// </summary>
        /// <typeparam name="TContract">The type of the contract to proxy.</typeparam>
        /// <param name="serviceId">The ID of the specific service implementation to reach.</param>
        /// <returns>A dynamic object used as a channel for sending messages over this connection.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Object GetDynamicChannel<TContract>(string serviceId)
        {
            // Builds the proxy through the owner's proxy factory for this service ID instead of
            // through Connection.GetChannel, so the result is late-bound rather than typed as
            // TContract.
            return Connection.m_owner.GetProxyFactory<TContract>(serviceId).GetDynamicProxy(Connection);
        }

        /// <summary>
        /// A dynamic version of <see cref="GetChannel{TContract}()"/> for late-binding.
        /// </summary>
        /// <typeparam name="TContract">The type of the contract to proxy.</typeparam>
        /// <returns>A dynamic object used as a channel for sending messages over this connection.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public object GetDynamicChannel<TContract>()
        {
            return Connection.m_owner.GetProxyFactory<TContract>().GetDynamicProxy(Connection);
        }

        /// <summary>
        /// Sends binary data over the connection without waiting for a response.
        /// </summary>
        /// <param name="fillInData">A <see cref="Action{T}"/> delegate passes a writeable <see cref="Stream"/> for filling the binary data.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SendBytesOneWay(Action<Stream> fillInData)
        {
            Connection.SendBytesOneWay(fillInData);
        }

        /// <summary>
        /// Sends binary data over the connection.
        /// </summary>
        /// <param name="fillInData">A <see cref="Action{T}"/> delegate passes a writeable <see cref="Stream"/> for filling the binary data.</param>
        /// <returns>A task that represents the send operation.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task SendBytesAsync(Action<Stream> fillInData)
        {
            return Connection.SendBytesAsync(fillInData);
        }

        /// <summary>
        /// Returns the <see cref="RpcBytesSourceStream"/> streams registered on the current connection.
        /// </summary>
        /// <returns>A read-only list of source streams.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IReadOnlyList<RpcBytesSourceStream> GetSourceStreams()
        {
            return Connection.GetSourceStreams();
        }

        /// <summary>
        /// Registers a <see cref="RpcBytesSourceStream"/> built from a <see cref="FileStream"/>.
        /// </summary>
        /// <param name="id">The identifier of the stream.</param>
        /// <param name="fileStream">The file stream to wrap as the source; its async mode is taken from <see cref="FileStream.IsAsync"/>.</param>
        /// <param name="init">Optional callback invoked on the source stream.</param>
        /// <returns>The registered <see cref="RpcBytesSourceStream"/> instance.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcBytesSourceStream AddSourceStream(int id, FileStream fileStream, Action<RpcBytesSourceStream> init = null)
        {
            // The async mode follows the file stream's own IsAsync flag, so a file opened for
            // synchronous I/O is never driven asynchronously by this overload.
            return Connection.AddSourceStream(id, fileStream, init, fileStream.IsAsync);
        }

        /// <summary>
        /// Registers a <see cref="RpcBytesSourceStream"/> wrapping the supplied <paramref name="sourceStream"/>.
        /// </summary>
        /// <param name="id">The identifier of the stream.</param>
        /// <param name="sourceStream">The stream whose bytes will be relayed to the remote peer.</param>
        /// <param name="isAsync">Whether <paramref name="sourceStream"/> should be treated as asynchronous.</param>
        /// <returns>The registered <see cref="RpcBytesSourceStream"/> instance.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcBytesSourceStream AddSourceStream(int id, Stream sourceStream, bool isAsync)
        {
            return Connection.AddSourceStream(id, sourceStream, init: null, isAsync);
        }

        /// <summary>
        /// Registers a <see cref="RpcBytesSourceStream"/> wrapping the supplied <paramref name="sourceStream"/>.
        /// </summary>
        /// <param name="id">The identifier of the stream.</param>
        /// <param name="sourceStream">The stream whose bytes will be relayed to the remote peer.</param>
        /// <param name="init">Optional callback invoked on the source stream.</param>
        /// <returns>The registered <see cref="RpcBytesSourceStream"/> instance.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcBytesSourceStream AddSourceStream(int id, Stream sourceStream, Action<RpcBytesSourceStream> init)
        {
            // Overloads without an isAsync argument fall back to RpcBytesStream.DefaultIsAsync.
            return Connection.AddSourceStream(id, sourceStream, init, RpcBytesStream.DefaultIsAsync);
        }

        /// <summary>
        /// Registers a <see cref="RpcBytesSourceStream"/> wrapping the supplied <paramref name="sourceStream"/>.
        /// </summary>
        /// <param name="id">The identifier of the stream.</param>
        /// <param name="sourceStream">The stream whose bytes will be relayed to the remote peer.</param>
        /// <returns>The registered <see cref="RpcBytesSourceStream"/> instance.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcBytesSourceStream AddSourceStream(int id, Stream sourceStream)
        {
            return Connection.AddSourceStream(id, sourceStream, init: null, RpcBytesStream.DefaultIsAsync);
        }

        /// <summary>
        /// Registers a <see cref="RpcBytesSourceStream"/> wrapping the supplied <paramref name="sourceStream"/>.
        /// </summary>
        /// <param name="id">The identifier of the stream.</param>
        /// <param name="sourceStream">The stream whose bytes will be relayed to the remote peer.</param>
        /// <param name="init">Optional callback invoked on the source stream.</param>
        /// <param name="isAsync">Whether <paramref name="sourceStream"/> should be treated as asynchronous.</param>
        /// <returns>The registered <see cref="RpcBytesSourceStream"/> instance.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcBytesSourceStream AddSourceStream(int id, Stream sourceStream, Action<RpcBytesSourceStream> init, bool isAsync)
        {
            return Connection.AddSourceStream(id, sourceStream, init, isAsync);
        }

        /// <summary>
        /// Removes a source stream previously registered on this connection.
        /// </summary>
        /// <param name="id">The identifier of the stream to remove.</param>
        /// <returns>The <see cref="RpcBytesSourceStream"/> that was removed.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcBytesSourceStream RemoveSourceStream(int id)
        {
            return Connection.RemoveSourceStream(id);
        }

        /// <summary>
        /// Returns the <see cref="RpcBytesTargetStream"/> streams registered on the current connection.
        /// </summary>
        /// <returns>A read-only list of target streams.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IReadOnlyList<RpcBytesTargetStream> GetTargetStreams()
        {
            return Connection.GetTargetStreams();
        }
        /// <summary>
        /// Registers a <see cref="RpcBytesTargetStream"/> built from a <see cref="FileStream"/>.
        /// </summary>
        /// <param name="fileStream">The file stream to wrap as the target; its async mode is taken from <see cref="FileStream.IsAsync"/>.</param>
        /// <returns>The registered <see cref="RpcBytesTargetStream"/> instance.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcBytesTargetStream AddTargetStream(FileStream fileStream)
        {
            return Connection.AddTargetStream(fileStream, fileStream.IsAsync);
        }

        /// <summary>
        /// Registers a <see cref="RpcBytesTargetStream"/> built from the supplied <paramref name="targetStream"/>.
        /// </summary>
        /// <param name="targetStream">The destination <see cref="Stream"/> that will receive the incoming bytes.</param>
        /// <returns>The registered <see cref="RpcBytesTargetStream"/> instance.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcBytesTargetStream AddTargetStream(Stream targetStream)
        {
            return Connection.AddTargetStream(targetStream, RpcBytesStream.DefaultIsAsync);
        }

        /// <summary>
        /// Registers a <see cref="RpcBytesTargetStream"/> built from the supplied <paramref name="targetStream"/>.
        /// </summary>
        /// <param name="targetStream">The destination <see cref="Stream"/> that will receive the incoming bytes.</param>
        /// <param name="isAsync">Whether <paramref name="targetStream"/> should be treated as asynchronous.</param>
        /// <returns>The registered <see cref="RpcBytesTargetStream"/> instance.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcBytesTargetStream AddTargetStream(Stream targetStream, bool isAsync)
        {
            return Connection.AddTargetStream(targetStream, isAsync);
        }

        /// <summary>
        /// Removes a target stream previously registered on this connection.
        /// </summary>
        /// <param name="id">The identifier of the stream to remove.</param>
        /// <returns>The <see cref="RpcBytesTargetStream"/> that was removed.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcBytesTargetStream RemoveTargetStream(int id)
        {
            return Connection.RemoveTargetStream(id);
        }

        /// <summary>
        /// Enumerates the calls of the underlying connection.
        /// </summary>
        /// <returns>An enumeration of <see cref="IRpcCall"/> calls.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IEnumerable<IRpcCall> EnumerateCalls()
        {
            // Passing null enumerates every call on the connection with no filter applied.
            return Connection.EnumerateCalls(null);
        }

        /// <summary>
        /// Cancels all calls of the underlying connection.
        /// </summary>
        /// <returns>The number of calls cancelled.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int CancelCalls()
        {
            // Cancels every call on the connection, not only those started through this wrapper;
            // the fixed text is the reason given to each cancelled call.
            return Connection.CancelCalls("Cancelling all calls", null);
        }

        /// <summary>
        /// Exchanges a set of properties on a request-reply call to the other party, returning a task that will complete once a reply has been received.
        /// </summary>
        /// <param name="properties">A <see cref="DynamicProperties"/> instance with the properties to exchange.</param>
        /// <returns>The response.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<DynamicProperties> ExchangePropertiesAsync(DynamicProperties properties)
        {
            // The hub service ID depends on the side: a client-side connection calls the server's
            // hub and a server-side one calls the client's hub.
            var task = Connection.GetChannel<IRpcHub>(Connection.IsClient ? "*IRpcHubServer" : "*IRpcHubClient").ExchangePropertiesAsync(new Properties() { Dictionary = properties });
            // Unwraps the reply's dictionary synchronously on the completing thread; if the call
            // faults or is cancelled, reading Result rethrows, so the returned task faults as
            // well.
            return task.ContinueWith(t => (DynamicProperties)t.Result.Dictionary, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        /// <summary>
        /// Sends a set of properties over this connection without waiting for a response.
        /// </summary>
        /// <param name="properties">A <see cref="DynamicProperties"/> instance with the properties to send.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SendPropertiesOneWay(DynamicProperties properties)
        {
            // Uses the same side-dependent hub service ID as ExchangePropertiesAsync, but without
            // waiting for any reply.
            Connection.GetChannel<IRpcHub>(Connection.IsClient ? "*IRpcHubServer" : "*IRpcHubClient").SendPropertiesOneWay(new Properties() { Dictionary = properties });
        }

        /// <summary>
        /// Returns a short description about this <see cref="RpcHubConnection"/>.
        /// </summary>
        /// <returns>A short description about this <see cref="RpcHubConnection"/>.</returns>
        public string ToShortString()
        {
            // The builder is thread-static, so it must be released by ReleaseToString on this same
            // thread before another Acquire reuses it.
            var sb = ThreadStaticStringBuilder.Acquire();
            if (!String.IsNullOrEmpty(Owner.InstanceName))
                sb.Add("Owner", Owner.InstanceName, doubleQuote: true);
            sb.Add("HostId", HostId, doubleQuote: true);
            sb.Append(@", ConnectionId=").Append(ConnectionId);
            if (IsClient)
            {
                // The gateway flag is tested before Connection.Gateway, so a connection marked as
                // a gateway client is never labelled virtual, even if it has a gateway.
                if (IsGatewayClient)
                    sb.Append(@", GatewayClient");
                else if (Connection.Gateway != null)
                {
                    sb.Append(@", VirtualClient");
                    var gateway = Connection.Gateway?.Tag as RpcHubConnection;
                    // A gateway whose Tag is not a wrapper still gives the Virtual label, only
                    // without its host ID.
                    if (gateway != null)
                        sb.Add("Gateway", gateway.HostId, doubleQuote: true);
                }
                else
                    sb.Append(@", Client");
            }
            else if (IsGatewayClient)
                sb.Append(@", GatewayServer");
            else if (Connection.Gateway != null)
            {
                sb.Append(@", VirtualServer");
                var gateway = Connection.Gateway?.Tag as RpcHubConnection;
                if (gateway != null)
                    sb.Add("Gateway", gateway.HostId, doubleQuote: true);
            }
            else
                sb.Append(@", Server");
            return sb.ReleaseToString();
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            // Same layout as ToShortString, plus the URI, version, sequence, connect time and the
            // public properties.
            var sb = ThreadStaticStringBuilder.Acquire();
            if (!String.IsNullOrEmpty(Owner.InstanceName))
                sb.Add("Owner", Owner.InstanceName, doubleQuote: true);
            sb.Add("HostId", HostId, doubleQuote: true);
            sb.Append(@", ConnectionId=").Append(ConnectionId);
            sb.Append(@", Uri=").Append(RequestUri);
            if (IsClient)
            {
                if (IsGatewayClient)
                    sb.Append(@", GatewayClient");
                else if (Connection.Gateway != null)
                {
                    sb.Append(@", VirtualClient");
                    var gateway = Connection.Gateway?.Tag as RpcHubConnection;
                    if (gateway != null)
                        sb.Add("Gateway", gateway.HostId, doubleQuote: true);
                }
                else
                    sb.Append(@", Client");
            }
            else if (IsGatewayClient)
                sb.Append(@", GatewayServer");
            else if (Connection.Gateway != null)
            {
                sb.Append(@", VirtualServer");
                var gateway = Connection.Gateway?.Tag as RpcHubConnection;
                if (gateway != null)
                    sb.Add("Gateway", gateway.HostId, doubleQuote: true);
            }
            else
                sb.Append(@", Server");
            sb.Append(@", RpcHubVersion=").Append(RpcHubVersion.ToString());
            sb.Append(@", ConnectSequence=").Append(ConnectSequence.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(@", ConnectTime=").Append(ConnectTime.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Properties never returns null, so this block always runs and creates an empty set if
            // there was none.
            if (Properties != null)
            {
                sb.Append(@", ");
                // Keys starting with '*' are internal markers, such as the replacement and gateway
                // flags, and are left out of the text. An empty key would throw here on key[0].
                Properties.ToString(sb, key => key[0] != '*', delimiter: ", ");
            }

            return sb.ReleaseToString();
        }

        /// <summary>
        /// Returns the wrapper object for the specified <see cref="RpcConnection"/>.
        /// </summary>
        /// <param name="rpcConnection">The wrapped <see cref="RpcConnection"/> object.</param>
        /// <returns>The <see cref="RpcHubConnection"/> object that wraps the specified <see cref="RpcConnection"/> object, or <c>null</c>.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RpcHubConnection FromRpc(RpcConnection rpcConnection)
        {
            // Yields null both for a null connection and for one whose Tag holds something other
            // than a wrapper.
            return rpcConnection?.Tag as RpcHubConnection;
        }

        #region Inspectors

        /// <summary>
        /// Gets or sets the <see cref="IRpcRequestOutInspector"/> object of this connection.
        /// </summary>
        /// <value>A <see cref="IRpcRequestOutInspector"/> object.</value>
        public IRpcRequestOutInspector RequestOutInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return Connection.RequestOutInspector; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { Connection.RequestOutInspector = value; }
        }

        /// <summary>
        /// Gets or sets the <see cref="IRpcRequestInInspector"/> object of this connection.
        /// </summary>
        /// <value>A <see cref="IRpcRequestInInspector"/> object.</value>
        public IRpcRequestInInspector RequestInInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return Connection.RequestInInspector; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { Connection.RequestInInspector = value; }
        }

        /// <summary>
        /// Gets or sets the <see cref="IRpcReplyOutInspector"/> object of this connection.
        /// </summary>
        /// <value>A <see cref="IRpcReplyOutInspector"/> object.</value>
        public IRpcReplyOutInspector ReplyOutInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return Connection.ReplyOutInspector; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { Connection.ReplyOutInspector = value; }
        }

        /// <summary>
        /// Gets or sets the <see cref="IRpcReplyInInspector"/> object of this connection.
        /// </summary>
        /// <value>A <see cref="IRpcReplyInInspector"/> object.</value>
        public IRpcReplyInInspector ReplyInInspector
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return Connection.ReplyInInspector; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { Connection.ReplyInInspector = value; }
        }

        #endregion
        #region Non-Public Members

        /// <summary>
        /// Returns the "*ReplacedBy" property value for this connection.
        /// </summary>
        /// <returns>A string that contains the <see cref="ConnectionId"/> of the connection that replaced this one.</returns>
        public string GetReplacedBy()
        {
            return Properties.GetValueOrDefault<String>("*ReplacedBy");
        }

        /// <summary>
        /// Returns the "*Replaces" property value for this connection.
        /// </summary>
        /// <returns>A string that contains the <see cref="ConnectionId"/> of the connection that was replaced by this one.</returns>
        public string GetReplaces()
        {
            return Properties.GetValueOrDefault<String>("*Replaces");
        }

        /// <summary>
        /// Sets the underlying properties that mark this instance was replaced by the one specified.
        /// </summary>
        /// <param name="rpcHubConnection">The connection that has replaced this one.</param>
        /// <param name="connectionsRevision">The new revision count assigned to this instance.</param>
        internal void MarkAsReplaced(RpcHubConnection rpcHubConnection, long connectionsRevision)
        {
            // Both sides are linked: this connection records its successor, revision and time, and
            // the successor records the ID it replaced.
            Properties["*ReplacedBy"] = rpcHubConnection.ConnectionId;
            Properties["*ConnectionsRevision"] = connectionsRevision;
            Properties["*ReplacedAt"] = DateTime.UtcNow;
            // Writing this creates the other connection's property set if it has none yet.
            rpcHubConnection.Properties["*Replaces"] = ConnectionId;
        }

        /// <summary>
        /// Returns the "*ConnectionsRevision" property value for this connection.
        /// </summary>
        /// <returns>The "*ConnectionsRevision" property value for this connection.</returns>
        internal long GetConnectionsRevision()
        {
            // Yields 0 when the connection was never marked as replaced.
            return Properties.GetValueOrDefault<long>("*ConnectionsRevision");
        }

        /// <summary>
        /// True only once MarkAsReplaced has stamped the replacement time.
        /// </summary>
        internal bool TryGetReplacedAt(out DateTime value)
        {
            return Properties.TryGetValue("*ReplacedAt", out value);
        }

        /// <summary>
        /// Gets or sets the "*RemoteEndPointAddress" property value for this connection.
        /// </summary>
        /// <value>The "*RemoteEndPointAddress" property value for this connection.</value>
        internal string RemoteEndPointAddress
        {
            get { return Properties.GetValueOrDefault<String>("*RemoteEndPointAddress"); }
            set { Properties["*RemoteEndPointAddress"] = value; }
        }

        /// <summary>
        /// Gets or sets the "*GatewayClientsByGroup" property value for this connection.
        /// </summary>
        /// <value>The "*GatewayClientsByGroup" property value for this connection.</value>
        internal KeyValuePair<String, int>[] GatewayClientsByGroup
        {
            get { return Properties.GetValueOrDefault<KeyValuePair<String, int>[]>("*GatewayClientsByGroup"); }
            set { Properties["*GatewayClientsByGroup"] = value; }
        }

        #endregion
    }
}
