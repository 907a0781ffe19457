using System;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Implementation of a Dynamic Proxy.
    /// Implements IDynamicMetaObjectProvider, IRpcProxy.
    /// Dispatches dynamically invoked methods to the invokers of the proxied contract.
    /// </summary>
    internal class RpcDynamicProxy : DynamicObject, IRpcProxy
    {
        /// <summary>
        /// Mapping between PascalCase method name and invoker.
        /// The invoker also encapsulates the method's signature.
        /// </summary>
        private readonly Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> m_invokers;

        /// <summary>
        /// The type of proxy.
        /// </summary>
        private readonly Type m_contractType;

        /// <summary>
        /// The shared-destination object we use to communicate with the service this proxy proxies.
        /// </summary>
        protected RpcConnection m_connection;

        /// <summary>
        /// The PascalCase name of the service we're proxying.
        /// </summary>
        protected readonly string m_serviceId;

        /// <summary>
        /// The amount of time before calls seeking a response give up and timeout.
        /// </summary>
        private TimeSpan m_sendTimeout;

        /// <summary>
        /// Factory for the statically typed proxy returned on conversion; its instance also serves
        /// as the lock for creating it.
        /// </summary>
        private readonly Func<RpcConnection, TimeSpan, object> m_getConvertProxy;

        private object m_convertProxy;

        public RpcDynamicProxy(Type contractType, RpcConnection sender, TimeSpan sendTimeout, string serviceId, Func<RpcConnection, TimeSpan, object> getConvertProxy)
        {
            m_contractType = contractType;
            m_connection = sender;
            m_sendTimeout = sendTimeout;
            // A null service id falls back to the contract type's short name.
            m_serviceId = serviceId ?? m_contractType.Name;
            m_getConvertProxy = getConvertProxy;

            // The invokers come from a shared cache keyed by owner, contract and service id, so
            // proxies for the same contract reuse one table.
            ProxyInvokersCache.Instance.GetOrCreateProxyInvokersDlr(
                m_connection.Owner,
                contractType,
                m_serviceId,
                out m_invokers
            );
        }

        /// <summary>
        /// The shared-destination object we use to communicate with the service this proxy proxies.
        /// </summary>
        public RpcConnection Connection => m_connection;

        /// <summary>
        /// The type of proxy.
        /// </summary>
        public Type ContractType => m_contractType;

        /// <summary>
        /// The PascalCase name of the service we're proxying.
        /// </summary>
        public string ServiceId => m_serviceId;

        /// <summary>
        /// The amount of time before calls seeking a response give up and timeout.
        /// </summary>
        public TimeSpan SendTimeout { get => m_sendTimeout; set => m_sendTimeout = value; }

        /// <summary>
        /// An <see cref="IEnumerable&lt;String&gt;"/> of the method names specified by the contract.
        /// </summary>
        public IEnumerable<string> InvokerNames => System.Linq.Enumerable.Select(m_invokers, (i) => i.Key);

        /// <summary>
        /// Extended from <see cref="DynamicObject"/>.  Our dynamic invokation path.
        /// </summary>
        /// <param name="binder">Specifying the dynamic method called by the object's caller.</param>
        /// <param name="args">The arguments to the dynamically called method.</param>
        /// <param name="result">The return value of the invocation.</param>
        /// <returns>True if the method dispatched successfully, false if not.</returns>
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, [NotNullWhen(true)] out object result)
        {
            // The key is built from the binder, so an unknown name or signature returns false and
            // the DLR raises its usual binding error.
            if (m_invokers.TryGetValue(MethodKeyHelper.GetMethodKeyDlr(binder), out var methodInvoker))
            {
                // Every call uses the current SendTimeout, so changing it affects later calls made
                // through this proxy.
                result = methodInvoker(m_connection, m_sendTimeout, args);
                return true;
            }
            else
            {
                result = null;
                return false;
            }
        }

        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            // Only conversions to the contract type or one of its base types are handled; others
            // go to the base class.
            if (binder.Type.IsAssignableFrom(m_contractType))
            {
                if ((result = m_convertProxy) == null)
                {
                    // To maintain type compatibility with the caller code (the convert happens inside the DLR runtime),
                    // the returned value must be static. If we proxy the call here it'll throw as the function will
                    // have the wrong return type. So simply cache the other proxy which will last for the life of this proxy.
                    lock (m_getConvertProxy)
                    {
                        if (m_convertProxy == null)
                        {
                            // Ensure we pass our internal send timeout and not a separately-cached one
                            var convertedProxy = m_getConvertProxy(m_connection, m_sendTimeout);
                            // The barrier makes sure the proxy is fully built before other threads
                            // can see it outside the lock.
                            Thread.MemoryBarrier();
                            m_convertProxy = convertedProxy;
                        }
                    }
                    result = m_convertProxy;
                }

                return true;
            }

            return base.TryConvert(binder, out result);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "RpcDynamicProxy [Contract={0}, ServiceId={1}, SendTimeout={2}, ConnectionId={3}]",
                                                                m_contractType, m_serviceId, m_sendTimeout, m_connection.ConnectionId);
        }
    }
}
