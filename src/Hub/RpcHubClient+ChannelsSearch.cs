/*
 * Finds the client's connections and the typed RPC channels they expose, either across all
 * connections or for one host id. The enumerating methods read the m_connections array once, at
 * call time, and return lazy LINQ queries. The predicate and GetChannel therefore run only when
 * the result is enumerated, and again on every enumeration. Host-id lookups go through the
 * ordinal-keyed m_connectionsByHostId dictionary and throw KeyNotFoundException when the id is
 * absent.
 */
using System.Collections.Concurrent;
using System.Linq;

namespace Obrotro.Networking.WebSocket.Hub;

public partial class RpcHubClient
{
    /// <summary>
    /// The caller enumerates the array object held when the call was made. If m_connections is
    /// later assigned a different array, this result does not follow it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public IEnumerable<RpcHubConnection> GetAllConnections()
    {
        return m_connections; // return() and yield() syntax within an iterator method ALLOCATES! this does *not*
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public IEnumerable<RpcHubConnection> GetAllConnections(Func<RpcHubConnection, bool> predicate)
    {
        return m_connections.Where(predicate);
    }
    
    /// <summary>
    /// Yields one channel per connection, in array order, whatever GetChannel returns for it. The
    /// serviceId overloads pass that id through to GetChannel.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public IEnumerable<TContract> GetAllChannels<TContract>() where TContract : class
    {
        return m_connections.Select(connection => connection.GetChannel<TContract>());
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public IEnumerable<TContract> GetAllChannels<TContract>(Func<RpcHubConnection, bool> predicate) where TContract : class
    {
        return m_connections.Where(predicate).Select(connection => connection.GetChannel<TContract>());
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public IEnumerable<TContract> GetAllChannels<TContract>(string serviceId) where TContract : class
    {
        return m_connections.Select(connection => connection.GetChannel<TContract>(serviceId));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public IEnumerable<TContract> GetAllChannels<TContract>(string serviceId, Func<RpcHubConnection, bool> predicate) where TContract : class
    {
        return m_connections.Where(predicate).Select(connection => connection.GetChannel<TContract>(serviceId));
    }

    /// <summary>
    /// The Ex forms pair each channel with the connection it came from, so a caller can act on that
    /// connection. For example, a predicate matching three connections yields three (channel,
    /// connection) tuples.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public IEnumerable<(TContract Channel, RpcHubConnection Connection)> GetAllChannelsEx<TContract>() where TContract : class
    {
        return m_connections.Select(connection => (connection.GetChannel<TContract>(), connection));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public IEnumerable<(TContract channel, RpcHubConnection connection)> GetAllChannelsEx<TContract>(Func<RpcHubConnection, bool> predicate) where TContract : class
    {
        return m_connections.Where(predicate).Select(connection => (connection.GetChannel<TContract>(), connection));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public IEnumerable<(TContract channel, RpcHubConnection connection)> GetAllChannelsEx<TContract>(string serviceId) where TContract : class
    {
        return m_connections.Select(connection => (connection.GetChannel<TContract>(serviceId), connection));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public IEnumerable<(TContract channel, RpcHubConnection connection)> GetAllChannelsEx<TContract>(string serviceId, Func<RpcHubConnection, bool> predicate) where TContract : class
    {
        return m_connections.Where(predicate).Select(connection => (connection.GetChannel<TContract>(serviceId), connection));
    }
    
    /// <summary>
    /// Host ids are compared ordinally, so 'HostA' and 'hosta' are different keys. A null hostId
    /// makes the dictionary lookup throw ArgumentNullException rather than KeyNotFoundException.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TContract GetChannelByHostId<TContract>(string hostId) where TContract : class
    {
        if (m_connectionsByHostId.TryGetValue(hostId, out var connection))
            return connection.Connection.GetChannel<TContract>();

        throw new KeyNotFoundException(String.Format(CultureInfo.CurrentCulture, "No channel available for HostId: '{0}'.", hostId));
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TContract GetChannelByHostId<TContract>(string serviceId, string hostId) where TContract : class
    {
        if (m_connectionsByHostId.TryGetValue(hostId, out var connection))
            return connection.Connection.GetChannel<TContract>(serviceId);

        throw new KeyNotFoundException(String.Format(CultureInfo.CurrentCulture, "No channel available for ServiceId: '{0}', HostId: '{1}'.", serviceId, hostId));
    }
    
    /// <summary>
    /// Also hands back the RpcHubConnection that was found, so one lookup gives both the channel
    /// and its connection. On a missing id the out value is set to null and KeyNotFoundException is
    /// thrown.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TContract GetChannelByHostId<TContract>(string hostId, out RpcHubConnection rpcHubConnection) where TContract : class
    {
        if (m_connectionsByHostId.TryGetValue(hostId, out var connection))
        {
            rpcHubConnection = connection;
            return connection.Connection.GetChannel<TContract>();
        }

        rpcHubConnection = null!;
        throw new KeyNotFoundException(String.Format(CultureInfo.CurrentCulture, "No channel available for HostId: '{0}'.", hostId));
    }   
}
