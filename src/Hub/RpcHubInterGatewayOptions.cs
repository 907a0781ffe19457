using System;
using System.Collections.Generic;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// RpcHubInterGateway configuration parameters.
    /// </summary>
    public class RpcHubInterGatewayOptions : RpcHubServerOptions
    {
        /// <summary>
        /// Strings get disabled on inter-gateway operations, so without bytes the only remaining
        /// payload form would be objects; removing this line leaves raw byte messages without a
        /// path.
        /// </summary>
        public RpcHubInterGatewayOptions()
        {
            // this is mandatory since inter-gateway messages CAN be either raw bytes or deserialized objects.
            // on inter-gateway operations, the RpcHub will disable strings so the other option will be either objects or bytes.
            BytesEnabled = true;
        }

        /// <summary>
        /// Gets or sets whether <see cref="IRpcClientConnection"/> objects belonging to remote <see cref="IRpcHub"/>s
        /// will be visible in the <see cref="IRpcClient.Connections"/> list.
        /// </summary>
        public bool VirtualsEnabled
        {
            get { return m_virtualsEnabled; }
            set { m_virtualsEnabled = value; }
        }
        /// <summary>
        /// The initializer reads the static default when each instance is built, so changing
        /// DefaultVirtualsEnabled affects only options created afterwards.
        /// </summary>
        private bool m_virtualsEnabled = DefaultVirtualsEnabled;


        /// <summary>
        /// Gets or sets whether connections in nodes added to the server will wait until the first session run completes
        /// before connecting to them (default), or the connections will be established without waiting.
        /// </summary>
        public bool WaitForFirstClientRun { get; set; } = true;

        /// <summary>
        /// Gets or sets a filter which indicates which connection properties are sent to gateways upon connection.
        /// </summary>
        public Predicate<KeyValuePair<string,object>> ConnectionPropertiesPropagationFilter { get; set; }

        /// <summary>
        /// Gets or sets whether the mesh monitoring feature is enabled. The monitoring feature checks every so often
        /// that all connections between the gateways are established.
        /// </summary>
        public bool MeshMonitorEnabled { get; set; }


        /// <summary>
        /// Gets the default value to initialize <see cref="MeshMonitorInitialDelay"/>.
        /// </summary>
        public static TimeSpan DefaultMeshMonitorInitialDelay => TimeSpan.FromMinutes(5);

        /// <summary>
        /// The lowest value that <see cref="MeshMonitorInitialDelay"/> can be set to.
        /// </summary>
        public static TimeSpan LowestMeshMonitorInitialDelay => Constants.TimeSpanOneSecond;

        /// <summary>
        /// The highest value that <see cref="MeshMonitorInitialDelay"/> can be set to.
        /// </summary>
        public static TimeSpan HighestMeshMonitorInitialDelay => TimeSpan.FromHours(4);

        /// <summary>
        /// Gets or sets the delay before starting the mesh monitoring cycle once the <see cref="RpcHub"/> starts.
        /// </summary>
        public TimeSpan MeshMonitorInitialDelay
        {
            get => m_meshmonitorInitialDelay;
            set
            {
                // Values below the floor are raised rather than rejected, so zero or a negative
                // span becomes one second and the setter never throws.
                if (value < LowestMeshMonitorInitialDelay)
                {
                    value = LowestMeshMonitorInitialDelay;
                }
                // Values above the ceiling are lowered the same way, so assigning six hours here
                // stores four hours.
                if (value > HighestMeshMonitorInitialDelay)
                {
                    value = HighestMeshMonitorInitialDelay;
                }
                // The field only ever holds a value between one second and four hours, inclusive.
                m_meshmonitorInitialDelay = value;
            }
        }
        /// <summary>
        /// The field starts at the default directly, without going through the setter, so the
        /// default must stay inside the clamp range by hand.
        /// </summary>
        private TimeSpan m_meshmonitorInitialDelay = DefaultMeshMonitorInitialDelay;


        /// <summary>
        /// Gets the default value to initialize <see cref="MeshMonitorNodeAddedDelay"/>.
        /// </summary>
        public static TimeSpan DefaultMeshMonitorNodeAddedDelay => TimeSpan.FromMinutes(1);

        /// <summary>
        /// The lowest value for <see cref="MeshMonitorNodeAddedDelay"/>.
        /// </summary>
        public static TimeSpan LowestMeshMonitorNodeAddedDelay => Constants.TimeSpanOneSecond;

        /// <summary>
        /// The highest value for <see cref="MeshMonitorNodeAddedDelay"/>.
        /// </summary>
        public static TimeSpan HighestMeshMonitorNodeAddedDelay => TimeSpan.FromHours(1);

        /// <summary>
        /// Gets or sets a delay after a node (Gateway) has been added that gives the mesh monitoring cycle a chance to run
        /// and replace what seem temporary network issues preventing a connection to a gateway.
        /// </summary>
        public TimeSpan MeshMonitorNodeAddedDelay
        {
            get => m_meshmonitorNodeAddedDelay;
            set
            {
                // Same clamp pattern as the initial delay, but the ceiling here is one hour
                // instead of four.
                if (value < LowestMeshMonitorNodeAddedDelay)
                {
                    value = LowestMeshMonitorNodeAddedDelay;
                }
                if (value > HighestMeshMonitorNodeAddedDelay)
                {
                    value = HighestMeshMonitorNodeAddedDelay;
                }
                // The stored value stays between one second and one hour; zero becomes one second.
                m_meshmonitorNodeAddedDelay = value;
            }
        }
        /// <summary>
        /// The default of one minute must stay within the one second to one hour range, because the
        /// initializer does not clamp.
        /// </summary>
        private TimeSpan m_meshmonitorNodeAddedDelay = DefaultMeshMonitorNodeAddedDelay;


        /// <summary>
        /// Gets the default value to initialize <see cref="MeshMonitorNodeRemovedDelay"/>.
        /// </summary>
        public static TimeSpan DefaultMeshMonitorNodeRemovedDelay => TimeSpan.FromMinutes(1);

        /// <summary>
        /// The lowest value for <see cref="MeshMonitorNodeRemovedDelay"/>.
        /// </summary>
        public static TimeSpan LowestMeshMonitorNodeRemovedDelay => Constants.TimeSpanOneSecond;

        /// <summary>
        /// The highest value for <see cref="MeshMonitorNodeRemovedDelay"/>.
        /// </summary>
        public static TimeSpan HighestMeshMonitorNodeRemovedDelay => TimeSpan.FromHours(4);

        /// <summary>
        /// Gets or sets a delay after a node (Gateway) has been removed that gives the mesh monitoring cycle a chance to run
        /// and replace what inbounds to the removed node with new inbounds to other nodes.
        /// </summary>
        public TimeSpan MeshMonitorNodeRemovedDelay
        {
            get => m_meshmonitorNodeRemovedDelay;
            set
            {
                // Out-of-range values are clamped, never rejected; the range is one second to four
                // hours.
                if (value < LowestMeshMonitorNodeRemovedDelay)
                {
                    value = LowestMeshMonitorNodeRemovedDelay;
                }
                if (value > HighestMeshMonitorNodeRemovedDelay)
                {
                    value = HighestMeshMonitorNodeRemovedDelay;
                }
                m_meshmonitorNodeRemovedDelay = value;
            }
        }
        /// <summary>
        /// The default of one minute skips the clamp, so it must stay in range by hand.
        /// </summary>
        private TimeSpan m_meshmonitorNodeRemovedDelay = DefaultMeshMonitorNodeRemovedDelay;


        /// <summary>
        /// Gets the default value to initialize <see cref="MeshMonitorMaxPostponement"/>.
        /// </summary>
        public static TimeSpan DefaultMeshMonitorMaxPostponement => TimeSpan.FromMinutes(10);

        /// <summary>
        /// The lowest value for <see cref="MeshMonitorMaxPostponement"/>.
        /// </summary>
        public static TimeSpan LowestMeshMonitorMaxPostponement => TimeSpan.FromMinutes(1);

        /// <summary>
        /// The highest value for <see cref="MeshMonitorMaxPostponement"/>.
        /// </summary>
        public static TimeSpan HighestMeshMonitorMaxPostponement => TimeSpan.FromHours(8);

        /// <summary>
        /// Gets or sets a time boundary (since the notification of one or more nodes) maximum delay
        /// due to constant addition/removal of nodes in the server nodes list.
        /// </summary>
        public TimeSpan MeshMonitorMaxPostponement
        {
            get => m_meshmonitorMaxPostponement;
            set
            {
                // The floor here is one minute, not one second, so assigning thirty seconds stores
                // one minute.
                if (value < LowestMeshMonitorMaxPostponement)
                {
                    value = LowestMeshMonitorMaxPostponement;
                }
                if (value > HighestMeshMonitorMaxPostponement)
                {
                    value = HighestMeshMonitorMaxPostponement;
                }
                // The stored value stays between one minute and eight hours.
                m_meshmonitorMaxPostponement = value;
            }
        }
        /// <summary>
        /// The default of ten minutes must stay within the one minute to eight hour range.
        /// </summary>
        private TimeSpan m_meshmonitorMaxPostponement = DefaultMeshMonitorMaxPostponement;


        /// <summary>
        /// Gets or sets the default value for a <see cref="RpcHubInterGatewayOptions"/> delegate.
        /// </summary>
        public static Func<RpcHubInterGatewayOptions> DefaultRpcHubInterGatewayOptions 
        { 
            get;
            set;
        } = () => new RpcHubInterGatewayOptions();

        /// <summary>
        /// Gets the default value for <see cref="VirtualsEnabled"/> when creating new configurations.
        /// The default is true.
        /// </summary>
        public static bool DefaultVirtualsEnabled { get; set; } = true;
    }
}
