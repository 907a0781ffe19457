/*
 * Describes how a service contract is exposed over an RpcConnection and builds the objects that
 * implement it. RpcProxy holds settings for one contract: service id, send timeout, overloading
 * mode and tag. Through Intercept, it can also hold a class generated at run time that wraps the
 * plain proxy. RpcProxyFactory turns those settings into proxies and caches one per connection in
 * the connection's m_proxies array: typed proxies sit at the service index, and dynamic ones sit
 * at an offset slot. RpcInterceptorProxyFactory builds the plain proxy through its base and hands
 * it to a compiled constructor of the interceptor class.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc {
    /// <summary>
    /// The base constructor still checks that TContract is an interface and throws otherwise.
    /// </summary>
    public sealed class RpcProxy<TContract> : RpcProxy {
        public RpcProxy() : base(typeof(TContract)) { }
    }

    public class RpcProxy {
        /// <summary>
        /// Without an explicit className, the name comes from a name-based GUID over all the other
        /// inputs, so the same inputs give the same name each time. className is null at that point
        /// and adds nothing to the hashed text. Hyphens become underscores to keep the name a valid
        /// identifier.
        /// </summary>
        public static Type CreateInterceptorClass(Type contractType, Type baseClass, Type implementationType = null, string className = null, string interceptorMethodName = "Forward", bool allInterfaceMethods = true, bool makeConstructorsPublic = false, string serviceId = null) {
            if (baseClass == null) {
                throw new ArgumentNullException("baseClass");
            }
            if (implementationType == null) {
                implementationType = contractType;
            }
            if (className == null) {
                className = "ProxyInterceptor_" + contractType.Name + "_" + Obrotro.Diagnostics.Tracing.Rfc4122.GenerateGuidFromName(contractType.AssemblyQualifiedName + ":" + baseClass.AssemblyQualifiedName + ":" + serviceId + ":" + implementationType.AssemblyQualifiedName + ":" + className + ":" + interceptorMethodName + ":" + allInterfaceMethods.ToString()).ToString().Replace('-', '_');
            }
            return InterceptionCompiler.Instance.CreateInterceptorClass(className, baseClass, contractType, implementationType, interceptorMethodName, allInterfaceMethods, makeConstructorsPublic);
        }
        /// <summary>
        /// Optional settings are copied only when supplied; a null leaves the property null, so the
        /// factory falls back to its own defaults.
        /// </summary>
        public static RpcProxy Intercept(Type contractType, Type baseClass, Type implementationType = null, string className = null, string interceptorMethodName = "Forward", bool allInterfaceMethods = true, bool makeConstructorsPublic = false, string serviceId = null, TimeSpan? sendTimeout = null, bool? fullMethodOverloading = null, object tag = null) {
            if (baseClass == null) {
                throw new ArgumentNullException("baseClass");
            }
            if (implementationType == null) {
                implementationType = contractType;
            }
            // serviceId is deliberately passed as null here, so it only sets the proxy's ServiceId
            // and does not change the generated class name.
            Type interceptorClass = CreateInterceptorClass(contractType, baseClass, implementationType, className, interceptorMethodName, allInterfaceMethods, makeConstructorsPublic, null);
            // Setting InterceptorType checks that the generated class really implements the
            // contract.
            RpcProxy rpcProxy = new RpcProxy(contractType) {
                InterceptorType = interceptorClass
            };
            if (serviceId != null) {
                rpcProxy.ServiceId = serviceId;
            }
            if (sendTimeout != null) {
                rpcProxy.SendTimeout = sendTimeout;
            }
            if (fullMethodOverloading != null) {
                rpcProxy.FullMethodOverloading = fullMethodOverloading;
            }
            if (tag != null) {
                rpcProxy.Tag = tag;
            }
            return rpcProxy;
        }
        public static RpcProxy Intercept<TContract, TBase>(Type implementationType = null, string className = null, string interceptorMethodName = "Forward", bool allInterfaceMethods = true, bool makeConstructorsPublic = false, string serviceId = null, TimeSpan? sendTimeout = null, bool? fullMethodOverloading = null, object tag = null) {
            return Intercept(typeof(TContract), typeof(TBase), implementationType, className, interceptorMethodName, allInterfaceMethods, makeConstructorsPublic, serviceId, sendTimeout, fullMethodOverloading, tag);
        }
        public RpcProxy(Type contractType) {
            if (contractType == null) {
                throw new ArgumentNullException("contractType");
            }
            if (!contractType.IsInterface) {
                throw new ArgumentException("contractType must be an interface", "contractType");
            }
            m_contractType = contractType;
        }
        private readonly Type m_contractType;
        public Type ContractType {
            get {
                return m_contractType;
            }
        }
        private Type m_interceptorType;
        public Type InterceptorType {
            get {
                return m_interceptorType;
            }
            internal set {
                if (value == null) {
                    throw new ArgumentNullException("value");
                }
                // The check runs against the contract type held by this instance, so it needs the
                // constructor to have run first.
                if (!m_contractType.IsAssignableFrom(value)) {
                    throw new ArgumentException("The specified interceptor instance must implement TContract", "value");
                }
                m_interceptorType = value;
            }
        }
        internal string m_serviceId;
        public string ServiceId {
            get {
                return m_serviceId;
            }
            // A leading "*" is rejected. The internal field can still be written directly inside
            // the assembly without these checks.
            set {
                if (value == null) {
                    throw new ArgumentNullException("value");
                }
                if (value.StartsWith("*", StringComparison.Ordinal)) {
                    throw new ArgumentException("ServiceId cannot start with \"*\".", "value");
                }
                m_serviceId = value;
            }
        }
        /// <summary>
        /// A null value means the factory decides: SendTimeout falls back to the client's timeout,
        /// and FullMethodOverloading falls back to true.
        /// </summary>
        public TimeSpan? SendTimeout { get; set; }
        public bool? FullMethodOverloading { get; set; }
        public object Tag { get; set; }
    }

    /// <summary>
    /// Wraps each plain proxy in an instance of the interceptor class. The RpcProxy must already
    /// have InterceptorType set, as Intercept does, because the constructor below compiles against
    /// it at once.
    /// </summary>
    internal class RpcInterceptorProxyFactory<TContract> : RpcProxyFactory<TContract> where TContract : class {
        public RpcInterceptorProxyFactory(RpcClient owner, int serviceIndex, RpcProxy rpcProxy)
            : base(owner, serviceIndex, rpcProxy) {
            m_rpcProxy = rpcProxy;
            // Compiled once per factory, so each later proxy creation costs only a delegate call.
            m_interceptorInstanceFactory = CompileInterceptorInstanceFactory(rpcProxy.InterceptorType);
        }
        private readonly RpcProxy m_rpcProxy;
        private readonly Func<RpcProxy, TContract, RpcConnection, TContract> m_interceptorInstanceFactory;
        public override TContract CreateProxy(RpcConnection rpcConnection, TimeSpan sendTimeout) {
            // The transparent proxy built by the base becomes the implementation argument of the
            // interceptor's constructor.
            return m_interceptorInstanceFactory(m_rpcProxy, base.CreateProxy(rpcConnection, sendTimeout), rpcConnection);
        }
        public override TContract CreateProxy(RpcConnection rpcConnection, TimeSpan sendTimeout, bool fullMethodOverloading) {
            return m_interceptorInstanceFactory(m_rpcProxy, base.CreateProxy(rpcConnection, sendTimeout, fullMethodOverloading), rpcConnection);
        }
        public override object CreateDynamicProxy(RpcConnection rpcConnection, TimeSpan sendTimeout) {
            // The untyped dynamic proxy is converted to TContract through a run-time bound cast
            // before it is wrapped.
            return m_interceptorInstanceFactory(m_rpcProxy, (TContract)(dynamic)base.CreateDynamicProxy(rpcConnection, sendTimeout), rpcConnection);
        }
        /// <summary>
        /// Emits IL that pushes the three arguments and calls the matching constructor. The method
        /// is tied to targetType with visibility checks skipped, so a non-public constructor found
        /// by the lookup can still be called.
        /// </summary>
        private static Func<RpcProxy, TContract, RpcConnection, TContract> CompileInterceptorInstanceFactory(Type targetType) {
            DynamicMethod dynamicMethod = new DynamicMethod(targetType.FullName + ".CreateInstance", typeof(TContract), new Type[] { typeof(RpcProxy), typeof(TContract), typeof(RpcConnection) }, targetType, true);
            ConstructorInfo constructor = targetType.GetConstructor(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                null,
                new Type[] { typeof(RpcProxy), typeof(TContract), typeof(RpcConnection) },
                null);
            if (constructor == null) {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Class: '{0}' should have the following constructor: {1}(RpcProxy rpcProxy, {2} implementation, RpcConnection rpcConnection)", targetType.FullName, targetType.Name, typeof(TContract).Name));
            }
            ILGenerator il = dynamicMethod.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Newobj, constructor);
            // The new object is cast to TContract so the delegate's return type holds.
            il.Emit(OpCodes.Castclass, typeof(TContract));
            il.Emit(OpCodes.Ret);
            return (Func<RpcProxy, TContract, RpcConnection, TContract>)dynamicMethod.CreateDelegate(typeof(Func<RpcProxy, TContract, RpcConnection, TContract>));
        }
    }

    /// <summary>
    /// Turns one contract's RpcProxy settings into proxy objects for a connection and caches them
    /// in that connection's m_proxies array.
    /// </summary>
    internal class RpcProxyFactory<TContract> : IRpcProxyFactory<TContract>, IRpcProxyFactory where TContract : class {
        private readonly RpcClient m_owner;
        public RpcClient Owner {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return m_owner;
            }
        }
        public Type ContractType {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return typeof(TContract);
            }
        }
        internal string m_serviceId;
        public string ServiceId {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return m_serviceId;
            }
        }
        private readonly int m_serviceIndex;
        private readonly TimeSpan m_sendTimeout;
        public TimeSpan SendTimeout {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return m_sendTimeout;
            }
        }
        /// <summary>
        /// Stays true unless the RpcProxy supplies a value.
        /// </summary>
        private readonly bool m_fullMethodOverloading = true;
        public bool FullMethodOverloading {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                return m_fullMethodOverloading;
            }
        }
        public RpcProxyFactory(RpcClient owner, int serviceIndex, RpcProxy rpcProxy) {
            m_owner = owner;
            m_serviceIndex = serviceIndex;
            // A missing service id falls back to the contract's simple type name, for example
            // IOrderService gives "IOrderService".
            m_serviceId = rpcProxy.ServiceId ?? typeof(TContract).Name;
            if (rpcProxy.FullMethodOverloading != null) {
                m_fullMethodOverloading = rpcProxy.FullMethodOverloading.Value;
            }
            if (rpcProxy.SendTimeout != null) {
                m_sendTimeout = rpcProxy.SendTimeout.Value;
            }
            else {
                m_sendTimeout = m_owner.SendTimeout;
            }
        }
        /// <summary>
        /// Double-checked locking: an unlocked read first, then a second read under a lock on the
        /// connection. The memory barrier makes sure the proxy is fully built before its reference
        /// becomes visible to the unlocked read.
        /// </summary>
        public virtual TContract GetProxy(RpcConnection rpcConnection) {
            TContract instance = (TContract)rpcConnection.m_proxies[m_serviceIndex];
            if (instance == null) {
                lock (rpcConnection) {
                    instance = (TContract)rpcConnection.m_proxies[m_serviceIndex];
                    if (instance == null) {
                        instance = CreateProxy(rpcConnection, m_sendTimeout);
                        System.Threading.Thread.MemoryBarrier();
                        rpcConnection.m_proxies[m_serviceIndex] = instance;
                    }
                }
            }
            return instance;
        }
        public virtual TContract CreateProxy(RpcConnection rpcConnection, TimeSpan sendTimeout) {
            return RpcTransparentProxy.Create<TContract>(rpcConnection, sendTimeout, m_serviceId, m_fullMethodOverloading);
        }
        public virtual TContract CreateProxy(RpcConnection rpcConnection, TimeSpan sendTimeout, bool fullMethodOverloading) {
            return RpcTransparentProxy.Create<TContract>(rpcConnection, sendTimeout, m_serviceId, fullMethodOverloading);
        }
        public virtual object GetDynamicProxy(RpcConnection rpcConnection) {
            // Dynamic proxies sit after the typed slots. With three factories, service index 1
            // maps to slot 4.
            int proxyIndex = m_serviceIndex + m_owner.m_proxyFactories.Count;
            object instance;
            try {
                instance = rpcConnection.m_proxies[proxyIndex];
                if (instance == null) {
                    lock (rpcConnection) {
                        instance = rpcConnection.m_proxies[proxyIndex];
                        if (instance == null) {
                            instance = CreateDynamicProxy(rpcConnection, m_sendTimeout);
                            System.Threading.Thread.MemoryBarrier();
                            rpcConnection.m_proxies[proxyIndex] = instance;
                        }
                    }
                }
            }
            catch (IndexOutOfRangeException) {
                lock (rpcConnection) {
                    int capacity = rpcConnection.m_proxies.Length;
                    // The length is checked again because another thread may already have grown
                    // the array while this one waited for the lock.
                    if (capacity <= proxyIndex) {
                        // Doubling a capacity of 4 gives 8, enough for slot 4 in the example
                        // above.
                        Array.Resize(ref rpcConnection.m_proxies, capacity * 2);
                        rpcConnection.m_proxies[proxyIndex] = instance = CreateDynamicProxy(rpcConnection, m_sendTimeout);
                    }
                    else {
                        instance = rpcConnection.m_proxies[proxyIndex];
                        if (instance == null) {
                            instance = CreateDynamicProxy(rpcConnection, m_sendTimeout);
                            System.Threading.Thread.MemoryBarrier();
                            rpcConnection.m_proxies[proxyIndex] = instance;
                        }
                    }
                }
            }
            return instance;
        }
        public virtual object CreateDynamicProxy(RpcConnection rpcConnection, TimeSpan sendTimeout) {
            // The dynamic proxy gets GetConvertProxy as a callback, so it can hand out the typed
            // proxy on request.
            return new RpcDynamicProxy(typeof(TContract), rpcConnection, sendTimeout, m_serviceId, GetConvertProxy);
        }
        /// <summary>
        /// Returns the cached typed proxy for this connection. The timeout set here changes that
        /// shared cached instance, not a copy.
        /// </summary>
        private object GetConvertProxy(RpcConnection rpcConnection, TimeSpan sendTimeout) {
            object result = GetProxy(rpcConnection);
            ((IRpcProxy)result).SendTimeout = sendTimeout;
            return result;
        }
    }
}
