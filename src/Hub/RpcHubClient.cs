using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Hub
{
    public partial class RpcHubClient
    {
        #region Public Methods - GetChannelByHostId (with RpcConnection collector)

        /// <summary>
        /// Gets the proxy (of the specified contract) for the specified HostId.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="serviceId">The service Id.</param>
        /// <param name="hostId">The right channel will be returned for the specified HostId.</param>
        /// <param name="rpcHubConnection">The RPC Hub Channel corresponding to the specified HostId.</param>
        /// <returns>A proxy for the specified <typeparamref name="TContract"/> for the specified HostId.</returns>
        /// <exception cref="KeyNotFoundException">When the specified HostId is not being managed by this RPCHubClient (non-existant).</exception>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        /// <exception cref="ArgumentException"><paramref name="hostId"/> is null or empty.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract GetChannelByHostId<TContract>(string serviceId, string hostId, out RpcHubConnection rpcHubConnection) where TContract : class
        {
            // This lookup goes by HostId only. The serviceId is used only to pick the channel on
            // the connection that is found.
            if (m_connectionsByHostId.TryGetValue(hostId, out RpcHubConnection connection))
            {
                rpcHubConnection = connection;
                return connection.Connection.GetChannel<TContract>(serviceId);
            }

            // An out parameter must be assigned on every path, including the path that throws.
            rpcHubConnection = null;
            // The message is formatted with the current culture, unlike the
            // ExchangePropertiesAsync overloads, which use the invariant culture.
            throw new KeyNotFoundException(string.Format(CultureInfo.CurrentCulture, "No channel available for ServiceId: '{0}', HostId: '{1}'.", serviceId, hostId));
        }
        #endregion

        #region Public Methods - GetChannelRoundRobin

        /// <summary>
        /// Gets the next proxy (of the specified contract) available in this RpcHubClient.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <returns>The next proxy of the specified <typeparamref name="TContract"/> available.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        /// <exception cref="InvalidOperationException">When there are no connections, or when there are no channels registered using the specified <typeparamref name="TContract"/>.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract GetChannelRoundRobin<TContract>() where TContract : class
        {
            // The field is copied to a local once, so the length check and the indexing below both
            // use the same array, even if m_connections is replaced by another thread in between.
            RpcHubConnection[] connections = m_connections;

            // With an empty array the modulo below would divide by zero, so this case is rejected
            // first.
            if (connections.Length == 0)
            {
                throw new InvalidOperationException("There are no connections available.");
            }

            // Interlocked.Increment lets concurrent callers each get a distinct slot value. The
            // cast to uint keeps the result non-negative after m_slot wraps past int.MaxValue. For
            // example, int.MaxValue + 1 wraps to -2147483648, which as uint is 2147483648, and
            // 2147483648 % 3 = 2, a valid index for three connections.
            return connections[(uint)Interlocked.Increment(ref m_slot) % connections.Length].Connection.GetChannel<TContract>();
        }

        #region serviceId
        /// <summary>
        /// Gets the next proxy (of the specified contract) available in this RpcHubClient.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="serviceId">The service identifier.</param>
        /// <returns>The next proxy of the specified <typeparamref name="TContract"/> available.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        /// <exception cref="InvalidOperationException">When there are no connections, or when there are no channels registered using the specified <typeparamref name="TContract"/>.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract GetChannelRoundRobin<TContract>(string serviceId) where TContract : class
        {
            // The local snapshot keeps the length check and the index consistent against
            // concurrent replacement of m_connections.
            RpcHubConnection[] connections = m_connections;

            if (connections.Length == 0)
            {
                throw new InvalidOperationException("There are no connections available.");
            }

            // This advances the same shared counter as every other round-robin method, so calls
            // with and without a serviceId interleave in one rotation.
            return connections[(uint)Interlocked.Increment(ref m_slot) % connections.Length].Connection.GetChannel<TContract>(serviceId);
        }
        #endregion

        #region rpcHubConnection
        /// <summary>
        /// Gets the next proxy (of the specified contract) available in this RpcHubClient.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="rpcHubConnection">The RPC Hub Channel corresponding to the round-robin connection.</param>
        /// <returns>The next proxy of the specified <typeparamref name="TContract"/> available.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        /// <exception cref="InvalidOperationException">When there are no connections, or when there are no channels registered using the specified <typeparamref name="TContract"/>.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract GetChannelRoundRobin<TContract>(out RpcHubConnection rpcHubConnection) where TContract : class
        {
            // This snapshot is taken once. rpcHubConnection and the returned channel both come
            // from this same array.
            RpcHubConnection[] connections = m_connections;

            if (connections.Length == 0)
            {
                rpcHubConnection = null;

                if (connections.Length == 0)
                {
                    throw new InvalidOperationException("There are no connections available.");
                }
            }

            // The index is computed once and reused, so the out connection and the channel always
            // belong to the same element. The uint cast keeps it non-negative after the counter
            // wraps.
            int index = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);

            rpcHubConnection = connections[index];

            return connections[index].Connection.GetChannel<TContract>();
        }
        #endregion

        #region serviceId and rpcHubConnection
        /// <summary>
        /// Gets the next proxy (of the specified contract) available in this RpcHubClient.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="serviceId">The service Id.</param>
        /// <param name="rpcHubConnection">The RPC Hub Channel corresponding to the round-robin connection.</param>
        /// <returns>The next proxy of the specified <typeparamref name="TContract"/> available.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        /// <exception cref="InvalidOperationException">When there are no connections, or when there are no channels registered using the specified <typeparamref name="TContract"/>.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract GetChannelRoundRobin<TContract>(string serviceId, out RpcHubConnection rpcHubConnection) where TContract : class
        {
            // This snapshot is taken once, so the length check, the out value and the channel all
            // refer to one array.
            RpcHubConnection[] connections = m_connections;

            if (connections.Length == 0)
            {
                rpcHubConnection = null;

                if (connections.Length == 0)
                {
                    throw new InvalidOperationException("There are no connections available.");
                }
            }

            // One increment per call. The out connection and the channel share this index.
            int index = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);

            rpcHubConnection = connections[index];

            return connections[index].Connection.GetChannel<TContract>(serviceId);
        }
        #endregion
        #endregion

        #region Public Methods - GetConnectionRoundRobin

        /// <summary>
        /// Gets the next <see cref="RpcHubConnection"/> available.
        /// </summary>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidOperationException">When there are no connections, or the connection is disposed or dispose-pending.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcHubConnection GetConnectionRoundRobin()
        {
            // This snapshot guards against m_connections being swapped between the check and the
            // read.
            RpcHubConnection[] connections = m_connections;

            if (connections.Length == 0)
            {
                throw new InvalidOperationException("There are no connections available.");
            }

            // The uint cast before the modulo keeps the index within 0..Length-1 even when m_slot
            // has wrapped to a negative value.
            return connections[(uint)Interlocked.Increment(ref m_slot) % connections.Length];
        }

        #endregion

        #region Public Methods - TryGetChannelByHostId (with RpcConnection collector)
        /// <summary>
        /// Gets the proxy (of the specified contract) for the specified HostId.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="hostId">The right connection will be returned for the specified HostId.</param>
        /// <returns>A proxy for the specified <typeparamref name="TContract"/> for the specified HostId if found; null otherwise.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        /// <exception cref="ArgumentException"><paramref name="hostId"/> is null or empty.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelByHostId<TContract>(string hostId) where TContract : class
        {
            // A missing HostId yields null here rather than an exception, unlike
            // GetChannelByHostId.
            if (m_connectionsByHostId.TryGetValue(hostId, out RpcHubConnection connection))
            {
                return connection.Connection.GetChannel<TContract>();
            }

            return null;
        }

        #region serviceId
        /// <summary>
        /// Gets the proxy (of the specified contract) for the specified HostId.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="serviceId">The service Id.</param>
        /// <param name="hostId">The right connection will be returned for the specified HostId.</param>
        /// <returns>A proxy for the specified <typeparamref name="TContract"/> for the specified HostId if found; null otherwise.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        /// <exception cref="ArgumentException"><paramref name="hostId"/> is null or empty.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelByHostId<TContract>(string serviceId, string hostId) where TContract : class
        {
            if (m_connectionsByHostId.TryGetValue(hostId, out RpcHubConnection connection))
            {
                return connection.Connection.GetChannel<TContract>(serviceId);
            }

            return null;
        }
        #endregion

        #region rpcHubConnection
        /// <summary>
        /// Gets the proxy (of the specified contract) for the specified HostId.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="hostId">The right connection will be returned for the specified HostId.</param>
        /// <param name="rpcHubConnection">The RPC Hub Channel corresponding to the specified HostId.</param>
        /// <returns>A proxy for the specified <typeparamref name="TContract"/> for the specified HostId.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        /// <exception cref="ArgumentException"><paramref name="hostId"/> is null or empty.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelByHostId<TContract>(string hostId, out RpcHubConnection rpcHubConnection) where TContract : class
        {
            if (m_connectionsByHostId.TryGetValue(hostId, out RpcHubConnection connection))
            {
                rpcHubConnection = connection;
                return connection.Connection.GetChannel<TContract>();
            }

            // Both outputs are null when the HostId is not present, so callers can test either
            // one.
            rpcHubConnection = null;
            return null;
        }
        #endregion

        #region serviceId and rpcHubConnection
        /// <summary>
        /// Gets the proxy (of the specified contract) for the specified HostId.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="serviceId">The service Id.</param>
        /// <param name="hostId">The right connection will be returned for the specified HostId.</param>
        /// <param name="rpcHubConnection">The RPC Hub Channel corresponding to the specified HostId.</param>
        /// <returns>A proxy for the specified <typeparamref name="TContract"/> for the specified HostId.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        /// <exception cref="ArgumentException"><paramref name="hostId"/> is null or empty.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelByHostId<TContract>(string serviceId, string hostId, out RpcHubConnection rpcHubConnection) where TContract : class
        {
            if (m_connectionsByHostId.TryGetValue(hostId, out RpcHubConnection connection))
            {
                rpcHubConnection = connection;
                return connection.Connection.GetChannel<TContract>(serviceId);
            }

            rpcHubConnection = null;
            return null;
        }
        #endregion
        #endregion

        #region Public Methods - TryGetConnectionByHostId
        /// <summary>
        /// Gets the <see cref="RpcHubConnection"/> corresponding to the specified HostId.
        /// </summary>
        /// <param name="hostId">The right connection will be returned for the specified HostId.</param>
        /// <returns>The corresponding <see cref="RpcHubConnection"/> if found; null otherwise.</returns>
        /// <exception cref="ArgumentException"><paramref name="hostId"/> is null or empty.</exception>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcHubConnection TryGetConnectionByHostId(string hostId)
        {
            // Lookup is by HostId in m_connectionsByHostId. A miss returns null instead of
            // throwing.
            if (!m_connectionsByHostId.TryGetValue(hostId, out RpcHubConnection connection))
            {
                return null;
            }

            return connection;
        }
        #endregion

        #region Public Methods - TryGetChannelRoundRobin

        /// <summary>
        /// Gets the next proxy (of the specified contract) available in this RpcHubClient.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <returns>The next proxy of the specified <typeparamref name="TContract"/> available.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelRoundRobin<TContract>() where TContract : class
        {
            // This snapshot is taken once. An empty hub gives null rather than the
            // InvalidOperationException thrown by GetChannelRoundRobin.
            RpcHubConnection[] connections = m_connections;

            if (connections.Length == 0)
            {
                return null;
            }

            return connections[(uint)Interlocked.Increment(ref m_slot) % connections.Length].Connection.GetChannel<TContract>();
        }

        /// <summary>
        /// Gets the next proxy (of the specified contract) available in this RpcHubClient.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="predicate">The selecting predicate.</param>
        /// <returns>The next proxy of the specified <typeparamref name="TContract"/> available if the <paramref name="predicate"/> is satisfied, or null if there is none.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        public TContract TryGetChannelRoundRobin<TContract>(Func<RpcHubConnection, bool> predicate) where TContract : class
        {
            RpcHubConnection[] connections = m_connections;

            if (connections.Length == 0)
            {
                return null;
            }

            // The scan starts at the next rotation slot. last records the starting index so the
            // loop can tell when it has come back around.
            int index = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);
            int last = index;

            RpcHubConnection rpcHubConnection = connections[index];

            // The first candidate is tested before the loop so that last is always a position that
            // has already been checked.
            if (predicate(rpcHubConnection))
            {
                return rpcHubConnection.Connection.GetChannel<TContract>();
            }

            while (true)
            {
                // Each probe advances the shared m_slot, so a scan that skips connections also
                // moves the rotation point for later callers.
                index = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);

                // Coming back to the starting index ends the scan. If no connection satisfied the
                // predicate, the result is null rather than an endless loop.
                if (index == last)
                {
                    return null;
                }

                rpcHubConnection = connections[index];

                // The predicate is called once per probed connection and may run several times per
                // call, so it should be cheap and free of side effects.
                if (!predicate(rpcHubConnection))
                {
                    continue;
                }

                break;
            }

            return rpcHubConnection.Connection.GetChannel<TContract>();
        }

        #region serviceId
        /// <summary>
        /// Gets the next proxy (of the specified contract) available in this RpcHubClient.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="serviceId">The service Id.</param>
        /// <returns>The next proxy of the specified <typeparamref name="TContract"/> available.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelRoundRobin<TContract>(string serviceId) where TContract : class
        {
            RpcHubConnection[] connections = m_connections;

            if (connections.Length == 0)
            {
                return null;
            }

            return connections[(uint)Interlocked.Increment(ref m_slot) % connections.Length].Connection.GetChannel<TContract>(serviceId);
        }

        /// <summary>
        /// Gets the next proxy (of the specified contract) available in this RpcHubClient.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="serviceId">The service Id.</param>
        /// <param name="predicate">The selecting predicate.</param>
        /// <returns>The next proxy of the specified <typeparamref name="TContract"/> available if the <paramref name="predicate"/> is satisfied, or null if there is none.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        public TContract TryGetChannelRoundRobin<TContract>(string serviceId, Func<RpcHubConnection, bool> predicate) where TContract : class
        {
            RpcHubConnection[] connections = m_connections;

            if (connections.Length == 0)
            {
                return null;
            }

            // The scan starts here, and last marks where it began.
            int index = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);
            int last = index;

            RpcHubConnection rpcHubConnection = connections[index];

            if (predicate(rpcHubConnection))
            {
                return rpcHubConnection.Connection.GetChannel<TContract>(serviceId);
            }

            while (true)
            {
                // Every probe increments the shared counter, and the serviceId does not change
                // which connections are visited.
                index = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);

                // Coming back to the start index means every probed connection failed the
                // predicate.
                if (index == last)
                {
                    return null;
                }

                rpcHubConnection = connections[index];

                if (!predicate(rpcHubConnection))
                {
                    continue;
                }

                break;
            }

            return rpcHubConnection.Connection.GetChannel<TContract>(serviceId);
        }
        #endregion

        #region rpcHubConnection
        /// <summary>
        /// Gets the next proxy (of the specified contract) available in this RpcHubClient.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="rpcHubConnection">The RPC Hub Channel corresponding to the returned proxy.</param>
        /// <returns>The next proxy of the specified <typeparamref name="TContract"/> available if one exists; otherwise null (an empty proxy).</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelRoundRobin<TContract>(out RpcHubConnection rpcHubConnection) where TContract : class
        {
            RpcHubConnection[] connections = m_connections;

            if (connections.Length == 0)
            {
                rpcHubConnection = null;
                return null;
            }

            // The index is computed once, so the out connection and the returned channel always
            // match.
            int index = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);

            rpcHubConnection = connections[index];

            return connections[index].Connection.GetChannel<TContract>();
        }

        /// <summary>
        /// Gets the next proxy (of the specified contract) available in this RpcHubClient.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="predicate">The selecting predicate.</param>
        /// <param name="rpcHubConnection">The RPC Hub Channel corresponding to the returned proxy.</param>
        /// <returns>The next proxy of the specified <typeparamref name="TContract"/> available if one exists and the <paramref name="predicate"/> is satisfied; otherwise null (an empty proxy).</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        public TContract TryGetChannelRoundRobin<TContract>(Func<RpcHubConnection, bool> predicate, out RpcHubConnection rpcHubConnection) where TContract : class
        {
            RpcHubConnection[] connections = m_connections;

            if (connections.Length == 0)
            {
                rpcHubConnection = null;
                return null;
            }

            // The scan starts at the next slot. last marks the start so the search ends after
            // coming back around.
            int index = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);
            int last = index;

            rpcHubConnection = connections[index];

            if (predicate(rpcHubConnection))
            {
                return rpcHubConnection.Connection.GetChannel<TContract>();
            }

            while (true)
            {
                index = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);

                // The out parameter is reset here because it still holds the last rejected
                // candidate from the loop.
                if (index == last)
                {
                    // The out value is cleared so that a failed search never hands back a
                    // connection that failed the predicate.
                    rpcHubConnection = null;
                    return null;
                }

                rpcHubConnection = connections[index];

                if (!predicate(rpcHubConnection))
                {
                    continue;
                }

                break;
            }

            return rpcHubConnection.Connection.GetChannel<TContract>();
        }
        #endregion

        #region serviceId and rpcHubConnection
        /// <summary>
        /// Gets the next proxy (of the specified contract) available in this RpcHubClient.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="serviceId">The service Id.</param>
        /// <param name="rpcHubConnection">The RPC Hub Channel corresponding to the returned proxy.</param>
        /// <returns>The next proxy of the specified <typeparamref name="TContract"/> available if one exists; otherwise null (an empty proxy).</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelRoundRobin<TContract>(string serviceId, out RpcHubConnection rpcHubConnection) where TContract : class
        {
            RpcHubConnection[] connections = m_connections;

            if (connections.Length == 0)
            {
                rpcHubConnection = null;
                return null;
            }

            int index = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);

            rpcHubConnection = connections[index];

            return connections[index].Connection.GetChannel<TContract>(serviceId);
        }

        /// <summary>
        /// Gets the next proxy (of the specified contract) available in this RpcHubClient.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="serviceId">The service Id.</param>
        /// <param name="predicate">The selecting predicate.</param>
        /// <param name="rpcHubConnection">The RPC Hub Channel corresponding to the returned proxy.</param>
        /// <returns>The next proxy of the specified <typeparamref name="TContract"/> available if one exists and the <paramref name="predicate"/> is satisfied; otherwise null (an empty proxy).</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        public TContract TryGetChannelRoundRobin<TContract>(string serviceId, Func<RpcHubConnection, bool> predicate, out RpcHubConnection rpcHubConnection) where TContract : class
        {
            RpcHubConnection[] connections = m_connections;

            if (connections.Length == 0)
            {
                rpcHubConnection = null;
                return null;
            }

            // The search starts from the next rotation slot and remembers it in last.
            int index = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);
            int last = index;

            rpcHubConnection = connections[index];

            if (predicate(rpcHubConnection))
            {
                return rpcHubConnection.Connection.GetChannel<TContract>(serviceId);
            }

            while (true)
            {
                index = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);

                if (index == last)
                {
                    // The out parameter still holds the last rejected candidate and must be
                    // cleared before returning null.
                    rpcHubConnection = null;
                    return null;
                }

                rpcHubConnection = connections[index];

                if (!predicate(rpcHubConnection))
                {
                    continue;
                }

                break;
            }

            return rpcHubConnection.Connection.GetChannel<TContract>(serviceId);
        }
        #endregion
        #endregion

        #region Public Methods - TryGetConnectionRoundRobin

        /// <summary>
        /// Gets the next <see cref="RpcHubConnection"/> available.
        /// </summary>
        /// <returns>The corresponding <see cref="RpcHubConnection"/> if found; null otherwise.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcHubConnection TryGetConnectionRoundRobin()
        {
            // This snapshot is taken once. An empty hub returns null here, whereas
            // GetConnectionRoundRobin throws.
            RpcHubConnection[] connections = m_connections;

            if (connections.Length == 0)
            {
                return null;
            }

            return connections[(uint)Interlocked.Increment(ref m_slot) % connections.Length];
        }

        /// <summary>
        /// Gets the next <see cref="RpcHubConnection"/> available.
        /// </summary>
        /// <param name="predicate">The selecting predicate.</param>
        /// <returns>The corresponding <see cref="RpcHubConnection"/> if found; null otherwise.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        public RpcHubConnection TryGetConnectionRoundRobin(Func<RpcHubConnection, bool> predicate)
        {
            RpcHubConnection[] connections = m_connections;

            if (connections.Length == 0)
            {
                return null;
            }

            // The scan starts at the next slot, and last records that start so the scan stops
            // after coming back around.
            int index = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);
            int last = index;

            RpcHubConnection connection = connections[index];

            if (predicate(connection))
            {
                return connection;
            }

            while (true)
            {
                // Each probe consumes one tick of the shared counter.
                index = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);

                // Back at the start means no connection matched, so the result is null.
                if (index == last)
                {
                    return null;
                }

                connection = connections[index];

                if (!predicate(connection))
                {
                    continue;
                }

                break;
            }

            return connection;
        }

        #endregion

        #region Public Methods - TryGetChannelByIndex

        /// <summary>
        /// Gets the proxy (of the specified contract) for the specified index.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="index">The index of the connection.</param>
        /// <returns>A proxy for the specified <typeparamref name="TContract"/> for the specified index if found; null otherwise.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelByIndex<TContract>(int index = 0) where TContract : class
        {
            // Index lookups do not touch m_slot, so they leave the round-robin rotation unchanged.
            RpcHubConnection[] connections = m_connections;

            // An index at or beyond the snapshot length yields null instead of an exception.
            if (connections.Length <= index)
            {
                return null;
            }

            return connections[index].Connection.GetChannel<TContract>();
        }

        #region serviceId
        /// <summary>
        /// Gets the proxy (of the specified contract) for the specified index.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="serviceId">The service Id.</param>
        /// <param name="index">The index of the connection.</param>
        /// <returns>A proxy for the specified <typeparamref name="TContract"/> for the specified index if found; null otherwise.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelByIndex<TContract>(string serviceId, int index = 0) where TContract : class
        {
            RpcHubConnection[] connections = m_connections;

            if (connections.Length <= index)
            {
                return null;
            }

            return connections[index].Connection.GetChannel<TContract>(serviceId);
        }
        #endregion

        #region rpcHubConnection
        /// <summary>
        /// Gets the proxy (of the specified contract) for the first connection in this RpcHubClient.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="rpcHubConnection">The RPC Hub Channel corresponding to the returned proxy.</param>
        /// <returns>The proxy of the specified <typeparamref name="TContract"/> if a connection exists; otherwise null (an empty proxy).</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelByIndex<TContract>(out RpcHubConnection rpcHubConnection) where TContract : class
        {
            // With no index argument, this overload always uses the first element of the snapshot.
            RpcHubConnection[] connections = m_connections;

            if (connections.Length == 0)
            {
                rpcHubConnection = null;
                return null;
            }

            // Both outputs come from element 0 of the same snapshot.
            rpcHubConnection = connections[0];

            return connections[0].Connection.GetChannel<TContract>();
        }

        /// <summary>
        /// Gets the proxy (of the specified contract) for the specified index.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="index">The index of the connection.</param>
        /// <param name="rpcHubConnection">The RPC Hub Channel corresponding to the returned proxy.</param>
        /// <returns>The proxy of the specified <typeparamref name="TContract"/> for the specified index if found; null otherwise.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelByIndex<TContract>(int index, out RpcHubConnection rpcHubConnection) where TContract : class
        {
            // The bound check and the read use one snapshot, so the index stays valid between
            // them.
            RpcHubConnection[] connections = m_connections;

            if (connections.Length <= index)
            {
                rpcHubConnection = null;
                return null;
            }

            rpcHubConnection = connections[index];

            return connections[index].Connection.GetChannel<TContract>();
        }
        #endregion

        #region serviceId and rpcHubConnection
        /// <summary>
        /// Gets the proxy (of the specified contract) for the first connection in this RpcHubClient.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="serviceId">The service Id.</param>
        /// <param name="rpcHubConnection">The RPC Hub Channel corresponding to the returned proxy.</param>
        /// <returns>The proxy of the specified <typeparamref name="TContract"/> if a connection exists; otherwise null (an empty proxy).</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelByIndex<TContract>(string serviceId, out RpcHubConnection rpcHubConnection) where TContract : class
        {
            // This overload always uses element 0 when any connection exists.
            RpcHubConnection[] connections = m_connections;

            if (connections.Length == 0)
            {
                rpcHubConnection = null;
                return null;
            }

            rpcHubConnection = connections[0];

            return connections[0].Connection.GetChannel<TContract>(serviceId);
        }

        /// <summary>
        /// Gets the proxy (of the specified contract) for the specified index.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="serviceId">The service Id.</param>
        /// <param name="index">The index of the connection.</param>
        /// <param name="rpcHubConnection">The RPC Hub Channel corresponding to the returned proxy.</param>
        /// <returns>The proxy of the specified <typeparamref name="TContract"/> for the specified index if found; null otherwise.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelByIndex<TContract>(string serviceId, int index, out RpcHubConnection rpcHubConnection) where TContract : class
        {
            RpcHubConnection[] connections = m_connections;

            if (connections.Length <= index)
            {
                rpcHubConnection = null;
                return null;
            }

            rpcHubConnection = connections[index];

            return connections[index].Connection.GetChannel<TContract>(serviceId);
        }
        #endregion
        #endregion

        #region Public Methods - TryGetConnectionByIndex

        /// <summary>
        /// Gets the first RpcHubConnection available.
        /// </summary>
        /// <returns>The first <see cref="RpcHubConnection"/> if one exists; null otherwise.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcHubConnection TryGetConnectionByIndex()
        {
            // Only the length is tested here, so the first connection comes from the snapshot
            // taken above.
            RpcHubConnection[] connections = m_connections;

            if (connections.Length != 0)
            {
                return connections[0];
            }

            return null;
        }

        /// <summary>
        /// Gets the corresponding RpcHubConnection for the specified index.
        /// </summary>
        /// <param name="index">The index of the connection</param>
        /// <returns>The corresponding <see cref="RpcHubConnection"/> if found; null otherwise.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcHubConnection TryGetConnectionByIndex(int index)
        {
            RpcHubConnection[] connections = m_connections;

            // The check uses the snapshot, so a concurrent shrink of m_connections cannot
            // invalidate the index used below.
            if (connections.Length > index)
            {
                return connections[index];
            }

            return null;
        }

        #endregion

        #region Public Methods - TryGetChannelByConnectionId
        /// <summary>
        /// Gets the proxy (of the specified contract) for the specified ConnectionId.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="connectionId">The right connection will be returned for the specified ConnectionId.</param>
        /// <returns>A proxy for the specified <typeparamref name="TContract"/> for the specified ConnectionId if found; null otherwise.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        /// <exception cref="ArgumentException"><paramref name="connectionId"/> is null or empty.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelByConnectionId<TContract>(string connectionId) where TContract : class
        {
            // Connection ids are resolved through the underlying RPC client's connection table,
            // not through m_connectionsByHostId.
            if (m_rpcClient.m_connections.TryGetValue(connectionId, out RpcConnection connection))
            {
                return connection.GetChannel<TContract>();
            }

            return null;
        }

        #region serviceId
        /// <summary>
        /// Gets the proxy (of the specified contract) for the specified ConnectionId.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="serviceId">The service Id.</param>
        /// <param name="connectionId">The right connection will be returned for the specified ConnectionId.</param>
        /// <returns>A proxy for the specified <typeparamref name="TContract"/> for the specified ConnectionId if found; null otherwise.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        /// <exception cref="ArgumentException"><paramref name="connectionId"/> is null or empty.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelByConnectionId<TContract>(string serviceId, string connectionId) where TContract : class
        {
            if (m_rpcClient.m_connections.TryGetValue(connectionId, out RpcConnection connection))
            {
                return connection.GetChannel<TContract>(serviceId);
            }

            return null;
        }
        #endregion

        #region rpcHubConnection
        /// <summary>
        /// Gets the proxy (of the specified contract) for the specified ConnectionId.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="connectionId">The right connection will be returned for the specified ConnectionId.</param>
        /// <param name="rpcHubConnection">The RPC Hub Channel corresponding to the specified ConnectionId.</param>
        /// <returns>A proxy for the specified <typeparamref name="TContract"/> for the specified ConnectionId if found; null otherwise.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        /// <exception cref="ArgumentException"><paramref name="connectionId"/> is null or empty.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelByConnectionId<TContract>(string connectionId, out RpcHubConnection rpcHubConnection) where TContract : class
        {
            if (m_rpcClient.m_connections.TryGetValue(connectionId, out RpcConnection connection))
            {
                // The RpcConnection's Tag is expected to hold its RpcHubConnection. Any other Tag
                // value makes this cast throw InvalidCastException.
                rpcHubConnection = (RpcHubConnection)connection.Tag;
                return connection.GetChannel<TContract>();
            }

            rpcHubConnection = null;
            return null;
        }
        #endregion

        #region serviceId and rpcHubConnection
        /// <summary>
        /// Gets the proxy (of the specified contract) for the specified ConnectionId.
        /// </summary>
        /// <typeparam name="TContract">The client's/server's contract.</typeparam>
        /// <param name="serviceId">The service Id.</param>
        /// <param name="connectionId">The right connection will be returned for the specified ConnectionId.</param>
        /// <param name="rpcHubConnection">The RPC Hub Channel corresponding to the specified ConnectionId.</param>
        /// <returns>A proxy for the specified <typeparamref name="TContract"/> for the specified ConnectionId if found; null otherwise.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="InvalidCastException">When the <typeparamref name="TContract"/> is not registered with this RpcHubClient.</exception>
        /// <exception cref="ArgumentException"><paramref name="connectionId"/> is null or empty.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelByConnectionId<TContract>(string serviceId, string connectionId, out RpcHubConnection rpcHubConnection) where TContract : class
        {
            if (m_rpcClient.m_connections.TryGetValue(connectionId, out RpcConnection connection))
            {
                // The hub wrapper is recovered from Tag, so the out value and the channel belong
                // to the same underlying connection.
                rpcHubConnection = (RpcHubConnection)connection.Tag;
                return connection.GetChannel<TContract>(serviceId);
            }

            rpcHubConnection = null;
            return null;
        }
        #endregion
        #endregion

        #region Public Methods - TryGetConnectionByConnectionId

        /// <summary>
        /// Gets the <see cref="RpcHubConnection"/> corresponding to the specified ConnectionId.
        /// </summary>
        /// <param name="connectionId">The right connection will be returned for the specified ConnectionId.</param>
        /// <returns>The corresponding <see cref="RpcHubConnection"/> if found; null otherwise.</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        /// <exception cref="ArgumentException"><paramref name="connectionId"/> is null or empty.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcHubConnection TryGetConnectionById(string connectionId)
        {
            // A miss in the underlying client's table yields null.
            if (!m_rpcClient.m_connections.TryGetValue(connectionId, out RpcConnection connection))
            {
                return null;
            }

            // The Tag is cast to the hub wrapper. A Tag of another type throws
            // InvalidCastException.
            return (RpcHubConnection)connection.Tag;
        }
        #endregion

        #region IRpcHubClient implementation

        /// <summary>
        /// Exchanges properties asynchronously.
        /// </summary>
        /// <param name="properties">The properties to send.</param>
        /// <returns>A task that represents an awaitable asynchronous operation returning the received properties.</returns>
        /// <exception cref="InvalidOperationException">Thrown when there are no service connections available to forward the call.</exception>
        public async Task<DynamicProperties> ExchangePropertiesAsync(DynamicProperties properties)
        {
            // GetConnectionRoundRobin throws when there are no connections, so with an empty hub
            // the exception comes from that call.
            RpcHubConnection rpcHubConnection = GetConnectionRoundRobin();

            if (rpcHubConnection == null)
            {
                throw new InvalidOperationException("No channels are aavailable.");
            }

            // The service id depends on which side of the connection this hub is on. A client-side
            // connection calls the server hub service, and a server-side connection calls the
            // client hub service.
            Properties result = await rpcHubConnection.Connection.GetChannel<IRpcHub>(rpcHubConnection.Connection.IsClient ? RpcHubServerServiceId : RpcHubClientServiceId).
                ExchangePropertiesAsync(new Properties() { Dictionary = (Dictionary<string, object>)properties }).ConfigureAwait(false);

            // The returned dictionary is converted back to DynamicProperties for the caller.
            return (DynamicProperties)result.Dictionary;
        }

        /// <summary>
        /// Exchanges properties asynchronously with the client specified by the HostId.
        /// </summary>
        /// <param name="hostId">The identifier of the RpcHubClient with whom to exchange properties with.</param>
        /// <param name="properties">The properties to send.</param>
        /// <returns>A task that represents an awaitable asynchronous operation returning the received properties.</returns>
        /// <exception cref="InvalidOperationException">Thrown when the specified hostId is not found.</exception>
        public async Task<DynamicProperties> ExchangePropertiesAsync(string hostId, DynamicProperties properties)
        {
            RpcHubConnection rpcHubConnection;

            // Unlike the round-robin overload, an unknown HostId raises InvalidOperationException
            // here, not KeyNotFoundException.
            if (!m_connectionsByHostId.TryGetValue(hostId, out rpcHubConnection))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "HostId '{0}' not found", hostId));
            }

            // The service id is chosen from this connection's own IsClient flag, so the call
            // reaches the hub service on the opposite side.
            Properties result = await rpcHubConnection.Connection.
                GetChannel<IRpcHub>(rpcHubConnection.Connection.IsClient ? RpcHubServerServiceId : RpcHubClientServiceId).
                ExchangePropertiesAsync(new Properties() { Dictionary = (Dictionary<string, object>)properties }).ConfigureAwait(false);

            return (DynamicProperties)result.Dictionary;
        }

        /// <summary>
        /// Sends properties one-way to the recipient .
        /// </summary>
        /// <param name="properties">The properties to send.</param>
        /// <exception cref="InvalidOperationException">Thrown when there are no service connections available to forward the call.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SendPropertiesOneWay(DynamicProperties properties)
        {
            // This throws InvalidOperationException by itself when the hub has no connections.
            RpcHubConnection rpcHubConnection = GetConnectionRoundRobin();

            if (rpcHubConnection == null)
            {
                throw new InvalidOperationException("No channels are aavailable.");
            }

            // The call is one-way, so no reply is awaited and nothing is returned to the caller.
            rpcHubConnection.Connection.GetChannel<IRpcHub>(rpcHubConnection.Connection.IsClient ? RpcHubServerServiceId : RpcHubClientServiceId).
                SendPropertiesOneWay(new Properties() { Dictionary = (Dictionary<string, object>)properties });
        }

        /// <summary>
        /// Sends properties one-way to the recipient with the specified HostId.
        /// </summary>
        /// <param name="hostId">The identifier of the RpcHubClient with whom to send properties with</param>
        /// <param name="properties">The properties to send.</param>
        /// <exception cref="InvalidOperationException">Thrown when the specified hostId is not found.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SendPropertiesOneWay(string hostId, DynamicProperties properties)
        {
            RpcHubConnection rpcHubConnection;

            // An unknown HostId throws rather than silently dropping the message.
            if (!m_connectionsByHostId.TryGetValue(hostId, out rpcHubConnection))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "HostId '{0}' not found", hostId));
            }

            // The channel and service id both come from the HostId's connection. The side is
            // chosen by IsClient, as in ExchangePropertiesAsync.
            rpcHubConnection.Connection.
                GetChannel<IRpcHub>(rpcHubConnection.Connection.IsClient ? RpcHubServerServiceId : RpcHubClientServiceId).
                SendPropertiesOneWay(new Properties() { Dictionary = (Dictionary<string, object>)properties });
        }
        #endregion

        /// <summary>
        /// Multicast properties One-Way, or two-way.
        /// </summary>
        /// <param name="properties">The properties to send.</param>
        /// <param name="oneWay">Specifies whether the multicast should be sent using a one-way call, or two-way call.</param>
        /// <param name="maxDegreeOfParallelism">Specifies the number of parallel calls made.</param>
        /// <returns>A task that represents an awaitable asynchronous operation returning a dictionary of <see cref="RpcHubConnection"/> objects for the responding client with their corresponding returned properties (null if one-way).</returns>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        public async Task<IDictionary<RpcHubConnection, object>> MulticastPropertiesAsync(DynamicProperties properties, bool oneWay = true, int maxDegreeOfParallelism = 0)
        {
            using (Tracing.Log.Hub.TraceEntryExit(m_tcms, "RpcHubClient.MulticastPropertiesAsync"))
            {
                // Zero or a negative value selects the default limit. For example, 4 processors
                // gives 4 * 8 = 32 concurrent calls.
                if (maxDegreeOfParallelism <= 0)
                {
                    maxDegreeOfParallelism = Environment.ProcessorCount * 8; // Magic number!
                }

                // A concurrent dictionary is needed because the per-connection lambdas complete on
                // different threads and add results at the same time.
                ConcurrentDictionary<RpcHubConnection, object> results = new ConcurrentDictionary<RpcHubConnection, object>();

                // The semaphore caps how many sends run at once. It is disposed only after WhenAll
                // completes, when no lambda can still wait on it or release it.
                using (SemaphoreSlim semaphore = new SemaphoreSlim(maxDegreeOfParallelism))
                {
                    // m_connections is read once here. Connections added or removed during the
                    // multicast are not included.
                    await Task.WhenAll(m_connections.Select(async (rpcHubConnection) =>
                    {
                        // Waiting happens inside each lambda, so every task is created up front
                        // and at most maxDegreeOfParallelism of them are past this point at a
                        // time.
                        await semaphore.WaitAsync().ConfigureAwait(false);

                        try
                        {
                            Tracing.Log.Hub.TraceInformation(m_tcms, "RpcHubClient.MulticastPropertiesAsync - [HostId='{0}', ConnectionId='{1}'] Sending...",
                                rpcHubConnection.HostId, rpcHubConnection.ConnectionId);

                            using (Tracing.Log.Hub.TracePerformance(m_tcms, "RpcHubClient.MulticastPropertiesAsync - [HostId='{0}', ConnectionId='{1}'] Took: {{Elapsed}}",
                                rpcHubConnection.HostId, rpcHubConnection.ConnectionId))
                            {
                                // The side is chosen per connection, so a hub that has both client
                                // and server connections reaches the right service on each one.
                                IRpcHub rpcHub = rpcHubConnection.Connection.
                                    GetChannel<IRpcHub>(rpcHubConnection.Connection.IsClient ? RpcHubServerServiceId : RpcHubClientServiceId);

                                // One-way sends add no entry on success, so the result holds only
                                // connections that failed.
                                if (oneWay)
                                {
                                    rpcHub.MulticastPropertiesOneWay(new Properties() { Dictionary = (Dictionary<string, object>)properties });
                                }
                                else
                                {
                                    Properties returnedProperties =
                                        await rpcHub.MulticastPropertiesAsync(new Properties() { Dictionary = (Dictionary<string, object>)properties }).ConfigureAwait(false);

                                    // Two-way results store the returned dictionary, so the value
                                    // type for a connection is either a dictionary or an
                                    // Exception.
                                    results.TryAdd(rpcHubConnection, returnedProperties.Dictionary);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures are recorded as the Exception object rather than rethrown,
                            // so one failing peer does not fault the whole multicast.
                            results.TryAdd(rpcHubConnection, ex);

                            // Errors are not traced once the hub is disposed, since calls failing
                            // during shutdown would only produce noise.
                            if (!IsDisposed)
                            {
                                Tracing.Log.Hub.TraceError(m_tcms,
                                    "RpcHubClient.MulticastPropertiesAsync - [HostId='{0}', ConnectionId='{1}'] Error: {2}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, ex);
                            }
                        }
                        finally
                        {
                            // The release sits in finally so a failed call still frees its slot.
                            // Without it, enough failures would leave the remaining connections
                            // waiting forever.
                            semaphore.Release();
                        }
                    })).ConfigureAwait(false);
                }

                // The dictionary contains only entries that were added, so a connection can be
                // absent from it.
                return results;
            }
        }

        /// <summary>
        /// For Each Connection Async, both one-way and two-way.
        /// </summary>
        /// <typeparam name="TResult">The type of the results for the two-way calls.</typeparam>
        /// <param name="call">The call delegate.</param>
        /// <param name="maxDegreeOfParallelism">Specifies the number of parallel calls made.</param>
        /// <exception cref="ObjectDisposedException">When this RpcHubClient object is disposed.</exception>
        public async Task<IDictionary<RpcHubConnection, object>> ForEachConnectionAsync<TResult>(Func<RpcHubConnection, Task<TResult>> call, int maxDegreeOfParallelism = 0)
        {
            using (Tracing.Log.Hub.TraceEntryExit(m_tcms, "RpcHubClient.ForEachConnectionAsync"))
            {
                // The default limit is the same as in MulticastPropertiesAsync, processors times
                // 8.
                if (maxDegreeOfParallelism <= 0)
                {
                    maxDegreeOfParallelism = Environment.ProcessorCount * 8; // Magic number!
                }

                // Results are added from concurrent continuations, so a thread-safe dictionary is
                // required.
                ConcurrentDictionary<RpcHubConnection, object> results = new ConcurrentDictionary<RpcHubConnection, object>();

                // The semaphore outlives every lambda because disposal waits for WhenAll.
                using (SemaphoreSlim semaphore = new SemaphoreSlim(maxDegreeOfParallelism))
                {
                    // The connection set is fixed when m_connections is read here.
                    await Task.WhenAll(m_connections.Select(async (rpcHubConnection) =>
                    {
                        await semaphore.WaitAsync().ConfigureAwait(false);

                        try
                        {
                            Tracing.Log.Hub.TraceInformation(m_tcms, "RpcHubClient.ForEachConnectionAsync - [HostId='{0}', ConnectionId='{1}'] Sending...",
                                rpcHubConnection.HostId, rpcHubConnection.ConnectionId);

                            using (Tracing.Log.Hub.TracePerformance(m_tcms, "RpcHubClient.ForEachConnectionAsync - [HostId='{0}', ConnectionId='{1}'] Took: {{Elapsed}}",
                                rpcHubConnection.HostId, rpcHubConnection.ConnectionId))
                            {
                                // The awaited TResult is stored as object. A failure stores the
                                // Exception instead, so callers must check the value type for each
                                // connection.
                                results.TryAdd(rpcHubConnection, await call(rpcHubConnection).ConfigureAwait(false));
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing call does not fault the overall task. Its exception
                            // becomes that connection's result.
                            results.TryAdd(rpcHubConnection, ex);

                            // Error tracing is skipped after disposal, when failures are expected.
                            if (!IsDisposed)
                            {
                                Tracing.Log.Hub.TraceError(m_tcms,
                                    "RpcHubClient.ForEachConnectionAsync - [HostId='{0}', ConnectionId='{1}'] Error: {2}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, ex);
                            }
                        }
                        finally
                        {
                            // Releasing in finally keeps the other tasks moving after a failure.
                            semaphore.Release();
                        }
                    })).ConfigureAwait(false);
                }

                return results;
            }
        }

        /// <summary>
        /// For Each Connection, One-Way.
        /// </summary>
        /// <param name="call">The call delegate.</param>
        public void ForEachConnectionOneWay(Action<RpcHubConnection> call)
        {
            using (Tracing.Log.Hub.TraceEntryExit(m_tcms, "RpcHubClient.ForEachConnectionOneWay"))
            {
                // This runs synchronously in array order with no catch, so an exception from call
                // stops the loop and reaches the caller, and later connections are skipped.
                foreach (RpcHubConnection connection in m_connections)
                {
                    call(connection);
                }
            }
        }
    }
}
