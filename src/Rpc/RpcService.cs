/*
 * Describes one RPC service as a contract interface plus a way to produce the object that serves
 * it for a connection. The constructors check that the contract is an interface and that the
 * service type implements it, then store a factory delegate taking the connection, accept data and
 * accept tag, which GetTarget calls. When only a type is given, IL is emitted at construction to
 * call the best matching constructor of that type. The Intercept methods first generate an
 * interceptor class around a base class, then either build it like a plain service type or wrap a
 * supplied instance factory so each new interceptor receives a freshly created intercepted object.
 * ServiceId and DisposeTarget stay writable only until m_operationInvokers is assigned.
 */
namespace Obrotro.Networking.WebSocket.Rpc
{
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;


    public class RpcService
    {
        /// <summary>
        /// Validates the contract and base class, fills in defaults, and has
        /// Core.InterceptionCompiler generate the interceptor type that routes calls through the
        /// method named by interceptorMethodName ("Forward" by default). implementationType
        /// defaults to the contract and serviceId to the contract's simple name.
        /// </summary>
        static public Type CreateInterceptorClass(Type contractType, Type baseClass, string serviceId = null, Type implementationType = null, string className = null, string interceptorMethodName = "Forward", bool allInterfaceMethods = true)
        {
            if (contractType == null)
            {
                throw new ArgumentNullException("contractType");
            }

            if (baseClass == null)
            {
                throw new ArgumentNullException("baseClass");
            }

            if (implementationType == null)
            {
                implementationType = contractType;
            }

            if (serviceId == null)
            {
                serviceId = contractType.Name;
            }

            // When no class name is given, one is derived from every input, so two interceptors
            // differing in base class, service id, implementation type, method name or
            // allInterfaceMethods get different names. className is still null inside the
            // concatenation, so it adds nothing between its colons. For contract IOrders the
            // result looks like "ServiceInterceptor_IOrders_" followed by the GUID with its
            // hyphens turned into underscores, which keeps the name a valid identifier.
            if (className == null)
            {
                className = "ServiceInterceptor_" + contractType.Name + "_" +
                    Diagnostics.Tracing.Rfc4122.GenerateGuidFromName(contractType.AssemblyQualifiedName + ":" + baseClass.AssemblyQualifiedName + ":" + serviceId + ":" +
                        implementationType.AssemblyQualifiedName + ":" + className + ":" + interceptorMethodName + ":" + allInterfaceMethods.ToString()).ToString().Replace('-', '_');
            }

            return Core.InterceptionCompiler.Instance.CreateInterceptorClass(className, baseClass, implementationType, interceptorMethodName, allInterfaceMethods, false);
        }

        /// <summary>
        /// The interceptor type returned here is handed to the two-argument constructor, so it is
        /// instantiated through CompileServiceInstanceFactory and needs a constructor taking
        /// (RpcConnection, object, object), (RpcConnection) or no arguments.
        /// </summary>
        static public RpcService Intercept(Type contractType, Type baseClass, string serviceId = null, Type implementationType = null, string className = null, string interceptorMethodName = "Forward", bool allInterfaceMethods = true)
        {
            if (implementationType == null)
            {
                implementationType = contractType;
            }

            if (serviceId == null)
            {
                serviceId = contractType.Name;
            }

            // serviceId is resolved here as well as inside CreateInterceptorClass because the same
            // value must also be stored on the returned service.
            var interceptorType = CreateInterceptorClass(contractType, baseClass, serviceId, implementationType, className, interceptorMethodName, allInterfaceMethods);
            // ServiceId is set in the initializer right after construction, while
            // m_operationInvokers is still null, so ThrowIfReadOnly does not fire.
            return new RpcService(contractType, interceptorType) { ServiceId = serviceId };
        }

