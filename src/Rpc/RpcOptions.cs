/*
 * Collects RPC settings: proxies and services, encoder factory and encoding, compression, message
 * and batch limits, ack behavior, dispatch thread pools, inspectors and custom WebSocket connect
 * and listener hooks. Most instance settings are seeded at construction from a static Default*
 * property, so changing a default affects only instances created afterward. Instance property
 * setters call ThrowIfReadOnly, which rejects changes while IsReadOnly is set. Most setters first
 * return on an unchanged value, so reassigning the current value never throws. Numeric limits are
 * clamped rather than rejected, and InitEncodersFactory hands the configured contract types to
 * whichever encoder factory is set.
 */
namespace Obrotro.Networking.WebSocket.Rpc
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO.Compression;
    using System.Linq;
    using System.Net.WebSockets;
    using System.Reflection.Emit;
    using System.Threading;
    using System.Threading.Tasks;

    using Obrotro.Diagnostics.Tracing;
    using Obrotro.Networking.WebSocket.Core;
    using Obrotro.Networking.WebSocket.Tracing;

    public sealed class RpcOptions : IHaveRpcRequestReplyInspectors
    {
        /// <summary>
        /// Both start null and stay null until set or appended to. InitEncodersFactory then passes
        /// null for whichever list is missing.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<RpcProxy> m_rpcProxies;
        internal System.Collections.Generic.IEnumerable<RpcService> m_rpcServices;

        public RpcOptions()
        {
        }

        public System.Collections.Generic.IEnumerable<RpcProxy> Outbound
        {
            get { return m_rpcProxies; }
            set
            {
                // Replaces the whole sequence, unlike AddProxies which appends to it. There is no
                // early return here, so even assigning the current value throws while read-only.
                ThrowIfReadOnly();

                m_rpcProxies = value;
            }
        }

        /// <summary>
        /// Appends lazily through Concat, so the stored sequence is a deferred chain over every
        /// array passed. The first call stores the argument array itself. Returns this so calls can
        /// be chained.
        /// </summary>
        public RpcOptions AddProxies(params RpcProxy[] proxies)
        {
            m_rpcProxies = m_rpcProxies != null ? m_rpcProxies.Concat(proxies) : proxies;

            return this;
        }

        public System.Collections.Generic.IEnumerable<RpcService> Inbound
        {
            get { return m_rpcServices; }
            set
            {
                ThrowIfReadOnly();

                m_rpcServices = value;
            }
        }

        /// <summary>
        /// Same lazy append as AddProxies, applied to services.
        /// </summary>
        public RpcOptions AddServices(params RpcService[] services)
        {
            m_rpcServices = m_rpcServices != null ? m_rpcServices.Concat(services) : services;

            return this;
        }

        public static IRpcEncodersFactory DefaultEncodersFactory { get; set; }

        /// <summary>
        /// Captured when the instance is constructed and may be null. In that case a factory has to
        /// come from EncodersFactory or CreateDefaultEncodersFactory before InitEncodersFactory
        /// runs.
        /// </summary>
        internal IRpcEncodersFactory m_encodersFactory = DefaultEncodersFactory;
        public IRpcEncodersFactory EncodersFactory
        {
            get { return m_encodersFactory; }
            set
            {
                ThrowIfReadOnly();

                m_encodersFactory = value;
            }
        }

        /// <summary>
        /// Json unless reassigned. CreateDefaultEncodersFactory falls back to the instance copy of
        /// this value when no encoding is passed.
        /// </summary>
        public static EncodingTypes DefaultEncodingType { get; set; } = EncodingTypes.Json;

        internal EncodingTypes m_encodingType = DefaultEncodingType;
        public EncodingTypes EncodingType
        {
            get { return m_encodingType; }
            set
            {
                // Returning on an unchanged value lets the same encoding be reassigned while
                // read-only without throwing. Only real changes are traced.
                if (value == m_encodingType) return;

                ThrowIfReadOnly();

                m_encodingType = value;
                Log.Rpc.TraceInformation(new TC(237, nameof(EncodingType), @"C:\tc\work\6848bcb96a571bc9\libs\csharp\websocket\src\rpc\RpcOptions.cs"), "RpcOptions.EncodingType={0}", m_encodingType);
            }
        }

        public static CompressionLevel DefaultCompressionLevel { get; set; } = CompressionLevel.NoCompression;

        internal CompressionLevel m_compressionLevel = DefaultCompressionLevel;
        public CompressionLevel CompressionLevel
        {
            get { return m_compressionLevel; }
            set
            {
                if (value == m_compressionLevel) return;

                ThrowIfReadOnly();

                m_compressionLevel = value;
                Log.Rpc.TraceInformation(new TC(261, nameof(CompressionLevel), @"C:\tc\work\6848bcb96a571bc9\libs\csharp\websocket\src\rpc\RpcOptions.cs"), "RpcOptions.CompressionLevel={0}", m_compressionLevel);
            }
        }
        
        public static System.Collections.Generic.IEnumerable<System.Type> DefaultAdditionalEncoderKnownTypes { get; set; }

        internal System.Collections.Generic.IEnumerable<System.Type> m_additionalEncoderKnownTypes = DefaultAdditionalEncoderKnownTypes;
        public System.Collections.Generic.IEnumerable<System.Type> AdditionalEncoderKnownTypes
        {
            get { return m_additionalEncoderKnownTypes; }
            set
            {
                ThrowIfReadOnly();

                m_additionalEncoderKnownTypes = value;
            }
        }

        /// <summary>
        /// Known types accumulate the same way as proxies: they are lazily concatenated, and the
        /// first array is stored as given.
        /// </summary>
        public RpcOptions AddEncoderKnownTypes(params System.Type[] knownTypes)
        {
            m_additionalEncoderKnownTypes = m_additionalEncoderKnownTypes != null ? m_additionalEncoderKnownTypes.Concat(knownTypes) : knownTypes;

            return this;
        }

        public static System.Collections.Generic.IEnumerable<System.Type> DefaultAdditionalDecoderKnownTypes { get; set; }

        internal System.Collections.Generic.IEnumerable<System.Type> m_additionalDecoderKnownTypes = DefaultAdditionalDecoderKnownTypes;
        public System.Collections.Generic.IEnumerable<System.Type> AdditionalDecoderKnownTypes
        {
            get { return m_additionalDecoderKnownTypes; }
            set
            {
                ThrowIfReadOnly();

                m_additionalDecoderKnownTypes = value;
            }
        }

        public RpcOptions AddDecoderKnownTypes(params System.Type[] knownTypes)
        {
            m_additionalDecoderKnownTypes = m_additionalDecoderKnownTypes != null ? m_additionalDecoderKnownTypes.Concat(knownTypes) : knownTypes;

            return this;
        }

        public static KnownTypesOptions DefaultKnownTypesOptions { get; set; }

        internal KnownTypesOptions m_knownTypesOptions = DefaultKnownTypesOptions;
        public KnownTypesOptions KnownTypesOptions
        {
            get { return m_knownTypesOptions; }
            set
            {
                // Compared by reference, so an equal but distinct KnownTypesOptions instance still
                // counts as a change and needs the options to be writable.
                if ((object)value == (object)m_knownTypesOptions) return;

                ThrowIfReadOnly();

                m_knownTypesOptions = value;
            }
        }

        public static bool DefaultDumpSerialization { get; set; }

        internal bool m_dumpSerialization = DefaultDumpSerialization;
        public bool DumpSerialization
        {
            get { return m_dumpSerialization; }
            set
            {
                if (value == m_dumpSerialization) return;

                ThrowIfReadOnly();

                m_dumpSerialization = value;
                Log.Rpc.TraceInformation(new TC(285, nameof(DumpSerialization), @"C:\tc\work\6848bcb96a571bc9\libs\csharp\websocket\src\rpc\RpcOptions.cs"), "RpcOptions.DumpSerialization={0}", m_dumpSerialization);
            }
        }

        /// <summary>
        /// -1 marks a size not yet computed. The getters below fill these fields lazily.
        /// </summary>
        private static int s_defaultMaxMessageSize = -1;
        private static int s_highestMaxMessageSize = -1;

        /// <summary>
        /// One pool segment is the smallest limit, because the setters round message sizes to whole
        /// multiples of the segment size.
        /// </summary>
        public static int LowestMaxMessageSize
        {
            get { return ArraySegmentPoolSettings.SegmentByteSize; }
        }

        public static int HighestMaxMessageSize
        {
            get
            {
                // Double-checked initialization: the unlocked read skips the lock once the value
                // is set, and the second check inside the lock keeps a racing thread from
                // recomputing it.
                if (s_highestMaxMessageSize == -1)
                {
                    lock (s_sync)
                    {
                        if (s_highestMaxMessageSize == -1)
                        {
                            // Rounds int.MaxValue down to whole segments. With a segment size of
                            // 4096, 2147483647 / 4096 = 524287, and 524287 * 4096 = 2147479552.
                            Interlocked.Exchange(
                                ref s_highestMaxMessageSize,
                                (int.MaxValue / ArraySegmentPoolSettings.SegmentByteSize) * ArraySegmentPoolSettings.SegmentByteSize);
                        }
                    }
                }

                return s_highestMaxMessageSize;
            }
        }

        public static int DefaultMaxMessageSize
        {
            get
            {
                if (s_defaultMaxMessageSize == -1)
                {
                    lock (s_sync)
                    {
                        if (s_defaultMaxMessageSize == -1)
                        {
                            // Until a default is assigned, the default limit equals
                            // HighestMaxMessageSize.
                            Interlocked.Exchange(
                                ref s_defaultMaxMessageSize,
                                (int.MaxValue / ArraySegmentPoolSettings.SegmentByteSize) * ArraySegmentPoolSettings.SegmentByteSize);
                        }
                    }
                }

                return s_defaultMaxMessageSize;
            }

            // Writes the field directly without the lock, so a value assigned before the first
            // read is kept and the lazy computation never runs.
            set
            {
                // Rounds up to a whole segment in long arithmetic so values near int.MaxValue do
                // not overflow before being capped at the highest size. The next line then raises
                // the result to at least one segment.
                value = (int)Math.Min((long)Math.Ceiling((double)value / ArraySegmentPoolSettings.SegmentByteSize) * ArraySegmentPoolSettings.SegmentByteSize, HighestMaxMessageSize);
                s_defaultMaxMessageSize = Math.Min(Math.Max(LowestMaxMessageSize, value), HighestMaxMessageSize);
            }
        }

        /// <summary>
        /// Read from DefaultMaxMessageSize at construction, so constructing options can trigger the
        /// lazy default computation.
        /// </summary>
        internal int m_maxMessageSize = DefaultMaxMessageSize;
        public int MaxMessageSize
        {
            get { return m_maxMessageSize; }
            set
            {
                if (value == m_maxMessageSize) return;

                ThrowIfReadOnly();

                // With a segment size of 4096: 5000 rounds up to 8192. Zero or a small negative
                // value rounds to 0 or below and is raised to 4096 on the next line. int.MaxValue
                // becomes 2147483648 as a long and is capped to 2147479552.
                value = (int)Math.Min((long)Math.Ceiling((double)value / ArraySegmentPoolSettings.SegmentByteSize) * ArraySegmentPoolSettings.SegmentByteSize, HighestMaxMessageSize);

                if (value < LowestMaxMessageSize) value = LowestMaxMessageSize;
                if (value > HighestMaxMessageSize) value = HighestMaxMessageSize;

                m_maxMessageSize = value;
            }
        }

        public static int LowestMaxBatchSize
        {
            get { return 0; }
        }

        public static int HighestMaxBatchSize
        {
            get { return 1000000; }
        }

        /// <summary>
        /// The static default is stored as given. Only the instance setter clamps.
        /// </summary>
        public static int DefaultMaxBatchSize { get; set; } = 1000;

        internal int m_maxBatchSize = DefaultMaxBatchSize;
        public int MaxBatchSize
        {
            get { return m_maxBatchSize; }
            set
            {
                if (value == m_maxBatchSize) return;

                ThrowIfReadOnly();

                // Batch sizes are clamped to the range 0 to 1,000,000. An out-of-range value is
                // replaced by the nearest bound rather than rejected, and the adjustment is not
                // traced.
                if (value < LowestMaxBatchSize) value = LowestMaxBatchSize;
                if (value > HighestMaxBatchSize) value = HighestMaxBatchSize;

                m_maxBatchSize = value;
            }
        }

        public static short LowestMaxPendingAcks
        {
            get { return -1; }
        }

        public static short HighestMaxPendingAcks
        {
            get { return short.MaxValue; }
        }

        /// <summary>
        /// Like the batch default, this static value is not clamped. Clamping happens only in the
        /// instance setter.
        /// </summary>
        public static short DefaultMaxPendingAcks { get; set; } = 2;

        internal short m_maxPendingAcks = DefaultMaxPendingAcks;
        public short MaxPendingAcks
        {
            get { return m_maxPendingAcks; }
            set
            {
                if (value == m_maxPendingAcks) return;

                ThrowIfReadOnly();

                // Values below -1 are raised to -1 and the adjustment is traced. For example, -5
                // becomes -1.
                if (value < LowestMaxPendingAcks)
                {
                    value = LowestMaxPendingAcks;
                    Log.Rpc.TraceInformation(new TC(468, nameof(MaxPendingAcks), @"C:\tc\work\6848bcb96a571bc9\libs\csharp\websocket\src\rpc\RpcOptions.cs"), "RpcOptions - Setting MaxPendingAcks to {0} because it cannot be lower than LowestMaxPendingAcks", value);
                }

                if (value > HighestMaxPendingAcks)
                {
                    value = HighestMaxPendingAcks;
                    Log.Rpc.TraceInformation(new TC(474, nameof(MaxPendingAcks), @"C:\tc\work\6848bcb96a571bc9\libs\csharp\websocket\src\rpc\RpcOptions.cs"), "RpcOptions - Setting MaxPendingAcks to {0} because it cannot be greater than HighestMaxPendingAcks", value);
                }

                m_maxPendingAcks = value;
            }
        }

        public static bool DefaultSendMultipleAcks { get; set; } = true;

        internal bool m_sendMultipleAcks = DefaultSendMultipleAcks;
        public bool SendMultipleAcks
        {
            get { return m_sendMultipleAcks; }
            set
            {
                if (value == m_sendMultipleAcks) return;

                ThrowIfReadOnly();

                m_sendMultipleAcks = value;
            }
        }

        /// <summary>
        /// Each static pool default is null unless assigned, so new instances get null for a pool
        /// until one is configured.
        /// </summary>
        public static IDispatchThreadPool DefaultOneWayDispatchThreadPool { get; set; }

        internal IDispatchThreadPool m_oneWayDispatchThreadPool = DefaultOneWayDispatchThreadPool;
        public IDispatchThreadPool OneWayDispatchThreadPool
        {
            get { return m_oneWayDispatchThreadPool; }
            set
            {
                // Interface operands compare by reference, so only a different pool instance
                // counts as a change.
                if (value == m_oneWayDispatchThreadPool) return;

                ThrowIfReadOnly();

                m_oneWayDispatchThreadPool = value;
            }
        }

        public static IDispatchThreadPool DefaultDispatchThreadPool { get; set; }

        internal IDispatchThreadPool m_dispatchThreadPool = DefaultDispatchThreadPool;
        public IDispatchThreadPool DispatchThreadPool
        {
            get { return m_dispatchThreadPool; }
            set
            {
                if (value == m_dispatchThreadPool) return;

                ThrowIfReadOnly();

                m_dispatchThreadPool = value;
            }
        }

        public static IDispatchThreadPool DefaultAsyncDispatchThreadPool { get; set; }

        internal IDispatchThreadPool m_asyncDispatchThreadPool = DefaultAsyncDispatchThreadPool;
        public IDispatchThreadPool AsyncDispatchThreadPool
        {
            get { return m_asyncDispatchThreadPool; }
            set
            {
                if (value == m_asyncDispatchThreadPool) return;

                ThrowIfReadOnly();

                m_asyncDispatchThreadPool = value;
            }
        }

        public static bool DefaultPassThroughKnownExceptions { get; set; }

        internal bool m_passThroughKnownExceptions = DefaultPassThroughKnownExceptions;
        public bool PassThroughKnownExceptions
        {
            get { return m_passThroughKnownExceptions; }
            set
            {
                if (value == m_passThroughKnownExceptions) return;

                ThrowIfReadOnly();

                m_passThroughKnownExceptions = value;
            }
        }

        /// <summary>
        /// Replaces the encoder factory with a built-in one. A null argument falls back to this
        /// instance's EncodingType or CompressionLevel, and neither choice is written back to those
        /// properties.
        /// </summary>
        public RpcOptions CreateDefaultEncodersFactory(
            EncodingTypes? encodingType = null,
            CompressionLevel? compressionLevel = null)
        {
            encodingType = encodingType ?? m_encodingType;
            compressionLevel = compressionLevel ?? m_compressionLevel;

            if (encodingType == EncodingTypes.Json)
            {
                m_encodersFactory = new DataContractJsonRpcEncodersFactory();
            }
            else if (encodingType == EncodingTypes.Xml)
            {
                m_encodersFactory = new DataContractRpcEncodersFactory();
            }
            else if (encodingType == EncodingTypes.SelfSerializable)
            {
                m_encodersFactory = new SelfSerializableRpcEncodersFactory();
            }
            else
            {
                // An EncodingTypes value outside the three handled ones throws before the factory
                // field is touched, leaving the previous factory in place.
                throw new ArgumentException("Invalid serialization format", nameof(encodingType));
            }

            // Any level other than NoCompression attaches a DeflateStreamHook at that level. For
            // example, Json with Optimal yields a DataContractJsonRpcEncodersFactory whose hook
            // uses Optimal.
            if (compressionLevel != CompressionLevel.NoCompression)
            {
                m_encodersFactory.StreamHook = new DeflateStreamHook { CompressionLevel = compressionLevel.Value };
            }

            return this;
        }

        /// <summary>
        /// Passes the contract types of all configured services and proxies, plus the extra encoder
        /// and decoder known types, to the current factory. It dereferences m_encodersFactory, so a
        /// factory must be set first. The Select projections are deferred and run only when the
        /// factory enumerates them.
        /// </summary>
        internal void InitEncodersFactory()
        {
            System.Collections.Generic.IEnumerable<System.Type> serviceTypes = m_rpcServices != null ? m_rpcServices.Select(inbound => inbound.ContractType) : null;
            System.Collections.Generic.IEnumerable<System.Type> proxyTypes = m_rpcProxies != null ? m_rpcProxies.Select(outbound => outbound.ContractType) : null;

            m_encodersFactory.Init(m_knownTypesOptions, serviceTypes, proxyTypes, m_additionalEncoderKnownTypes, m_additionalDecoderKnownTypes);
        }

        /// <summary>
        /// True unless reassigned before construction.
        /// </summary>
        public static bool DefaultBytesEnabled { get; set; } = true;

        internal bool m_bytesEnabled = DefaultBytesEnabled;
        public bool BytesEnabled
        {
            get { return m_bytesEnabled; }
            set
            {
                if (value == m_bytesEnabled) return;

                ThrowIfReadOnly();

                m_bytesEnabled = value;
            }
        }

        /// <summary>
        /// Has no static default, so it starts null on every instance.
        /// </summary>
        internal RpcBytesService m_bytesService;
        public RpcBytesService BytesService
        {
            get { return m_bytesService; }
            set
            {
                // Compared by reference, so only a different service instance counts as a change.
                if ((object)value == (object)m_bytesService) return;

                ThrowIfReadOnly();

                m_bytesService = value;
            }
        }

        public static IDispatchThreadPool DefaultBytesDispatchThreadPool { get; set; }

        internal IDispatchThreadPool m_bytesDispatchThreadPool = DefaultBytesDispatchThreadPool;
        public IDispatchThreadPool BytesDispatchThreadPool
        {
            get { return m_bytesDispatchThreadPool; }
            set
            {
                if (value == m_bytesDispatchThreadPool) return;

                ThrowIfReadOnly();

                m_bytesDispatchThreadPool = value;
            }
        }

        public static IDispatchThreadPool DefaultSendQueueThreadPool { get; set; }

        internal IDispatchThreadPool m_sendQueueThreadPool = DefaultSendQueueThreadPool;
        public IDispatchThreadPool SendQueueThreadPool
        {
            get { return m_sendQueueThreadPool; }
            set
            {
                if (value == m_sendQueueThreadPool) return;

                ThrowIfReadOnly();

                m_sendQueueThreadPool = value;
            }
        }

        public static IDispatchThreadPool DefaultStreamingQueueThreadPool { get; set; }

        internal IDispatchThreadPool m_streamingQueueThreadPool = DefaultStreamingQueueThreadPool;
        public IDispatchThreadPool StreamingQueueThreadPool
        {
            get { return m_streamingQueueThreadPool; }
            set
            {
                if (value == m_streamingQueueThreadPool) return;

                ThrowIfReadOnly();

                m_streamingQueueThreadPool = value;
            }
        }

        /// <summary>
        /// Each inspector starts from its static default, which is null unless assigned before
        /// construction.
        /// </summary>
        public static IRpcRequestOutInspector DefaultRequestOutInspector { get; set; }

        private IRpcRequestOutInspector m_requestOutInspector = DefaultRequestOutInspector;
        public IRpcRequestOutInspector RequestOutInspector
        {
            get { return m_requestOutInspector; }
            set
            {
                if (value == m_requestOutInspector) return;

                ThrowIfReadOnly();

                m_requestOutInspector = value;
            }
        }

        public static IRpcRequestInInspector DefaultRequestInInspector { get; set; }

        private IRpcRequestInInspector m_requestInInspector = DefaultRequestInInspector;
        public IRpcRequestInInspector RequestInInspector
        {
            get { return m_requestInInspector; }
            set
            {
                if (value == m_requestInInspector) return;

                ThrowIfReadOnly();

                m_requestInInspector = value;
            }
        }

        public static IRpcReplyOutInspector DefaultReplyOutInspector { get; set; }

        private IRpcReplyOutInspector m_replyOutInspector = DefaultReplyOutInspector;
        public IRpcReplyOutInspector ReplyOutInspector
        {
            get { return m_replyOutInspector; }
            set
            {
                if (value == m_replyOutInspector) return;

                ThrowIfReadOnly();

                m_replyOutInspector = value;
            }
        }

        public static IRpcReplyInInspector DefaultReplyInInspector { get; set; }

        private IRpcReplyInInspector m_replyInInspector = DefaultReplyInInspector;
        public IRpcReplyInInspector ReplyInInspector
        {
            get { return m_replyInInspector; }
            set
            {
                if (value == m_replyInInspector) return;

                ThrowIfReadOnly();

                m_replyInInspector = value;
            }
        }

        public static Func<RpcClient, Uri, ConnectOptions, CancellationToken, Task<System.Net.WebSockets.WebSocket>> DefaultCustomConnectWebSocketAsync { get; set; }

        internal Func<RpcClient, Uri, ConnectOptions, CancellationToken, Task<System.Net.WebSockets.WebSocket>> m_customConnectWebSocketAsync = DefaultCustomConnectWebSocketAsync;
        public Func<RpcClient, Uri, ConnectOptions, CancellationToken, Task<System.Net.WebSockets.WebSocket>> CustomConnectWebSocketAsync
        {
            get { return m_customConnectWebSocketAsync; }
            set
            {
                // The object casts force reference comparison. A delegate that is equal but
                // separately created therefore still counts as a change and needs the options to
                // be writable.
                if ((object)value == (object)m_customConnectWebSocketAsync) return;

                ThrowIfReadOnly();

                m_customConnectWebSocketAsync = value;
            }
        }

        public static Func<RpcServer, string[], Task<IWebSocketListener>> DefaultCustomCreateWebSocketListenerAsync { get; set; }

        internal Func<RpcServer, string[], Task<IWebSocketListener>> m_customCreateWebSocketListenerAsync = DefaultCustomCreateWebSocketListenerAsync;
        public Func<RpcServer, string[], Task<IWebSocketListener>> CustomCreateWebSocketListenerAsync
        {
            get { return m_customCreateWebSocketListenerAsync; }
            set
            {
                if ((object)value == (object)m_customCreateWebSocketListenerAsync) return;

                ThrowIfReadOnly();

                m_customCreateWebSocketListenerAsync = value;
            }
        }

        /// <summary>
        /// Called by every instance property setter before it stores a value. Setters that compare
        /// first reach it only on a real change.
        /// </summary>
        private void ThrowIfReadOnly()
        {
            if (IsReadOnly)
            {
                throw new System.InvalidOperationException("Options cannot be changed while started.");
            }
        }

        /// <summary>
        /// A counter rather than a flag, so several owners can mark the options read-only
        /// independently. Changes are allowed again only after every true assignment has been
        /// matched by a false one, and Interlocked keeps concurrent updates consistent.
        /// </summary>
        private int m_readOnlyCounter;
        public bool IsReadOnly
        {
            get { return m_readOnlyCounter != 0; }
            internal set
            {
                if (value)
                {
                    Interlocked.Increment(ref m_readOnlyCounter);
                }
                else
                {
                    Interlocked.Decrement(ref m_readOnlyCounter);
                }
            }
        }

        /// <summary>
        /// The RpcOptions Type object serves as the lock, shared by both lazily computed
        /// message-size limits.
        /// </summary>
        private static object s_sync
        {
            get { return typeof(RpcOptions); }
        }
    }
}
