/*
 * Builds client proxies for an RPC contract and routes their calls to per-method invoker
 * delegates. Create gets a factory and an invoker table from ProxyInvokersCache for the
 * connection's owner, the contract type, the service id and the overloading flag, runs the
 * factory, and then calls Init, which has to run before the proxy is used. Invoke is protected, so
 * it is reached from derived proxy types; it finds the invoker by method key and calls it with the
 * proxy's connection, current send timeout and arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    [SecurityCritical]
    internal class RpcTransparentProxy : IRpcProxy
    {
        #region Internal Static Methods

        internal static TContract Create<TContract>(RpcConnection connection, TimeSpan sendTimeout, string serviceId, bool fullMethodOverloading)
        {
            Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> invokers;
            // The cache receives the negation of fullMethodOverloading; the object its factory
            // builds is cast to RpcTransparentProxy on the next line, so a factory producing any
            // other type makes Create throw InvalidCastException.
            var proxy = ProxyInvokersCache.Instance.GetOrCreateProxyInvokers(connection.Owner, typeof(TContract), serviceId, !fullMethodOverloading, out invokers).Invoke();
            ((RpcTransparentProxy) proxy).Init(typeof (TContract), connection, sendTimeout, serviceId, invokers);
            return (TContract) proxy;
        }

        #endregion Internal Static Methods

        #region Private Member Variables

        private Type m_contractType;
        private RpcConnection m_connection;
        /// <summary>
        /// Init replaces this empty table with the one the cache returned, so lookups use whatever
        /// comparer that table was built with.
        /// </summary>
        private Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> m_invokers = new Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>>(StringComparer.Ordinal);
        private string m_serviceId;
        private TimeSpan m_sendTimeout;

        #endregion Private Member Variables

        #region Constructor

        protected RpcTransparentProxy() { }

        #endregion Constructor

        #region Private Methods

        /// <summary>
        /// Initializes the proxy state
        /// </summary>
        /// <param name="contractType">Contract type</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Init(Type contractType, RpcConnection sender, TimeSpan sendTimeout, string serviceId, Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> invokers)
        {
            m_contractType = contractType;
            m_connection = sender;
            m_sendTimeout = sendTimeout;
            // A null serviceId falls back to the contract's simple type name, e.g. a contract
            // named ICalculator gets the service id ICalculator.
            m_serviceId = serviceId ?? m_contractType.Name;
            m_invokers = invokers;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected object Invoke(string methodKey, object[] args)
        {
            Func<RpcConnection, TimeSpan, object[], object> invoker;
            // A key absent from the table throws RpcOperationIdNotFoundException naming the
            // contract, service id, key and connection.
            if (m_invokers.TryGetValue(methodKey, out invoker))
                return invoker(m_connection, m_sendTimeout, args);
            throw new RpcOperationIdNotFoundException($"ContractType={m_contractType}, ServiceId={m_serviceId}, MethodKey={methodKey}, Connection={m_connection}");
        }

        #endregion Private Methods

        #region Public Methods

        public override string ToString()
        {
            // Reads m_connection.ConnectionId, so calling this before Init has set a connection
            // throws NullReferenceException.
            return string.Format(CultureInfo.InvariantCulture, "RpcTransparentProxy [Contract={0}, ServiceId={1}, SendTimeout={2}, ConnectionId={3}]", m_contractType, m_serviceId, m_sendTimeout, m_connection.ConnectionId);
        }

        #endregion Public Methods
        public RpcConnection Connection => m_connection;
        public Type ContractType => m_contractType;
        public string ServiceId => m_serviceId;

        /// <summary>
        /// The setter takes effect on the next Invoke, since each call reads m_sendTimeout afresh.
        /// </summary>
        public TimeSpan SendTimeout { get => m_sendTimeout; set => m_sendTimeout = value; }

        public IEnumerable<string> InvokerNames
        {
            get { return m_invokers.Select(i => i.Key); }
        }
    }
}