        /// <summary>
        /// Takes an intercepted-object factory that ignores the connection; it is called once per
        /// target creation, so whether targets share one object depends only on what that factory
        /// returns.
        /// </summary>
        static public RpcService Intercept(Type contractType, Type baseClass, Func<object> interceptedServiceInstanceFactory, string serviceId = null, Type implementationType = null, string className = null, string interceptorMethodName = "Forward", bool allInterfaceMethods = true)
        {
            if (implementationType == null)
            {
                implementationType = contractType;
            }

            if (serviceId == null)
            {
                serviceId = contractType.Name;
            }

            var interceptorType = CreateInterceptorClass(contractType, baseClass, serviceId, implementationType, className, interceptorMethodName, allInterfaceMethods);
            // Compiled once per Intercept call; it throws at this point if the interceptor type
            // has none of the constructors that accept the intercepted contract.
            Func<RpcConnection, object, object, object, object> interceptorInstanceFactory = CompileInterceptorInstanceFactory(interceptorType, contractType);
            // The lambda matches the Func<RpcConnection, object, object, object> constructor: each
            // GetTarget call first builds the intercepted object, then passes it with the
            // connection data into the interceptor constructor.
            return new RpcService(
                contractType,
                interceptorType,
                (connection, acceptData, acceptTag) => interceptorInstanceFactory(connection, acceptData, acceptTag, interceptedServiceInstanceFactory())) { ServiceId = serviceId };
        }

        /// <summary>
        /// Same as the previous overload, except the intercepted object is created from the
        /// connection only.
        /// </summary>
        static public RpcService Intercept(Type contractType, Type baseClass, Func<RpcConnection, object> interceptedServiceInstanceFactory, string serviceId = null, Type implementationType = null, string className = null, string interceptorMethodName = "Forward", bool allInterfaceMethods = true)
        {
            if (implementationType == null)
            {
                implementationType = contractType;
            }

            if (serviceId == null)
            {
                serviceId = contractType.Name;
            }

            var interceptorType = CreateInterceptorClass(contractType, baseClass, serviceId, implementationType, className, interceptorMethodName, allInterfaceMethods);
            Func<RpcConnection, object, object, object, object> interceptorInstanceFactory = CompileInterceptorInstanceFactory(interceptorType, contractType);
            return new RpcService(
                contractType,
                interceptorType,
                (connection, acceptData, acceptTag) => interceptorInstanceFactory(connection, acceptData, acceptTag, interceptedServiceInstanceFactory(connection))) { ServiceId = serviceId };
        }

        /// <summary>
        /// Here the intercepted factory receives the connection, accept data and accept tag, so the
        /// wrapped object can depend on what was accepted for that connection.
        /// </summary>
        static public RpcService Intercept(Type contractType, Type baseClass, Func<RpcConnection, object, object, object> interceptedServiceInstanceFactory, string serviceId = null, Type implementationType = null, string className = null, string interceptorMethodName = "Forward", bool allInterfaceMethods = true)
        {
            if (implementationType == null)
            {
                implementationType = contractType;
            }

            if (serviceId == null)
            {
                serviceId = contractType.Name;
            }

            var interceptorType = CreateInterceptorClass(contractType, baseClass, serviceId, implementationType, className, interceptorMethodName, allInterfaceMethods);
            Func<RpcConnection, object, object, object, object> interceptorInstanceFactory = CompileInterceptorInstanceFactory(interceptorType, contractType);
            return new RpcService(
                contractType,
                interceptorType,
                (connection, acceptData, acceptTag) => interceptorInstanceFactory(connection, acceptData, acceptTag, interceptedServiceInstanceFactory(connection, acceptData, acceptTag))) { ServiceId = serviceId };
        }

        /// <summary>
        /// Generic shortcut that resolves the contract and base class from the type arguments and
        /// forwards to the Type-based overload.
        /// </summary>
        static public RpcService Intercept<TContract, TBase>(string serviceId = null, Type implementationType = null, string className = null, string interceptorMethodName = "Forward", bool allInterfaceMethods = true)
            => Intercept(typeof(TContract), typeof(TBase), serviceId, implementationType, className, interceptorMethodName, allInterfaceMethods);

        static public RpcService Intercept<TContract, TBase>(Type contractType, Type baseClass, Func<object> interceptedServiceInstanceFactory, string serviceId = null, Type implementationType = null, string className = null, string interceptorMethodName = "Forward", bool allInterfaceMethods = true)
            => Intercept(typeof(TContract), typeof(TBase), interceptedServiceInstanceFactory, serviceId, implementationType, className, interceptorMethodName, allInterfaceMethods);

        static public RpcService Intercept<TContract, TBase>(Type contractType, Type baseClass, Func<RpcConnection, object> interceptedServiceInstanceFactory, string serviceId = null, Type implementationType = null, string className = null, string interceptorMethodName = "Forward", bool allInterfaceMethods = true)
            => Intercept(typeof(TContract), typeof(TBase), interceptedServiceInstanceFactory, serviceId, implementationType, className, interceptorMethodName, allInterfaceMethods);

