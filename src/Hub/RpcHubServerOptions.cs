using System;
using System.Collections.Generic;

using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Hub
{

    /// <summary>
    /// Server Hub Options
    /// </summary>
    public class RpcHubServerOptions : RpcHubClientOptions
    {
        // Generic
        public string[] Urls { get; set; }

        /// <summary>
        /// Zero is kept as a sentinel meaning "use the listener default" and is never clamped. Any
        /// other value is forced into the listener's allowed thread range.
        /// </summary>
        private int m_listenerThreads = 0;
        /// <summary>
        /// How many listener threads HttpListener should use.  A value of 0 means to use default.
        /// </summary>
        public int ListenerThreads
        {
            get { return m_listenerThreads; }
            set
            {
                // This check must come before the clamping. Otherwise zero would be raised to the
                // lowest thread count and the default could never be chosen.
                if (value != 0)
                {
                    if (value < WebSocketListenerBase.LowestListenerThreads)
                        value = WebSocketListenerBase.LowestListenerThreads;
                    if (value > WebSocketListenerBase.HighestListenerThreads)
                        value = WebSocketListenerBase.HighestListenerThreads;
                }
                m_listenerThreads = value;
            }
        }

        /// <summary>
        /// How frequently the server should check if the connections are still alive and send pings to clients needing pings.
        /// </summary>
        public TimeSpan ServerKeepAliveInterval { get; set; } = RpcServer.DefaultServerKeepAliveInterval;

        /// <summary>
        /// This starts from the static default as it is when the instance is built. Later changes
        /// to the static do not reach existing instances.
        /// </summary>
        private TimeSpan m_sequentialDisconnectInterval = DefaultSequentialDisconnectInterval;
        /// <summary>
        /// To avoid CPU pinning from many ReplaceNonacceptingConnection replies that start at once, each connection's reply
        /// will wait an additional (this interval).  Each one does additional wait intervals for the preceding ones.  Negative values become zero.
        /// </summary>
        public TimeSpan SequentialDisconnectInterval
        {
            get { return m_sequentialDisconnectInterval; }
            set
            {
                // Zero and negative values both store zero, so there is no extra per-connection
                // spacing. With the 10 ms default, the fourth reply waits 40 ms counting the three
                // before it.
                if (value <= TimeSpan.Zero)
                    value = TimeSpan.Zero;
                m_sequentialDisconnectInterval = value;
            }
        }

        /// <summary>
        /// How soon the client's other connections can be replaced after the first one does.  One second is the minimum.
        /// </summary>
        public static TimeSpan LowestMinConnectionReplacedInterval { get { return Constants.TimeSpanOneSecond; } }
        public static TimeSpan HighestMinConnectionReplacedInterval { get { return TimeSpan.FromHours(1); } }
        /// <summary>
        /// This starts from the static default, which is not clamped itself. The range below
        /// applies only through the setter.
        /// </summary>
        private TimeSpan m_minConnectionReplacedInterval = DefaultMinConnectionReplacedInterval;
        public TimeSpan MinConnectionReplacedInterval
        {
            get { return m_minConnectionReplacedInterval; }
            set
            {
                // Values are clamped, never rejected. For example, 200 ms becomes one second and
                // two hours becomes one hour.
                if (value < LowestMinConnectionReplacedInterval)
                    value = LowestMinConnectionReplacedInterval;
                if (value > HighestMinConnectionReplacedInterval)
                    value = HighestMinConnectionReplacedInterval;

                m_minConnectionReplacedInterval = value;
            }
        }

        /// <summary>
        /// How soon a replaced connection will accept replacing connections from the same server and client after it has done one
        /// </summary>
        public static TimeSpan LowestConnectionReplaceRejectDelay { get { return TimeSpan.Zero; } }
        public static TimeSpan HighestConnectionReplaceRejectDelay { get { return TimeSpan.FromHours(1); } }
        /// <summary>
        /// This starts from the static default as it is at construction. Only the setter enforces
        /// the zero-to-one-hour range.
        /// </summary>
        private TimeSpan m_connectionReplaceRejectDelay = DefaultConnectionReplaceRejectDelay;
        public TimeSpan ConnectionReplaceRejectDelay
        {
            get { return m_connectionReplaceRejectDelay; }
            set
            {
                // Negative values become zero and anything over an hour becomes one hour.
                if (value < LowestConnectionReplaceRejectDelay)
                    value = LowestConnectionReplaceRejectDelay;
                if (value > HighestConnectionReplaceRejectDelay)
                    value = HighestConnectionReplaceRejectDelay;

                m_connectionReplaceRejectDelay = value;
            }
        }

        /// <summary>
        /// How often the server should rebalance connections between server groups.
        /// </summary>
        public static TimeSpan MinRebalanceInterval { get { return TimeSpan.FromSeconds(59); } }

        /// <summary>
        /// The interval starts at the minimum rather than at a separate default.
        /// </summary>
        private TimeSpan m_rebalanceInterval = MinRebalanceInterval;
        public TimeSpan RebalanceInterval
        {
            get { return m_rebalanceInterval; }
            set
            {
                // Anything at or below 59 seconds stores 59 seconds. For example, 30 seconds
                // becomes 59 seconds, while 2 minutes is kept.
                if (value <= MinRebalanceInterval)
                    value = MinRebalanceInterval;
                m_rebalanceInterval = value;
            }
        }

        /// <summary>
        /// By default there is one group named "All" whose predicate accepts every connection.
        /// Changing this static affects only options built afterwards.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, Func<RpcHubConnection, bool>>> DefaultRebalanceGroups { get; set; } = new[] {
                new KeyValuePair<string, Func<RpcHubConnection, bool>>("All", c => true)
        };
        /// <summary>
        /// Every new instance gets the same enumerable object as the static default, not a copy of
        /// it.
        /// </summary>
        private IEnumerable<KeyValuePair<string, Func<RpcHubConnection, bool>>> m_rebalanceGroups = DefaultRebalanceGroups;
        /// <summary>
        /// How to calculate quorums for rebalance and which connections are in which groups.  All legacy connections are in every group.
        /// Note that group names can be any positive length string
        /// </summary>
        public IEnumerable<KeyValuePair<string, Func<RpcHubConnection, bool>>> RebalanceGroups
        {
            get { return m_rebalanceGroups; }
            // The setter does no validation, so null and empty group lists are stored as given.
            set { m_rebalanceGroups = value; }
        }

        /// <summary>
        /// A function to specify additional dynamic properties of a newly created Rebalance request
        /// </summary>
        public Func<RpcHubConnection, RpcHubConnection, DynamicProperties> GetRebalanceRequestProperties { get; set; } = null;

        /// <summary>
        /// The skew thresholds default from 10 seconds for verbose up through 30 seconds, 1 minute
        /// and 3 minutes to 5 minutes for failure. Each property reads and writes its own
        /// like-named field.
        /// </summary>
        internal TimeSpan m_timeSkewFailure = TimeSpan.FromMinutes(5);
        /// <summary>
        /// None of the skew setters check that the thresholds stay in ascending order or are
        /// non-negative.
        /// </summary>
        public TimeSpan TimeSkewVerbose
        {
            get { return m_timeSkewVerbose; }
            set { m_timeSkewVerbose = value; }
        }

        internal TimeSpan m_timeSkewError = TimeSpan.FromMinutes(3);
        public TimeSpan TimeSkewInformation
        {
            get { return m_timeSkewInformation; }
            set { m_timeSkewInformation = value; }
        }

        internal TimeSpan m_timeSkewWarning = TimeSpan.FromMinutes(1);
        public TimeSpan TimeSkewWarning
        {
            get { return m_timeSkewWarning; }
            set { m_timeSkewWarning = value; }
        }

        internal TimeSpan m_timeSkewInformation = TimeSpan.FromSeconds(30);
        public TimeSpan TimeSkewError
        {
            get { return m_timeSkewError; }
            set { m_timeSkewError = value; }
        }

        internal TimeSpan m_timeSkewVerbose = TimeSpan.FromSeconds(10);
        public TimeSpan TimeSkewFailure
        {
            get { return m_timeSkewFailure; }
            set { m_timeSkewFailure = value; }
        }
        /// <summary>
        /// These statics are read by the field initializers above, so they must be set before an
        /// instance is constructed to take effect on it.
        /// </summary>
        public static TimeSpan DefaultSequentialDisconnectInterval { get; set; } = TimeSpan.FromMilliseconds(10);
        public static TimeSpan DefaultMinConnectionReplacedInterval { get; set; } = TimeSpan.FromSeconds(15);
        public static TimeSpan DefaultConnectionReplaceRejectDelay { get; set; } = TimeSpan.FromSeconds(15);

        /// <summary>
        /// By default, new options created will use specified values.  Note that code calling this will frequently want to set Urls value.
        /// </summary>
        public static Func<RpcHubServerOptions> DefaultRpcHubServerOptions { get; set; } = () => new RpcHubServerOptions();

        public RpcHubServerOptions() { }
        /// <summary>
        /// The array is stored by reference and not checked for null or empty.
        /// </summary>
        public RpcHubServerOptions(string[] urls)
        {
            Urls = urls;
        }
    }
}
