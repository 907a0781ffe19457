/*
 * Holds the hub client's state: connections kept both as an array and as a host-id dictionary, the
 * RPC options and client, the events, the protocol header names and the built-in service ids. The
 * constructor seeds the RPC options with a bytes service, the hub server proxy, the hub client
 * service and the accept-data known type. Later configuration can extend or swap these options.
 * Properties are thin accessors over the fields, and ToString renders the name, host id, reference
 * count and connection count for tracing.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Net;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Hub;

// RpcHubClient ***************************************************************

public partial class RpcHubClient : IDisposable, IAsyncDisposable, IHaveRpcRequestReplyInspectors, IHaveRpcInspectorsCallerSide, IHaveRpcRequestOutInspector, IHaveRpcReplyInInspector, IHaveRpcInspectorsDispatchSide, IHaveRpcRequestInInspector, IHaveRpcReplyOutInspector
{
    // Fields
    internal readonly ConcurrentDictionary<string, RpcHubConnection> m_connectionsByHostId;
    internal long m_connectionsRevision;
    private int m_slot;
    internal readonly string m_instanceName;
    internal string m_hostId;
    private static Random s_rng;
    internal SequencedTimer m_sequencedTimer;
    internal long m_sequencedTimerRun;
    private bool m_lastRunHadFailures;
    internal RpcOptions m_rpcOptions;
    internal RpcClient m_rpcClient;
    protected RpcHubGetUrisToConnectTo m_getUrisToConnectToAsync;
    private RpcHubUriInfo m_suggestedServer;
    private IReadOnlyDictionary<string, Uri> m_serversList;
    private long m_serversListRevision;
    private long m_serversListRevisionToFetch;
    private bool m_isGatewayClient;
    private IWebProxy m_defaultWebProxy;
    internal RpcHubClientOptions m_clientOptions;
    private MovingAverage m_connectedClients;
    private RpcHubConnection m_gatewayConnection;
    private RpcHubConnection m_callBalancingConnection;
    private object m_tag;
    /// <summary>
    /// Starts at 1 rather than 0, so a freshly built instance reports RefCount 1 in ToString.
    /// </summary>
    private int m_refCount = 1;
    private int m_connectSequence = -1;

    /// <summary>
    /// The setter is protected, so outside code can read the options object but cannot replace it.
    /// </summary>
    public RpcHubClientOptions Options { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_clientOptions; [MethodImpl(MethodImplOptions.AggressiveInlining)] protected set => m_clientOptions = value; }
    public static Version RpcHubVersion { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => s_rpcHubVersion; }

    public string InstanceName { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_instanceName; }
    /// <summary>
    /// Null is stored as the empty string, which ToString relies on when it reads m_tcms.Length.
    /// The value is also pushed to m_rpcClient when one exists, so the two stay the same. For
    /// example, Tcms = null leaves m_tcms empty, and ToString then builds its own metadata.
    /// </summary>
    public string Tcms { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_tcms; [MethodImpl(MethodImplOptions.AggressiveInlining)] set { m_tcms = value ?? String.Empty; if (m_rpcClient != null) m_rpcClient.Tcms = m_tcms; } }

    public RpcOptions RpcOptions { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_rpcOptions; }

    public object Tag { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_tag; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => m_tag = value; }

    // Connections
    internal RpcHubConnection[] m_connections = Array.Empty<RpcHubConnection>();
    public IReadOnlyDictionary<string, RpcHubConnection> Connections { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new ReadOnlyDictionary<string, RpcHubConnection>(m_connectionsByHostId); } // A new read-only view each read, so Keys and Values are current.
    /// <summary>
    /// Counts the m_connections array, not the host-id dictionary behind Connections.
    /// </summary>
    public int ConnectionsCount { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_connections.Length; }

    // Events
    public event EventHandler<RpcHubBytesReceivedEventArgs>? BytesReceived;
    public event AsyncEventHandler<RpcHubClientConnectingEventArgs>? ClientConnectingAsync;
    public event AsyncEventHandler<RpcHubClientConnectingFailedEventArgs>? ClientConnectingFailedAsync;
    public event AsyncEventHandler<RpcHubClientConnectionAcceptedEventArgs>? ClientConnectionAcceptedAsync;
    public event AsyncEventHandler<RpcHubClientConnectedEventArgs>? ClientConnectedAsync;
    public event AsyncEventHandler<RpcHubClientDisconnectedEventArgs>? ClientDisconnectedAsync;
    public event AsyncEventHandler<RpcHubClientPropertiesReceivedEventArgs>? ClientPropertiesReceivedAsync;
    public event AsyncEventHandler<RpcHubClientPreDisconnectEventArgs>? ClientPreDisconnectAsync;
    public event AsyncEventHandler<RpcHubServersListReceivedEventArgs>? ServersListReceivedAsync;
    public event EventHandler<RpcHubVirtualConnectionsAddedEventArgs>? VirtualConnectionsAdded;
    public event EventHandler<RpcHubVirtualConnectionsRemovedEventArgs>? VirtualConnectionsRemoved;
    public bool RemoveVirtualConnectionOnFailedCall { get; set; } = false;

    // Locks
    internal readonly object ThisLock = new();

    public string HostId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_hostId; }
    protected string m_tcms;

    public bool IsGatewayClient { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_isGatewayClient; }
    public IWebProxy DefaultWebProxy { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_defaultWebProxy; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => m_defaultWebProxy = value; }
    public int AverageConnectedClients { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_connectedClients.Average; }
    public RpcHubConnection GatewayConnection { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_gatewayConnection; }
    public RpcHubConnection CallBalancingConnection { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_callBalancingConnection; }
    protected RpcClient RpcClient { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_rpcClient; }

    // Dispose
    private Task<bool> m_internalStopAsyncTask = Task.FromResult(false);
    private bool m_isDisposed = false;

    #region Constants

    /// <summary>
    /// These header names are protected constants, so derived clients share the exact spellings.
    /// Constant values are compiled into the code that uses them, so changing one requires that
    /// code to be rebuilt.
    /// </summary>
    protected const string RpcHubVersionHeaderKey = "X-RpcHub-Version";
    protected const string HostIdHeaderKey = "X-RpcHub-HostId";
    protected const string GatewayClientHeaderKey = "X-RpcHub-GatewayClient";
    protected const string ConnectSequenceHeaderKey = "X-RpcHub-ConnectSequence";
    protected const string ConnectTimeHeaderKey = "X-RpcHub-ConnectTime";

    // RpcService.ServiceId's
    internal const string RpcHubClientServiceId = "*IRpcHubClient";
    /// <summary>
    /// Every service id here starts with '*', the prefix that ClearServices and ClearProxies keep,
    /// so the hub's own proxies and services survive those calls.
    /// </summary>
    internal const string RpcHubServerServiceId = "*IRpcHubServer";

    internal const string RpcInterGatewayServiceId = "*IRpcInterGateway";
    internal const string RpcGatewayClientServiceId = "*IRpcGatewayClient";
    internal const string RpcGatewayServerServiceId = "*IRpcGatewayServer";

    internal const string GatewayClientPropertyName = "*GatewayClient";

    #endregion

    // RpcHubClient *********************
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected RpcHubClient(string instanceName)
    {
        // store the name
        m_instanceName = instanceName;
        // A non-empty name produces trace metadata from the runtime type name and the instance
        // name, so a derived class contributes its own type name. For example, name 'Main' on a
        // plain RpcHubClient pairs 'RpcHubClient' with 'Main'. A null or empty name leaves m_tcms
        // empty.
        if (!String.IsNullOrEmpty(m_instanceName))
            m_tcms = new TC().Add(GetType().Name, m_instanceName, true).ToMetadata();
        else
            m_tcms = String.Empty;
        
        // connections
        m_connectionsByHostId = new ConcurrentDictionary<string, RpcHubConnection>(StringComparer.Ordinal);

        // rpc options
        m_rpcOptions = new RpcOptions() { m_bytesService = new RpcBytesService<RpcHubBytesTarget>() };
        // These registrations and the bytes service set above are copied over when SetRpcOptions
        // swaps in caller-supplied RpcOptions. Their '*' ids keep them through ClearProxies and
        // ClearServices.
        m_rpcOptions.AddProxies(new RpcProxy<IRpcHubServer> { m_serviceId = RpcHubServerServiceId });
        m_rpcOptions.AddServices(new RpcService<IRpcHubClient,RpcHubClientTarget>() { m_serviceId = RpcHubClientServiceId });
        // The server's accept data travels in RpcConnectReply.AcceptData, an object field, so the
        // encoders must know its type.
        m_rpcOptions.AddEncoderKnownTypes(typeof(RpcHubAcceptData)).AddDecoderKnownTypes(typeof(RpcHubAcceptData));
    }

    /// <summary>
    /// Produces one of two formats. When trace metadata is present, it appends RefCount and
    /// Connections to that metadata. Otherwise it builds fresh metadata, adding InstanceName and
    /// HostId only when they are non-empty. Counts use the invariant culture, so a new unnamed
    /// client with no host id reports just RefCount 1 and Connections 0.
    /// </summary>
    public override string ToString()
    {
        if (m_tcms.Length > 0)
            return ThreadStaticStringBuilder.Acquire(m_tcms).Append(", RefCount=").Append(m_refCount.ToString(CultureInfo.InvariantCulture)).Append(", Connections=").Append(m_connections.Length.ToString(CultureInfo.InvariantCulture)).ReleaseToString();
        
        TC tc = new();
        if (!String.IsNullOrEmpty(m_instanceName))
            tc.Add("InstanceName", m_instanceName, true);
        if (!String.IsNullOrEmpty(m_hostId))
            tc.Add("HostId", m_hostId, true);
        tc.Add("RefCount", m_refCount.ToString(CultureInfo.InvariantCulture), true);
        tc.Add("Connections", m_connections.Length.ToString(CultureInfo.InvariantCulture), true);
        return tc.ToMetadata();
    }
}