        static public RpcService Intercept<TContract, TBase>(Type contractType, Type baseClass, Func<RpcConnection, object, object, object> interceptedServiceInstanceFactory, string serviceId = null, Type implementationType = null, string className = null, string interceptorMethodName = "Forward", bool allInterfaceMethods = true)
            => Intercept(typeof(TContract), typeof(TBase), interceptedServiceInstanceFactory, serviceId, implementationType, className, interceptorMethodName, allInterfaceMethods);


        /// <summary>
        /// Chains to the internal constructor first, so the contract is verified to be an interface
        /// before ServiceType checks assignability against it.
        /// </summary>
        public RpcService(Type contractType, Type serviceType)
            : this(contractType, true)
        {
            if (serviceType == null)
            {
                throw new System.ArgumentNullException("serviceType");
            }

            // The ServiceType setter throws if serviceType does not implement the contract.
            ServiceType = serviceType;
            // Reads m_serviceType, which the setter has just assigned, so this must stay after the
            // assignment; a type without a usable constructor fails here rather than on the first
            // connection.
            m_serviceInstanceFactory = CompileServiceInstanceFactory(m_serviceType);
        }

        public RpcService(Type contractType, Type serviceType, Func<object> serviceInstanceFactory)
            : this(contractType, true)
        {
            if (serviceType == null)
            {
                throw new System.ArgumentNullException("serviceType");
            }

            if (serviceInstanceFactory == null)
            {
                throw new System.ArgumentNullException("serviceInstanceFactory");
            }

            ServiceType = serviceType;
            // Wraps the parameterless factory so all constructors store the same three-argument
            // delegate shape that GetTarget expects.
            m_serviceInstanceFactory = (connection, acceptData, acceptTag) => serviceInstanceFactory();
        }

        public RpcService(Type contractType, Type serviceType, Func<RpcConnection, object> serviceInstanceFactory)
            : this(contractType, true)
        {
            if (serviceType == null)
            {
                throw new System.ArgumentNullException("serviceType");
            }

            if (serviceInstanceFactory == null)
            {
                throw new System.ArgumentNullException("serviceInstanceFactory");
            }

            ServiceType = serviceType;
            m_serviceInstanceFactory = (connection, acceptData, acceptTag) => serviceInstanceFactory(connection);
        }

        /// <summary>
        /// The supplied factory already has the stored shape and is kept as is.
        /// </summary>
        public RpcService(Type contractType, Type serviceType, Func<RpcConnection, object, object, object> serviceInstanceFactory)
            : this(contractType, true)
        {
            if (serviceType == null)
            {
                throw new System.ArgumentNullException("serviceType");
            }

            if (serviceInstanceFactory == null)
            {
                throw new System.ArgumentNullException("serviceInstanceFactory");
            }

            ServiceType = serviceType;
            m_serviceInstanceFactory = serviceInstanceFactory;
        }

        /// <summary>
        /// Leaves m_serviceType and m_serviceInstanceFactory unset; callers that use it directly
        /// must supply the target another way.
        /// </summary>
        internal RpcService(Type contractType, bool disposeTarget = true)
        {
            if (contractType == null)
            {
                throw new ArgumentNullException("contractType");
            }

            if (!contractType.IsInterface)
            {
                throw new ArgumentException("contractType must be an interface", "contractType");
            }

            m_contractType = contractType;
            // Assigned to the field directly, bypassing the ServiceId setter and its checks.
            m_serviceId = contractType.Name;                // Default to the interface name as the service name
            m_disposeTarget = disposeTarget;
        }

        private RpcService()
        {
        }

        public Type ContractType
        {
            get
            {
                return m_contractType;
            }
        }

        /// <summary>
        /// The setter is internal, so after construction only this assembly can replace the service
        /// type, and only with a type that implements the contract.
        /// </summary>
        public Type ServiceType
        {
            get
            {
                return m_serviceType;
            }

            internal set
            {
                if (value == null)
                {
                    throw new System.ArgumentNullException("value");
                }

                if (!m_contractType.IsAssignableFrom(value))
                {
                    throw new System.ArgumentException("The specified service instance must implement TContract", "value");
                }

                m_serviceType = value;
            }
        }

