using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using System;
using System.Collections.Generic;
using System.IO.Compression;

namespace Obrotro.Networking.WebSocket.Hub
{
    public class RpcHubClientOptions :
        IHaveRpcRequestReplyInspectors,
        IHaveRpcInspectorsCallerSide, IHaveRpcRequestOutInspector, IHaveRpcReplyInInspector,
        IHaveRpcInspectorsDispatchSide, IHaveRpcRequestInInspector, IHaveRpcReplyOutInspector
    {
        public static TimeSpan DefaultSendTimeout { get; set; } = RpcClient.DefaultSendTimeout;
        public static int DefaultMaxDispatchConcurrency { get; set; } = 0;
        public static TimeSpan DefaultMaxDispatchThreadIdleTime { get; set; } = TimeSpan.FromMinutes(1);
        public static int DefaultMaxMessageSize { get; set; } = Rpc.RpcOptions.DefaultMaxMessageSize;
        public static int DefaultMaxBatchSize { get; set; } = Rpc.RpcOptions.DefaultMaxBatchSize;
        public static short DefaultMaxPendingAcks { get; set; } = Rpc.RpcOptions.DefaultMaxPendingAcks;
        public static bool DefaultSendMultipleAcks { get; set; } = Rpc.RpcOptions.DefaultSendMultipleAcks;
        public static CompressionLevel DefaultCompressionLevel { get; set; } = System.IO.Compression.CompressionLevel.Optimal;
        public static EncodingTypes DefaultEncodingType { get; set; } = EncodingTypes.Json;
        public static bool DefaultFavorSynchronousOutbound { get; set; } = false;
        public static bool DefaultPassThroughKnownExceptions { get; set; } = Rpc.RpcOptions.DefaultPassThroughKnownExceptions;
        public static bool DefaultDumpSerialization { get; set; } = Rpc.RpcOptions.DefaultDumpSerialization;
        /// <summary>
        /// No initializer, so this is null unless assigned; its value at construction time is
        /// captured into each new instance's RpcOptions property.
        /// </summary>
        public static Func<RpcOptions> DefaultRpcOptions { get; set; }
        /// <summary>
        /// StartClientAsync calls this factory when it gets null options, so replacing it changes
        /// what a client started without options uses.
        /// </summary>
        public static Func<RpcHubClientOptions> DefaultRpcHubClientOptions { get; set; } = () => new RpcHubClientOptions();
        public static TimeSpan DefaultConnectTimeout { get; set; } = RpcClient.DefaultConnectTimeout;
        public static bool DefaultUseDefaultWebProxy { get; set; } = true;
        public static bool DefaultShuffleBaseUris { get; set; } = true;
        public static int DefaultMaxBaseUrisToConnectTo { get; set; } = 0;
        public static TimeSpan DefaultMinReconnectInterval { get; set; } = TimeSpan.FromSeconds(15);
        public static TimeSpan DefaultCheckConnectionTimeout { get; set; } = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Values below LowestSendTimeout or above HighestSendTimeout are silently clamped, so
        /// reading the property back may not return what was set.
        /// </summary>
        public TimeSpan SendTimeout { get => m_sendTimeout; set { if (value < LowestSendTimeout) value = LowestSendTimeout; if (value > HighestSendTimeout) value = HighestSendTimeout; m_sendTimeout = value; } }
        public static TimeSpan LowestSendTimeout => RpcClient.LowestSendTimeout;
        public static TimeSpan HighestSendTimeout => RpcClient.HighestSendTimeout;
        /// <summary>
        /// Only a floor of -1 is enforced; there is no upper bound.
        /// </summary>
        public int MaxDispatchConcurrency { get => m_maxDispatchConcurrency; set { if (value < LowestMaxDispatchConcurrency) value = LowestMaxDispatchConcurrency; m_maxDispatchConcurrency = value; } }
        public static int LowestMaxDispatchConcurrency => -1;
        public TimeSpan MaxDispatchThreadIdleTime { get => m_maxDispatchThreadIdleTime; set { if (value < LowestMaxDispatchThreadIdleTime) value = LowestMaxDispatchThreadIdleTime; m_maxDispatchThreadIdleTime = value; } }
        public static TimeSpan LowestMaxDispatchThreadIdleTime => Constants.TimeSpanTenSeconds;
        /// <summary>
        /// Rounds the value up to a whole number of pool segments, caps it at
        /// HighestMaxMessageSize, then raises it to at least one segment. For example, with a
        /// segment size of 4096, setting 5000 stores ceil(5000/4096)*4096 = 8192, while zero or a
        /// negative value becomes 4096. The product is computed as long so rounding a value near
        /// int.MaxValue cannot overflow before the cap. Setting the current value returns early.
        /// </summary>
        public int MaxMessageSize { get => m_maxMessageSize; set { if (value == m_maxMessageSize) return; value = (int)Math.Min((long)Math.Ceiling(value / (double)ArraySegmentPoolSettings.SegmentByteSize) * ArraySegmentPoolSettings.SegmentByteSize, HighestMaxMessageSize); if (value < LowestMaxMessageSize) value = LowestMaxMessageSize; if (value > HighestMaxMessageSize) value = HighestMaxMessageSize; m_maxMessageSize = value; } }
        public static int LowestMaxMessageSize => ArraySegmentPoolSettings.SegmentByteSize;
        public static int HighestMaxMessageSize => Rpc.RpcOptions.HighestMaxMessageSize;
        /// <summary>
        /// Only a lower bound is enforced here.
        /// </summary>
        public int MaxBatchSize { get => m_maxBatchSize; set { if (value < LowestMaxBatchSize) value = LowestMaxBatchSize; m_maxBatchSize = value; } }
        public static int LowestMaxBatchSize => Rpc.RpcOptions.LowestMaxBatchSize;
        /// <summary>
        /// Returns early when the value is unchanged; otherwise clamps it into the Lowest/Highest
        /// pending-ack range.
        /// </summary>
        public short MaxPendingAcks { get => m_maxPendingAcks; set { if (value == m_maxPendingAcks) return; if (value < LowestMaxPendingAcks) value = LowestMaxPendingAcks; if (value > HighestMaxPendingAcks) value = HighestMaxPendingAcks; m_maxPendingAcks = value; } }
        public static short LowestMaxPendingAcks => Rpc.RpcOptions.LowestMaxPendingAcks;
        public static short HighestMaxPendingAcks => Rpc.RpcOptions.HighestMaxPendingAcks;
        public bool SendMultipleAcks { get => m_sendMultipleAcks; set => m_sendMultipleAcks = value; }
        /// <summary>
        /// Nullable; null is accepted and stored as is, while new instances start at
        /// DefaultCompressionLevel.
        /// </summary>
        public CompressionLevel? CompressionLevel { get => m_compressionLevel; set => m_compressionLevel = value; }
        public EncodingTypes EncodingType { get => m_encodingType; set => m_encodingType = value; }
        public bool BytesEnabled { get => m_bytesEnabled; set => m_bytesEnabled = value; }
        public bool FavorSynchronousOutbound { get => m_favorSynchronousOutbound; set => m_favorSynchronousOutbound = value; }
        public bool PassThroughKnownExceptions { get => m_passThroughKnownExceptions; set => m_passThroughKnownExceptions = value; }
        public bool DumpSerialization { get => m_dumpSerialization; set => m_dumpSerialization = value; }
        public TimeSpan ConnectTimeout { get => m_connectTimeout; set { if (value < LowestConnectTimeout) value = LowestConnectTimeout; if (value > HighestConnectTimeout) value = HighestConnectTimeout; m_connectTimeout = value; } }
        public static TimeSpan LowestConnectTimeout => RpcClient.LowestConnectTimeout;
        public static TimeSpan HighestConnectTimeout => RpcClient.HighestConnectTimeout;
        /// <summary>
        /// These three auto-properties take their static defaults at construction and accept any
        /// value without clamping.
        /// </summary>
        public bool UseDefaultWebProxy { get; set; } = DefaultUseDefaultWebProxy;
        public bool ShuffleBaseUris { get; set; } = DefaultShuffleBaseUris;
        public int MaxBaseUrisToConnectTo { get; set; } = DefaultMaxBaseUrisToConnectTo;
        /// <summary>
        /// Null by default, in which case StartClientAsync falls back to a
        /// FibonacciIntervalSequencer.
        /// </summary>
        public IIntervalSequencer CheckConnectionsIntervalSequencer { get => m_checkConnectionsIntervalSequencer; set => m_checkConnectionsIntervalSequencer = value; }
        /// <summary>
        /// Clamped between Constants.TimeSpanOneSecond and one hour.
        /// </summary>
        public TimeSpan MinReconnectInterval { get => m_minReconnectInterval; set { if (value < LowestMinReconnectInterval) value = LowestMinReconnectInterval; if (value > HighestMinReconnectInterval) value = HighestMinReconnectInterval; m_minReconnectInterval = value; } }
        public static TimeSpan LowestMinReconnectInterval => Constants.TimeSpanOneSecond;
        public static TimeSpan HighestMinReconnectInterval => TimeSpan.FromHours(1);
        /// <summary>
        /// Uses the send-timeout bounds rather than bounds of its own, so its range follows
        /// RpcClient's send-timeout limits.
        /// </summary>
        public TimeSpan CheckConnectionTimeout { get => m_checkConnectionTimeout; set { if (value < LowestSendTimeout) value = LowestSendTimeout; if (value > HighestSendTimeout) value = HighestSendTimeout; m_checkConnectionTimeout = value; } }
        /// <summary>
        /// Null unless assigned. The callback receives a string-to-Uri dictionary, a string and
        /// DynamicProperties, and returns a Uri.
        /// </summary>
        public Func<IReadOnlyDictionary<string, Uri>, string, DynamicProperties, Uri> GetRebalanceSuggestedServerUrl { get; set; }
        public Func<RpcOptions> RpcOptions { get; set; } = DefaultRpcOptions;
        /// <summary>
        /// Unclamped; StartClientAsync copies it straight onto the internal RPC client.
        /// </summary>
        public TimeSpan ClientKeepAliveInterval { get; set; } = RpcClient.DefaultClientKeepAliveInterval;

        /// <summary>
        /// Fields are initialized straight from the static defaults, bypassing the setters, so an
        /// out-of-range or unrounded static default is stored unchanged until a setter runs.
        /// </summary>
        TimeSpan m_sendTimeout = DefaultSendTimeout;
        int m_maxDispatchConcurrency = DefaultMaxDispatchConcurrency;
        TimeSpan m_maxDispatchThreadIdleTime = DefaultMaxDispatchThreadIdleTime;
        int m_maxMessageSize = DefaultMaxMessageSize;
        int m_maxBatchSize = DefaultMaxBatchSize;
        short m_maxPendingAcks = DefaultMaxPendingAcks;
        bool m_sendMultipleAcks = DefaultSendMultipleAcks;
        CompressionLevel? m_compressionLevel = DefaultCompressionLevel;
        EncodingTypes m_encodingType = DefaultEncodingType;
        bool m_bytesEnabled = Rpc.RpcOptions.DefaultBytesEnabled;
        bool m_favorSynchronousOutbound = DefaultFavorSynchronousOutbound;
        bool m_passThroughKnownExceptions = DefaultPassThroughKnownExceptions;
        bool m_dumpSerialization = DefaultDumpSerialization;
        TimeSpan m_connectTimeout = DefaultConnectTimeout;
        IIntervalSequencer m_checkConnectionsIntervalSequencer;
        TimeSpan m_minReconnectInterval = DefaultMinReconnectInterval;
        TimeSpan m_checkConnectionTimeout = DefaultCheckConnectionTimeout;
        /// <summary>
        /// The inspectors default to null; each is only held here and exposed through its property.
        /// </summary>
        IRpcRequestOutInspector m_requestOutInspector;
        IRpcRequestInInspector m_requestInInspector;
        IRpcReplyOutInspector m_replyOutInspector;
        IRpcReplyInInspector m_replyInInspector;

        public IRpcRequestOutInspector RequestOutInspector { get { return m_requestOutInspector; } set { m_requestOutInspector = value; } }
        public IRpcRequestInInspector RequestInInspector { get { return m_requestInInspector; } set { m_requestInInspector = value; } }
        public IRpcReplyOutInspector ReplyOutInspector { get { return m_replyOutInspector; } set { m_replyOutInspector = value; } }
        public IRpcReplyInInspector ReplyInInspector { get { return m_replyInInspector; } set { m_replyInInspector = value; } }
    }
}
