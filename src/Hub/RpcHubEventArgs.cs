/*
 * Event argument types raised by an RPC hub as connections are accepted, connected, disconnected
 * or about to disconnect, as properties and server lists are exchanged, as raw bytes arrive, as
 * virtual connections come and go, and as the inter-gateway mesh changes. The accept-stage
 * arguments wrap the lower-level RPC accept arguments, forwarding context, acceptance state,
 * rejection and connection id to them, while holding hub-level values that handlers may change.
 * The connected-stage arguments then wrap that same accept instance and expose its values
 * read-only, so whatever accept handlers left in place is what connected handlers see. Revision
 * numbers travel with connect, disconnect, server-list and virtual-connection events.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;

#endregion

namespace Obrotro.Networking.WebSocket.Hub;

public sealed class RpcHubClientPreDisconnectEventArgs : EventArgs
{
    public RpcHubClientPreDisconnectEventArgs(RpcHubConnection rpcHubConnection,
        DynamicProperties properties)
    {
        Connection = rpcHubConnection;
        Properties = properties;
    }

    public RpcHubConnection Connection { get; }
    public DynamicProperties Properties { get; }
}

/// <summary>
/// Hub-level accept arguments; unlike the other types here it is not sealed, and most of its hub
/// values are settable so accept handlers can adjust them before the connection is established.
/// </summary>
public class RpcHubServerAcceptConnectionEventArgs : EventArgs
{
    /// <summary>
    /// Context, IsAccepted, Reject and ConnectionId all read or write this wrapped instance, so
    /// their state lives there rather than in this object.
    /// </summary>
    private readonly RpcServerAcceptConnectionEventArgs m_rpcAcceptConnectionEventArgs;
    private string m_hostId;
    private Uri m_requestUri;

    internal RpcHubServerAcceptConnectionEventArgs(RpcServerAcceptConnectionEventArgs rpcServerAcceptConnectionEventArgs, Version rpcHubVersion,
        string hostId,
        Uri requestUri, bool isGatewayClient, int connectSequence, DateTime connectTime, TimeSpan timeSkew)
    {
        m_rpcAcceptConnectionEventArgs = rpcServerAcceptConnectionEventArgs;
        RpcHubVersion = rpcHubVersion;
        m_hostId = hostId;
        m_requestUri = requestUri;
        // Assigned through the private setter rather than stored, so a true value creates both
        // property bags when they are null and writes the "*GatewayClient" flag into each; a false
        // value leaves null bags null.
        IsGatewayClient = isGatewayClient;
        ConnectSequence = connectSequence;
        ConnectTime = connectTime;
        TimeSkew = timeSkew;
    }

    public IHttpListenerContext Context => m_rpcAcceptConnectionEventArgs.Context;

    public bool IsAccepted => m_rpcAcceptConnectionEventArgs.IsAccepted;
    
    public void Reject(int statusCode, string statusDescription)
    {
        // Rejection is recorded only on the wrapped arguments, and IsAccepted reads its result
        // back from there.
        m_rpcAcceptConnectionEventArgs.Reject(statusCode, statusDescription);
    }

    public string ConnectionId
    {
        get => m_rpcAcceptConnectionEventArgs.ConnectionId;
        // Writes go straight through to the wrapped arguments, so the id stays in one place.
        private set => m_rpcAcceptConnectionEventArgs.ConnectionId = value;
    }

    public object? AcceptData { get; private set; }

    /// <summary>
    /// Only stores the payload, which RpcHubServerConnectedEventArgs later exposes as AcceptData;
    /// it does not touch the wrapped arguments or IsAccepted.
    /// </summary>
    public void Accept(object acceptData)
    {
        AcceptData = acceptData;
    }
    
    public Version RpcHubVersion { get; }

    public string HostId { get => m_hostId; set => m_hostId = value; }
    
    public Uri RequestUri { get => m_requestUri; set => m_requestUri = value; }

    public bool IsGatewayClient
    {
        // Reads the flag from the client bag only; a null bag or a missing key yields false.
        get => ClientConnectionProperties?.GetValueOrDefault("*GatewayClient", false, true) ?? false;
        private set
        {
            if (value)
            {
                if (ClientConnectionProperties == null)
                {
                    ClientConnectionProperties = new DynamicProperties();
                }

                ClientConnectionProperties["*GatewayClient"] = true;
                if (ServerConnectionProperties == null)
                {
                    ServerConnectionProperties = new DynamicProperties();
                }
                ServerConnectionProperties["*GatewayClient"] = true;

            }
            else
            {
                // Clearing removes only the flag key, leaving both bags and their other entries in
                // place.
                ClientConnectionProperties?.Remove("*GatewayClient");
                ServerConnectionProperties?.Remove("*GatewayClient");
            }
        }
    }

    /// <summary>
    /// Kept as an int here, while the connected arguments expose it widened to long.
    /// </summary>
    public int ConnectSequence { get; set; }

    public DateTime ConnectTime { get; set; }

    public DynamicProperties? ServerConnectionProperties { get; set; }

    /// <summary>
    /// Replacing this bag after construction also replaces the source of IsGatewayClient, so a new
    /// bag without the "*GatewayClient" key makes that property report false.
    /// </summary>
    public DynamicProperties? ClientConnectionProperties { get; set; }
    
    public DynamicProperties? AcceptProperties { get; set; }

    /// <summary>
    /// The time difference between the client and server in measured immidately after the successful completion of the TCP handshake.
    /// The time difference is calculated as client time minus server time.
    /// </summary>
    public TimeSpan TimeSkew { get; set; }
}

/// <summary>
/// Apart from the connection, revision and replaced id, every value is read live from the accept
/// arguments on each access rather than copied at construction.
/// </summary>
public sealed class RpcHubServerConnectedEventArgs : EventArgs
{
    private readonly RpcHubServerAcceptConnectionEventArgs m_rpcHubServerAcceptConnectionEventArgs;

    internal RpcHubServerConnectedEventArgs(RpcHubConnection rpcHubConnection,
        RpcHubServerAcceptConnectionEventArgs rpcHubServerAcceptConnectionEventArgs,
        long connectionsRevision, string replacedConnectionId)
    {
        Connection = rpcHubConnection;
        m_rpcHubServerAcceptConnectionEventArgs = rpcHubServerAcceptConnectionEventArgs;
        ConnectionsRevision = connectionsRevision;
        Replaces = replacedConnectionId;
    }

    public RpcHubConnection Connection { get; }

    public object? AcceptData => m_rpcHubServerAcceptConnectionEventArgs.AcceptData;

    public string HostId => m_rpcHubServerAcceptConnectionEventArgs.HostId;

    public Uri? RequestUri => m_rpcHubServerAcceptConnectionEventArgs.RequestUri;

    public bool IsGatewayClient => m_rpcHubServerAcceptConnectionEventArgs.IsGatewayClient;

    public long ConnectSequence => m_rpcHubServerAcceptConnectionEventArgs.ConnectSequence;

    public DateTime ConnectTime => m_rpcHubServerAcceptConnectionEventArgs.ConnectTime;

    public DynamicProperties? ServerConnectionProperties => m_rpcHubServerAcceptConnectionEventArgs.ServerConnectionProperties;

    public DynamicProperties? ClientConnectionProperties => m_rpcHubServerAcceptConnectionEventArgs.ClientConnectionProperties;

    public DynamicProperties? AcceptProperties => m_rpcHubServerAcceptConnectionEventArgs.AcceptProperties;

    /// <summary>
    /// Revision of the hub's connection set that accompanies this connect, paired with the one
    /// carried by the disconnected arguments.
    /// </summary>
    public long ConnectionsRevision { get; }

    /// <summary>
    /// Is non null when this is a reconnect to a server. The provided value is the connection_id of the replaced connection.
    /// </summary>
    public string? Replaces { get; }
}

/// <summary>
/// Carries why a connection ended, the close description, any caught exception, and the id of the
/// connection that replaced it, which may be null.
/// </summary>
public sealed class RpcHubServerDisconnectedEventArgs : EventArgs
{
    internal RpcHubServerDisconnectedEventArgs(RpcHubConnection rpcHubConnection, long connectionsRevision, DisconnectedReason reason, string closeStatusDescription,
        Exception? exceptionCaught, string? replacedBy)
    {
        Connection = rpcHubConnection;
        ConnectionsRevision = connectionsRevision;
        Reason = reason;
        CloseStatusDescription = closeStatusDescription;
        ExceptionCaught = exceptionCaught;
        ReplacedBy = replacedBy;
    }

    public RpcHubConnection Connection { get; }
    public long ConnectionsRevision { get; }
    public DisconnectedReason Reason { get; }
    public string CloseStatusDescription { get; }
    public Exception? ExceptionCaught { get; }

    public string? ReplacedBy { get; }
}

public sealed class RpcHubServerPropertiesReceivedEventArgs : EventArgs
{
    private DynamicProperties? m_response;

    public RpcHubServerPropertiesReceivedEventArgs(RpcHubConnection rpcHubConnection,
        DynamicProperties properties, PropertiesReceivedScenario scenario, bool isOneWay)
    {
        Connection = rpcHubConnection;
        Properties = properties;
        Scenario = scenario;
        IsOneWay = isOneWay;
    }

    public RpcHubConnection Connection { get; }
    public DynamicProperties Properties { get; }
    public PropertiesReceivedScenario Scenario { get; }

    public bool IsOneWay { get; }

    /// <summary>
    /// Holds the reply to send back for the received properties; it stays null unless a handler
    /// sets it.
    /// </summary>
    public DynamicProperties? Response
    {
        get => m_response;
        set
        {
            // One-way deliveries have no caller waiting, so any assignment, including null, is
            // refused with an exception.
            if (IsOneWay)
            {
                throw new InvalidOperationException($"Responses cannot be sent back to the caller when {nameof(IsOneWay)} == true.");
            }
            m_response = value;
        }
    }
}
    
/// <summary>
/// Handlers answer the query by filling ServersList and NewRevision; CurrentRevision is the value
/// supplied when the query was raised, and ServersList starts unset.
/// </summary>
public sealed class RpcHubQueryServersListEventArgs : EventArgs
{
    public RpcHubQueryServersListEventArgs(RpcHubConnection rpcHubConnection, long currentRevision)
    {
        Connection = rpcHubConnection;
        CurrentRevision = currentRevision;
    }

    public RpcHubConnection Connection { get; }

    public long CurrentRevision { get; }

    public long NewRevision { get; set; }

    public IReadOnlyDictionary<string, Uri> ServersList { get; set; }
}
    
/// <summary>
/// Delivers a server list and its revision once received, with both fixed at construction.
/// </summary>
public sealed class RpcHubServersListReceivedEventArgs : EventArgs
{
    public RpcHubServersListReceivedEventArgs(RpcHubConnection rpcHubConnection, IReadOnlyDictionary<string, Uri> serversList, long newRevision)
    {
        Connection = rpcHubConnection;
        ServersList = serversList;
        NewRevision = newRevision;
    }

    public RpcHubConnection Connection { get; }
    
    public long NewRevision { get; }

    public IReadOnlyDictionary<string, Uri> ServersList { get; }
}

/// <summary>
/// Wraps the received payload stream; both helpers read from the stream's current position onward.
/// </summary>
public sealed class RpcHubBytesReceivedEventArgs : EventArgs
{
    internal RpcHubBytesReceivedEventArgs(RpcHubConnection rpcHubConnection, Stream bytes)
    {
        Connection = rpcHubConnection;
        Bytes = bytes;
    }

    public RpcHubConnection Connection { get; }
    public Stream Bytes { get; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public byte[] GetBlob()
    {
        // Sizes the buffer from what remains, e.g. Length 100 and Position 40 give a 60-byte
        // array; this needs a stream that reports Length and Position, and the int cast limits the
        // size.
        var remainingStreamSize = (int)(Bytes.Length - Bytes.Position);
        var blob = new byte[remainingStreamSize];
        Bytes.Read(blob, 0, remainingStreamSize);
        return blob;
    }

    public string GetText(System.Text.Encoding encoding)
    {
        // Disposing the reader also disposes Bytes, so after GetText the stream cannot be read
        // again, including by GetBlob.
        using var streamReader = new StreamReader(Bytes, encoding);
        return streamReader.ReadToEnd();
    }
}

/// <summary>
/// Reports a batch of virtual connections added together with the revision that results.
/// </summary>
public sealed class RpcHubVirtualConnectionsAddedEventArgs : EventArgs
{
    public RpcHubVirtualConnectionsAddedEventArgs(IList<RpcHubConnection> rpcHubConnections, long revision)
    {
        Connections = rpcHubConnections;
        Revision = revision;
    }

    public IList<RpcHubConnection> Connections { get; }

    public long Revision { get; }

}

/// <summary>
/// Mirror of the added event for a batch of removed virtual connections and the resulting revision.
/// </summary>
public sealed class RpcHubVirtualConnectionsRemovedEventArgs : EventArgs
{
    public RpcHubVirtualConnectionsRemovedEventArgs(IList<RpcHubConnection> rpcHubConnections, long revision)
    {
        Connections = rpcHubConnections;
        Revision = revision;
    }

    public IList<RpcHubConnection> Connections { get; }

    public long Revision { get; }
}




/// <summary>
/// Raised with the inter-gateway instance whose mesh changed; it carries no detail of what changed.
/// </summary>
public sealed class RpcHubInterGatewayMeshChangedEventArgs : EventArgs
{
    public RpcHubInterGatewayMeshChangedEventArgs(RpcHubInterGateway rpcHubInterGateway)
    {
        InterGateway = rpcHubInterGateway;
    }

    public RpcHubInterGateway InterGateway { get; }
}