        /// <summary>
        /// Rejects null and any id beginning with "*": "*Orders" throws ArgumentException, while
        /// "Orders*" is accepted. Both checks run before the read-only check.
        /// </summary>
        public string ServiceId
        {
            get
            {
                return m_serviceId;
            }

            set
            {
                if (value == null)
                {
                    throw new System.ArgumentNullException("value");
                }

                if (value.StartsWith("*", StringComparison.Ordinal))
                {
                    throw new ArgumentException("ServiceId cannot start with \"*\".", "value");
                }

                ThrowIfReadOnly();
                m_serviceId = value;
            }
        }

        /// <summary>
        /// Defaults to true for the public constructors and to whatever the internal constructor
        /// was given otherwise.
        /// </summary>
        public bool DisposeTarget
        {
            get
            {
                return m_disposeTarget;
            }

            set
            {
                ThrowIfReadOnly();
                m_disposeTarget = value;
            }
        }

        /// <summary>
        /// Unlike ServiceId and DisposeTarget, Tag can be changed at any time; nothing here reads
        /// it.
        /// </summary>
        public object Tag
        {
            get;
            set;
        }

        /// <summary>
        /// Virtual so a subclass can return an existing object instead of calling the factory; the
        /// base version creates a new target on every call.
        /// </summary>
        internal virtual object GetTarget(RpcConnection rpcConnection, object acceptData, object acceptTag)
        {
            return m_serviceInstanceFactory(rpcConnection, acceptData, acceptTag);
        }

        // Figures out how to instantiate the service object and returns
        // a pre-compiled lambda delegate to that target instantiator
        static private Func<RpcConnection, object, object, object> CompileServiceInstanceFactory(Type targetType)
        {
            // The method is attached to targetType with skipVisibility, so it can call private and
            // internal constructors; its parameters mirror the delegate: connection, accept data,
            // accept tag.
            var dynamicMethod = new DynamicMethod(
                targetType.FullName + ".CreateInstance",
                typeof(object),
                new Type[] { typeof(RpcConnection), typeof(object), typeof(object) },
                targetType,
                skipVisibility: true);
            ILGenerator ilGen = dynamicMethod.GetILGenerator();

            // Try binding to service target constructors in our order of preference.
            var targetConstructor = targetType.GetConstructor(
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                null,
                new Type[] { typeof(RpcConnection), typeof(object), typeof(object) },
                null);

            // Preference order is (RpcConnection, object, object), then (RpcConnection), then no
            // arguments; the first match found decides which arguments are pushed before Newobj.
            if (targetConstructor != null)
            {
                ilGen.Emit(OpCodes.Ldarg_0);    // arg0: RpcConnection
                ilGen.Emit(OpCodes.Ldarg_1);    // arg1: acceptData
                ilGen.Emit(OpCodes.Ldarg_2);    // arg2: acceptTag
            }
            else
            {
                targetConstructor = targetType.GetConstructor(
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(RpcConnection) },
                    null);

                if (targetConstructor != null)
                {
                    ilGen.Emit(OpCodes.Ldarg_0);    // arg0: RpcConnection
                }
                else
                {
                    // Reached only when neither connection-taking constructor exists; the
                    // connection and accept values are then dropped.
                    targetConstructor = targetType.GetConstructor(
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                        null,
                        System.Type.EmptyTypes,
                        null);

                    // Thrown while the service is being constructed, so a misconfigured type is
                    // reported before any connection arrives.
                    if (targetConstructor == null)
                    {
                        throw new InvalidOperationException(
                            string.Format(CultureInfo.CurrentCulture,
                                "Class: '{0}' should have at least one of: \n" +
                                "   .ctor()\n" +
                                "   .ctor(RpcConnection rpcConnection)\n" +
                                "   .ctor(RpcConnection rpcConnection, object acceptData, object acceptTag)",
                            targetType.FullName));
                    }
                }
            }
            // Newobj consumes exactly the arguments pushed by the chosen branch and leaves the new
            // instance on the stack for Ret.
            ilGen.Emit(OpCodes.Newobj, targetConstructor);
            ilGen.Emit(OpCodes.Ret);

            // Calling the resulting delegate costs a direct constructor call, with no reflection
            // invocation per connection.
            return (Func<RpcConnection, object, object, object>)dynamicMethod.CreateDelegate(typeof(Func<RpcConnection, object, object, object>));

        }

        // Figures out how to instantiate the interceptor target and returns
        // a pre-compiled lambda delegate to that target instantiator
        static private Func<RpcConnection, object, object, object, object> CompileInterceptorInstanceFactory(Type targetType, Type interceptedContractType)
        {
            // Create a dynamic method with the signature: object (RpcConnection, object, object, object interceptedTarget)
            var dynamicMethod = new DynamicMethod(
                targetType.FullName + ".CreateInstance",
                typeof(object),
                new Type[] { typeof(RpcConnection), typeof(object), typeof(object), typeof(object) },
                targetType,
                skipVisibility: true);
            // The fourth parameter carries the intercepted object; constructor lookups below match
            // it by interceptedContractType, while the delegate itself passes it as object.
            ILGenerator ilGen = dynamicMethod.GetILGenerator();

            // Try binding to interceptor target constructors in our order of preference.
            var targetConstructor = targetType.GetConstructor(
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                null,
                new Type[] { typeof(RpcConnection), typeof(object), typeof(object), interceptedContractType},
                null);

            // Preference order is (RpcConnection, object, object, contract), then (RpcConnection,
            // contract), then (contract).
            if (targetConstructor != null)
            {
                ilGen.Emit(OpCodes.Ldarg_0);    // arg0: RpcConnection
                ilGen.Emit(OpCodes.Ldarg_1);    // arg1: acceptData
                ilGen.Emit(OpCodes.Ldarg_2);    // arg2: acceptTag
                ilGen.Emit(OpCodes.Ldarg_3);    // arg3: T interceptedTarget
            }
            else
            {
                targetConstructor = targetType.GetConstructor(
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(RpcConnection), interceptedContractType },
                    null);

                if (targetConstructor != null)
                {
                    ilGen.Emit(OpCodes.Ldarg_0);    // arg0: RpcConnection
                    // Skips arguments 1 and 2, so the accept data and accept tag are not passed to
                    // this constructor.
                    ilGen.Emit(OpCodes.Ldarg_3);    // arg1: T interceptedTarget
                }
                else
                {
                    targetConstructor = targetType.GetConstructor(
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                        null,
                        new Type[] { interceptedContractType },
                        null);

                    if (targetConstructor != null)
                    {
                        // Only the intercepted object is passed; the connection and accept values
                        // are discarded.
                        ilGen.Emit(OpCodes.Ldarg_3);    // arg0: T interceptedTarget
                    }
                    else
                    {
                        throw new InvalidOperationException(
                            string.Format(CultureInfo.CurrentCulture,
                                "Class: '{0}' should have at least one of: \n" +
                                "   .ctor({1} implementation)\n" +
                                "   .ctor(RpcConnection rpcConnection, {1} implementation)\n" +
                                "   .ctor(RpcConnection rpcConnection, object acceptData, object acceptTag, {1} implementation)",
                            targetType.FullName,
                            interceptedContractType.Name));
                    }
                }
            }
            // Same tail as the service factory: construct with the pushed arguments and return the
            // instance as object.
            ilGen.Emit(OpCodes.Newobj, targetConstructor);
            ilGen.Emit(OpCodes.Ret);

            return (Func<RpcConnection, object, object, object, object>)dynamicMethod.CreateDelegate(typeof(Func<RpcConnection, object, object, object, object>));
        }

        /// <summary>
        /// Guards the setters of ServiceId and DisposeTarget; once m_operationInvokers is assigned,
        /// changing either throws InvalidOperationException.
        /// </summary>
        private void ThrowIfReadOnly()
        {
            if (m_operationInvokers != null)
            {
                throw new InvalidOperationException("This RpcService object is has already been bound");
            }
        }

        private readonly Type m_contractType;
        private Type m_serviceType;
        /// <summary>
        /// Internal and writable without the setter's checks, so code in this assembly can bypass
        /// the "*" rule.
        /// </summary>
        internal string m_serviceId;
        internal int m_serviceIndex;
        /// <summary>
        /// Null when the internal constructor is used without a later assignment; the public
        /// constructors always set it.
        /// </summary>
        internal Func<RpcConnection, object, object, object> m_serviceInstanceFactory;
        internal object m_serviceInstance;
        /// <summary>
        /// Doubles as the read-only marker: null means not yet bound, so settings may still change.
        /// </summary>
        internal Dictionary<string, OperationInvoker> m_operationInvokers;
        internal string m_shareTargetFrom;
        internal RpcService m_sharedTargetService;
        private bool m_disposeTarget;
    }
}
