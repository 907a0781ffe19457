/*
 * Caches, for each RPC client and service id, a map of compiled invoker delegates for a contract
 * interface's operations, a second map meant for dynamic (DLR) callers, and a factory that creates
 * the generated transparent proxy. GetOrCreate first scans a snapshot of the entry array without
 * locking, then rescans under the lock and, if there is still no match, runs Builder and appends
 * the new entry. Builder reflects over the contract's operations, compiles one DynamicMethod per
 * invoker that forwards to a send method on RpcConnection, and generates the proxy type. Entries
 * hold their client weakly; slots whose client was collected are nulled and later compacted on the
 * thread pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Resources;

namespace Obrotro.Networking.WebSocket.Rpc
{
    internal class ProxyInvokersCache
    {
        /// <summary>
        /// One shared cache for the process; entries are told apart by client instance and service
        /// id, so many clients can share it.
        /// </summary>
        public static readonly ProxyInvokersCache Instance = new ProxyInvokersCache();

        /// <summary>
        /// Returns the proxy factory and hands back the sync/async invoker map. An entry is matched
        /// on client and service id only, so a later call with another contractType gets the entry
        /// built first. requireDlrCompatible is only checked when a new entry is built; a cached
        /// entry is returned as it is.
        /// </summary>
        public Func<object> GetOrCreateProxyInvokers(
            RpcClient owner
          , Type contractType
          , string serviceId
          , bool requireDlrCompatible
          , out Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> invokers
        )
        {
            var entry = GetOrCreate(owner, contractType, serviceId, requireDlrCompatible);

            invokers = entry.Invokers;
            return entry.TransparentProxyFactory;
        }

        /// <exception cref="AggregateException"></exception>
        public void GetOrCreateProxyInvokersDlr(
            RpcClient owner
          , Type contractType
          , string serviceId
          , out Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> invokersDlr
        )
        {
            // Passing true makes a newly built entry that is not DLR compatible throw inside
            // GetOrCreate without being cached. A cached entry can still be incompatible, which
            // the check below covers; InvokersDlr is null exactly when DlrExceptions is set.
            var entry = GetOrCreate(owner, contractType, serviceId, true);

            invokersDlr = entry.InvokersDlr;
            if (entry.DlrExceptions != null)
            {
                throw entry.DlrExceptions;
            }
        }

        /// <summary>
        /// Grows by one slot per new entry; slots may be null after their client was collected. The
        /// fast path reads this field without the lock, so it is only replaced as a whole array.
        /// </summary>
        CacheEntry[] m_cacheEntries = Array.Empty<CacheEntry>();

        CacheEntry GetOrCreate(
            RpcClient owner
          , Type contractType
          , string serviceId
          , bool requireDlrCompatible
        )
        {
            // A local snapshot keeps the lock-free scan on one array even if a resize or
            // compaction swaps the field meanwhile. Scanning from the end checks the newest
            // entries first.
            var cacheEntries = m_cacheEntries;
            var count = cacheEntries.Length;
            CacheEntry cacheEntry;
            for (var i = count - 1; i >= 0; --i)
            {
                cacheEntry = cacheEntries[i];
                // The null check is needed because released slots are nulled, and because
                // Array.Resize publishes the grown array before its last slot is filled.
                if (cacheEntry != null && CacheEntry.IsMatch(cacheEntry, owner, serviceId))
                {
                    return cacheEntry;
                }
            }

            // Slow path: the scan is repeated under the lock because another thread may have added
            // the matching entry since the snapshot was read.
            lock (this)
            {
                CacheEntry entry = default;
                var hasReleasableEntry = default(bool);
                // Besides looking for a match, this pass nulls entries whose client is gone. It
                // stops at the match, so entries before it are not checked: with [dead A, matching
                // B], the scan starts at B, breaks, and A stays until a later pass.
                for (var i = m_cacheEntries.Length - 1; i >= 0; --i)
                {
                    cacheEntry = m_cacheEntries[i];
                    if (cacheEntry != null)
                    {
                        if (CacheEntry.IsMatch(cacheEntry, owner, serviceId))
                        {
                            entry = cacheEntry;
                            break;
                        }
                        else if (!cacheEntry.RpcClient.IsAlive)
                        {
                            m_cacheEntries[i] = null;
                            hasReleasableEntry = true;
                        }
                    }
                }

                if (entry == null)
                {
                    // All reflection, IL generation and proxy type creation run inside the lock,
                    // so concurrent callers for other clients wait until the build ends.
                    var builder = new Builder(contractType, owner, serviceId);

                    // An incompatible entry is thrown away rather than cached, so each such call
                    // builds it again and throws again.
                    if (requireDlrCompatible && builder.Entry.InvokersDlr == null)
                    {
                        throw builder.Entry.DlrExceptions;
                    }

                    entry = builder.Entry;

                    // The grown array becomes visible through the field before the new slot is
                    // set; lock-free readers see null there and skip it until the exchange below
                    // stores the entry.
                    var newIndex = m_cacheEntries.Length;
                    Array.Resize(ref m_cacheEntries, newIndex + 1);
                    Interlocked.Exchange(ref m_cacheEntries[newIndex], entry);
                }

                // Compaction is queued on the thread pool rather than done here. It takes the same
                // lock, copies the non-null entries into a new array and swaps the field, while
                // readers holding the old snapshot go on unaffected.
                if (hasReleasableEntry)
                {
                    ThreadPool.UnsafeQueueUserWorkItem(
                        delegate
                        {
                            lock (this)
                            {
                                var cacheEntries = m_cacheEntries.Where(pi => pi != null).EnumerableToVector();
                                Interlocked.Exchange(ref m_cacheEntries, cacheEntries);
                            }
                        }
                      , null
                    );
                }

                return entry;
            }
        }

        /// <summary>
        /// All work happens in the constructor; Entry is the only result, and the other fields are
        /// scratch state for one build.
        /// </summary>
        struct Builder
        {
            public readonly CacheEntry Entry;

            /// <summary>
            /// Starts true and turns false at the first DLR conflict; it never turns back, and
            /// later operations then skip the DLR work.
            /// </summary>
            bool m_isDlrCompatible;

            readonly Type m_contractType;
            readonly string m_serviceId;
            readonly Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> m_invokers;
            readonly Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> m_invokersDlr;
            readonly List<Exception> m_dlrExceptions;
            Func<object> m_transparentProxyFactory;
            /// <summary>
            /// Computed once per contract and passed to every GetOperationContractName call.
            /// </summary>
            readonly bool m_isSvcUtilGeneratedInterface;
            readonly KnownTypesOptions m_knownTypesOptions;

            /// <summary>
            /// Keys already used in the main invoker map; a repeat throws and aborts the build.
            /// </summary>
            readonly HashSet<string> m_operationIdHash;
            /// <summary>
            /// Keys already used in the DLR map; unlike the main map, a repeat only records an
            /// exception and turns off DLR support.
            /// </summary>
            readonly HashSet<string> m_operationIdHashDlr;
            /// <summary>
            /// Method keys seen for the DLR map, used to detect overloads it cannot tell apart.
            /// </summary>
            readonly HashSet<string> m_methodKeyHashDlr;

            public Builder(
                Type contractType
              , RpcClient owner
              , string serviceId
            )
            {
                m_contractType = contractType;
                m_serviceId = serviceId;
                m_invokers = new Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>>(
                    StringComparer.Ordinal
                );
                m_invokersDlr = new Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>>(
                    StringComparer.Ordinal
                );

                m_dlrExceptions = new List<Exception>();
                m_isSvcUtilGeneratedInterface = MethodKeyHelper.IsSvcUtilGeneratedInterface(m_contractType);

                m_operationIdHash = new HashSet<string>(
                    StringComparer.Ordinal
                );

                m_operationIdHashDlr = new HashSet<string>(
                    StringComparer.Ordinal
                );

                m_methodKeyHashDlr = new HashSet<string>(
                    StringComparer.Ordinal
                );

                Entry = default;
                m_isDlrCompatible = true;
                m_transparentProxyFactory = default;

                // Falls back to default KnownTypesOptions when the client's options hold none.
                m_knownTypesOptions = owner.m_options.m_knownTypesOptions ?? new KnownTypesOptions();
                Build();

                // The entry gets either the DLR map or an AggregateException of the collected
                // conflicts, never both.
                Entry = new CacheEntry(
                    owner
                  , m_serviceId
                  , m_invokers
                  , m_isDlrCompatible ? m_invokersDlr : null
                  , m_isDlrCompatible ? null : new AggregateException(m_dlrExceptions)
                  , m_transparentProxyFactory
                );
            }

            /// <summary>
            /// Compiles the invokers for every operation first, so a contract problem throws before
            /// any proxy type is generated.
            /// </summary>
            public void Build()
            {
                var operations = KnownTypesHelper.GetContractOperations(m_contractType, m_knownTypesOptions);

                foreach (var operation in operations)
                {
                    BuildInvoker(operation);
                }

                // The type name is "Proxy_", the contract name, "_" and a GUID derived from the
                // service id and the contract's assembly-qualified name, with hyphens turned into
                // underscores so the result works as a type name.
                var type = InterceptionCompiler.Instance.CreateProxyClass(
                    "Proxy_"
                  + m_contractType.Name + "_"
                  + Rfc4122.GenerateGuidFromName(m_serviceId + ":" + m_contractType.AssemblyQualifiedName).ToString()
                    .Replace('-', '_')
                  , typeof(RpcTransparentProxy)
                  , m_contractType
                  , false
                );

                m_transparentProxyFactory = CompileTransparentProxyFactory(type);
            }

            /// <summary>
            /// Handles three shapes: one-way methods, Begin/End asynchronous pairs, and plain
            /// methods that are sync or Task-returning. Members for which GetOperationContractName
            /// yields null get no invoker.
            /// </summary>
            void BuildInvoker(MethodInfo contractMethodInfo)
            {
                Type returnType;
                string methodName;
                string asyncMethodName;

                var operationId = MethodKeyHelper.GetOperationContractName(
                    contractMethodInfo
                  , m_isSvcUtilGeneratedInterface
                  , out var isOneWay
                  , out var isBegin
                );
                if (operationId == null)
                {
                    return; // not an "operation", ignore
                }

                var isAsyncMethod = OperationIdKeyHelper.IsAsyncMethod(contractMethodInfo);

                MethodInfo sendMethodInfo;
                MethodInfo sendAsyncMethodInfo;

                // A one-way call sends without waiting for a reply, so it must return void and
                // must not be async; it gets no async name and uses the one-way send.
                if (isOneWay)
                {
                    if (isAsyncMethod || contractMethodInfo.ReturnType != typeof(void))
                    {
                        throw new InvalidOperationException("OneWay operations must return void.");
                    }

                    methodName = contractMethodInfo.Name;
                    asyncMethodName = null;

                    sendMethodInfo = Constants.SendOneWayMethodInfo;
                    sendAsyncMethodInfo = null;
                }
                else if (isBegin)
                {
                    // A Begin method must be named "Begin..." and end with (AsyncCallback,
                    // object). The base method is looked up by removing the first five characters
                    // and matching the remaining parameter types, on the declaring type and then
                    // on each of its interfaces. Example: BeginGetUser(int, AsyncCallback, object)
                    // needs GetUser(int) and EndGetUser(IAsyncResult).
                    if (!contractMethodInfo.Name.StartsWith("Begin", StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException(
                            string.Format(
                                System.Globalization.CultureInfo.CurrentCulture
                              , "Method '{0}.{1}' does not start with \"Begin\" as expected."
                              , contractMethodInfo.DeclaringType.FullName, contractMethodInfo.Name
                            )
                        );
                    }

                    var par = contractMethodInfo.GetParameters();
                    if (par.Length < 2)
                    {
                        throw new InvalidOperationException(
                            string.Format(
                                System.Globalization.CultureInfo.CurrentCulture
                              , "Method '{0}.{1}' does not have at least two parameters as expected."
                              , contractMethodInfo.DeclaringType.FullName, contractMethodInfo.Name
                            )
                        );
                    }

                    if (par[par.Length - 2].ParameterType != typeof(AsyncCallback))
                    {
                        throw new InvalidOperationException(
                            string.Format(
                                System.Globalization.CultureInfo.CurrentCulture
                              , "Method '{0}.{1}' does not have a callback parameters as expected."
                              , contractMethodInfo.DeclaringType.FullName, contractMethodInfo.Name
                            )
                        );
                    }

                    if (par[par.Length - 1].ParameterType != typeof(object))
                    {
                        throw new InvalidOperationException(
                            string.Format(
                                System.Globalization.CultureInfo.CurrentCulture
                              , "Method '{0}.{1}' does not have a state parameters as expected."
                              , contractMethodInfo.DeclaringType.FullName, contractMethodInfo.Name
                            )
                        );
                    }

                    var parTypes = new Type[par.Length - 2];

                    for (var i = parTypes.Length - 1; i >= 0; --i)
                    {
                        parTypes[i] = par[i].ParameterType;
                    }

                    var baseMethodInfoName = contractMethodInfo.Name.Substring(5);
                    var baseMethodInfo = contractMethodInfo.DeclaringType.GetMethod(
                        baseMethodInfoName
                      , BindingFlags.Instance | BindingFlags.Public
                      , null
                      , parTypes
                      , null
                    );
                    if (baseMethodInfo == null)
                    {
                        foreach (var itf in contractMethodInfo.DeclaringType.GetInterfaces())
                        {
                            baseMethodInfo = itf.GetMethod(
                                baseMethodInfoName
                              , BindingFlags.Instance | BindingFlags.Public
                              , null
                              , parTypes
                              , null
                            );
                            if (baseMethodInfo != null)
                            {
                                break;
                            }
                        }
                    }

                    if (baseMethodInfo == null)
                    {
                        throw new InvalidOperationException(
                            string.Format(
                                System.Globalization.CultureInfo.CurrentCulture
                              , "Method '{0}.{1}' does not have a matching base methhod '{2}' as expected."
                              , contractMethodInfo.DeclaringType.FullName, contractMethodInfo.Name, baseMethodInfoName
                            )
                        );
                    }

                    // A void base method maps to object so the generic send and Task<T> have a
                    // usable type argument. The operation id is taken again from the base method,
                    // so Begin and End use the base operation's name.
                    returnType = baseMethodInfo.ReturnType == typeof(void) ? typeof(object) : baseMethodInfo.ReturnType;
                    operationId = MethodKeyHelper.GetOperationContractName(
                        baseMethodInfo
                      , m_isSvcUtilGeneratedInterface
                      , out isOneWay
                      , out isBegin
                    );

                    const string EndMethodNamePrefix = "End";
                    var endMethodInfoName = EndMethodNamePrefix + baseMethodInfoName;
                    var endMethodInfo = contractMethodInfo.DeclaringType.GetMethod(
                        endMethodInfoName
                      , BindingFlags.Instance | BindingFlags.Public
                      , null
                      , new Type[] { typeof(IAsyncResult) }
                      , null
                    );
                    if (endMethodInfo == null)
                    {
                        throw new InvalidOperationException(
                            string.Format(
                                System.Globalization.CultureInfo.CurrentCulture
                              , "Method '{0}.{1}' does not have a matching methhod '{2}' as expected."
                              , contractMethodInfo.DeclaringType.FullName, contractMethodInfo.Name, endMethodInfoName
                            )
                        );
                    }

                    // The End method must return exactly what the base method returns, since its
                    // invoker reads that type from the task result.
                    if (baseMethodInfo.ReturnType != endMethodInfo.ReturnType)
                    {
                        throw new InvalidOperationException(
                            string.Format(
                                System.Globalization.CultureInfo.CurrentCulture
                              , "Method '{0}.{1}' does not have the expected return type '{2}'."
                              , endMethodInfo.DeclaringType.FullName, endMethodInfo.Name, baseMethodInfo.ReturnType
                            )
                        );
                    }

                    // Begin gets an invoker that calls the generic begin send; End gets one that
                    // unwraps the result. Dictionary.Add throws on a repeated key. This branch
                    // returns before the DLR and duplicate-id steps, so Begin/End pairs get no DLR
                    // entries.
                    var beginEntryKey =
                        MethodKeyHelper.GetMethodKey(contractMethodInfo);
                    var beginEntryValue = CompileMethodInvoker(
                        Constants.BeginSendMethodInfo.MakeGenericMethod(returnType)
                      , m_serviceId
                      , operationId
                      , false
                    );
                    m_invokers.Add(beginEntryKey, beginEntryValue);

                    var endEntryKey =
                        MethodKeyHelper.GetMethodKey(endMethodInfo);
                    var endEntryValue = CompileEndMethodInvoker(
                        endMethodInfo
                      , m_serviceId
                      , operationId
                      , returnType
                    );
                    m_invokers.Add(endEntryKey, endEntryValue);

                    return;
                }
                else
                {
                    if (isAsyncMethod)
                    {
                        // For Task<T>, T is the reply type; non-generic Task and ValueTask use
                        // object.
                        var genericArguments = contractMethodInfo.ReturnType.GenericTypeArguments;
                        if (genericArguments.Length != 0)
                        {
                            returnType = genericArguments[0];
                        }
                        else
                        {
                            // will match Task and ValueTask.
                            returnType = typeof(object);
                        }

                        asyncMethodName = contractMethodInfo.Name;
                        // Removes the last five characters, on the basis that the name ends with
                        // "Async": "GetUserAsync" becomes "GetUser".
                        methodName = asyncMethodName.Substring(0, asyncMethodName.Length - "Async".Length);
                    }
                    else
                    {
                        if (contractMethodInfo.ReturnType == typeof(void))
                        {
                            returnType = typeof(object);
                        }
                        else
                        {
                            returnType = contractMethodInfo.ReturnType;
                        }

                        // A sync method gets the async name by appending: "GetUser" pairs with
                        // "GetUserAsync".
                        methodName = contractMethodInfo.Name;
                        asyncMethodName = methodName + "Async";
                    }

                    // Both send variants are made for every non-one-way method, so the DLR map can
                    // offer both the sync and the async name whichever form the contract declares.
                    sendAsyncMethodInfo = Constants.SendAsyncMethodInfo.MakeGenericMethod(returnType);
                    sendMethodInfo = Constants.SendMethodInfo.MakeGenericMethod(returnType);
                }

                // DLR support part
                Func<RpcConnection, TimeSpan, object[], object> invoker = null;
                Func<RpcConnection, TimeSpan, object[], object> invokerAsync = null;

                // A duplicate DLR operation id is recorded rather than thrown, so the main invoker
                // map can still be built for non-DLR callers.
                var operationIdDlr = OperationIdKeyHelper.GetOperationIdKeyDlr(
                    isAsyncMethod
                  , operationId
                  , contractMethodInfo
                );

                if (!m_operationIdHashDlr.Add(operationIdDlr))
                {
                    var message = string.Format(
                        System.Globalization.CultureInfo.CurrentCulture
                      , MainResources.WebSocketDynamicProxyFactory_Exception_DuplicateOperationContractAttributeNameProperty
                      , operationIdDlr
                    );
                    m_dlrExceptions.Add(new InvalidOperationException(message));
                    m_isDlrCompatible = false;
                }

                // Once DLR support is off, later operations skip the method key check too, so only
                // conflicts found up to that point are reported.
                if (m_isDlrCompatible)
                {
                    var methodKeyDlr = MethodKeyHelper.GetMethodKeyDlr(contractMethodInfo.Name, contractMethodInfo);

                    // Two members yielding the same DLR method key cannot be told apart by dynamic
                    // callers, so this turns off DLR support.
                    if (!m_methodKeyHashDlr.Add(methodKeyDlr))
                    {
                        var message = string.Format(
                            System.Globalization.CultureInfo.CurrentCulture
                          , MainResources.WebSocketDynamicProxyFactory_Exception_OverloadWithSameNumberOfParametersNotSupportedByDynamicProxy
                          , methodKeyDlr
                        );
                        m_dlrExceptions.Add(new InvalidOperationException(message));
                        m_isDlrCompatible = false;
                    }

                    // An invoker whose operation id equals the name overwrites the key; otherwise
                    // it only fills the key if nothing is there. So if a contract has both GetUser
                    // and GetUserAsync, each name ends up with the invoker from the method whose
                    // operation id matches it.
                    var key = MethodKeyHelper.GetMethodKeyDlr(methodName, contractMethodInfo);
                    if (operationId == methodName || !m_invokersDlr.ContainsKey(key))
                    {
                        m_invokersDlr[key] =
                            invoker = CompileMethodInvoker(sendMethodInfo, m_serviceId, operationId, isOneWay);
                    }

                    key = MethodKeyHelper.GetMethodKeyDlr(asyncMethodName, contractMethodInfo);
                    // One-way operations get only the sync-name DLR entry.
                    if (!isOneWay)
                    {
                        if (operationId == asyncMethodName || !m_invokersDlr.ContainsKey(key))
                        {
                            m_invokersDlr[key] = invokerAsync = CompileMethodInvoker(
                                sendAsyncMethodInfo
                              , m_serviceId
                              , operationId
                              , isOneWay
                            );
                        }
                    }
                }

                // WebSocket RPC sync/async part
                var operationIdKey = OperationIdKeyHelper.GetOperationIdKey(
                    isAsyncMethod
                  , operationId
                  , contractMethodInfo
                );

                // Unlike the DLR path, a duplicate here is fatal: the exception leaves the Builder
                // constructor, and nothing is cached.
                if (!m_operationIdHash.Add(operationIdKey))
                {
                    throw new InvalidOperationException(
                        string.Format(
                            System.Globalization.CultureInfo.CurrentCulture
                          , MainResources.WebSocketDynamicProxyFactory_Exception_DuplicateOperationContractAttributeNameProperty
                          , operationIdKey
                        )
                    );
                }

                // The main map is keyed by the contract method's own key. A delegate compiled for
                // the DLR map is reused; otherwise it is compiled here, with the async send for
                // Task-returning methods and the sync or one-way send for the rest.
                var k = MethodKeyHelper.GetMethodKey(contractMethodInfo);
                if (isAsyncMethod)
                {
                    if (invokerAsync == null)
                    {
                        invokerAsync = CompileMethodInvoker(sendAsyncMethodInfo, m_serviceId, operationId, isOneWay);
                    }

                    m_invokers.Add(k, invokerAsync);
                }
                else
                {
                    if (invoker == null)
                    {
                        invoker = CompileMethodInvoker(sendMethodInfo, m_serviceId, operationId, isOneWay);
                    }

                    m_invokers.Add(k, invoker);
                }
            }

            /// <summary>
            /// Generates the code
            /// <code>
            /// public object CreateInstance()
            /// {
            ///   RpcTransparentProxy transparentProxy = new Proxy_IFoo(); //the generated type inherit from RpcTransparentProxy
            ///   return transparentProxy;
            /// }
            /// </code>
            /// </summary>
            /// <exception cref="InvalidOperationException"></exception>
            static Func<object> CompileTransparentProxyFactory(Type targetType)
            {
                // The DynamicMethod is tied to the proxy type with visibility checks skipped, so a
                // non-public parameterless constructor can be called.
                var method = new DynamicMethod(
                    targetType.FullName + ".CreateInstance"
                  , typeof(object)
                  , Type.EmptyTypes
                  , targetType
                  , true
                );

                var ctor = targetType.GetConstructor(
                    BindingFlags.NonPublic
                  | BindingFlags.Public
                  | BindingFlags.Instance
                  , null
                  , Type.EmptyTypes
                  , null
                );
                // The factory only supports a parameterless constructor, so a proxy type without
                // one fails here at build time instead of at each creation.
                if (ctor == null)
                {
                    throw new InvalidOperationException($"Class: '{targetType.FullName}' should have a default constructor");
                }

                var generator = method.GetILGenerator();
                generator.Emit(OpCodes.Newobj, ctor);
                generator.Emit(OpCodes.Ret);

                return (Func<object>)method.CreateDelegate(typeof(Func<object>));
            }

            /// <summary>
            /// Produces a delegate (connection, timeout, args) that calls sendMethodInfo on the
            /// connection with the service id and operation id baked in as string constants.
            /// </summary>
            static Func<RpcConnection, TimeSpan, object[], object> CompileMethodInvoker(
                MethodInfo sendMethodInfo
              , string serviceId
              , string operationId
              , bool isOneWay
            )
            {
                var method = new DynamicMethod(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture
                  , "{0} for {1}.{2}"
                  , sendMethodInfo.ToString()
                  , serviceId
                  , operationId
                )
                  , typeof(object)
                  , new Type[] { typeof(RpcConnection), typeof(TimeSpan), typeof(object[]) }
                  , typeof(RpcConnection)
                  , true // dynamic method has more access
                );

                var generator = method.GetILGenerator();
                generator.Emit(OpCodes.Ldarg_0); //this : the session

                // The one-way send takes no timeout, so the TimeSpan argument is not loaded and is
                // ignored for one-way operations.
                if (!isOneWay)
                {
                    generator.Emit(OpCodes.Ldarg_1); //timeout : the TimeSpan
                }

                generator.Emit(OpCodes.Ldstr, serviceId);
                generator.Emit(OpCodes.Ldstr, operationId);
                generator.Emit(OpCodes.Ldarg_2); //parameters : object[]
                generator.EmitCall(OpCodes.Callvirt, sendMethodInfo, null);

                // The delegate always returns object: void sends yield null, value types are boxed
                // (an int from Send<int> becomes a boxed int), and references such as tasks are
                // returned as they are.
                if (sendMethodInfo.ReturnType == typeof(void))
                {
                    generator.Emit(OpCodes.Ldnull);
                }
                else if (sendMethodInfo.ReturnType.IsValueType)
                {
                    generator.Emit(OpCodes.Box, sendMethodInfo.ReturnType);
                }

                generator.Emit(OpCodes.Ret);

                return (Func<RpcConnection, TimeSpan, object[], object>)method.CreateDelegate(typeof(Func<RpcConnection, TimeSpan, object[], object>));
            }

            /// <summary>
            /// Connection and timeout are ignored; args[0] is the IAsyncResult passed to End, which
            /// must be a Task&lt;returnType&gt; or the cast throws InvalidCastException.
            /// </summary>
            static Func<RpcConnection, TimeSpan, object[], object> CompileEndMethodInvoker(
                MethodInfo endMethodInfo
              , string serviceId
              , string operationId
              , Type returnType
            )
            {
                var methodName = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture
                  , "{0} for {1}.{2}"
                  , endMethodInfo.ToString()
                  , serviceId
                  , operationId
                );
                var taskType = typeof(System.Threading.Tasks.Task<>).MakeGenericType(returnType);
                var resultMethodInfo = taskType
                        .GetProperty(nameof(System.Threading.Tasks.Task<object>.Result), BindingFlags.Public | BindingFlags.Instance)
                        .GetGetMethod();
                var method = new DynamicMethod(
                    methodName,
                    typeof(object),
                    new Type[] { typeof(RpcConnection), typeof(TimeSpan), typeof(object[]) }
                );
                var generator = method.GetILGenerator();

                if (returnType != typeof(void))
                {
                    generator.Emit(OpCodes.Ldarg_2);
                    generator.Emit(OpCodes.Ldc_I4_0); // always the first arg
                    generator.Emit(OpCodes.Ldelem_Ref);
                    generator.Emit(OpCodes.Castclass, taskType);
                    // Reading Task.Result blocks until the task completes and rethrows its failure
                    // wrapped in an AggregateException. Example: with a base method returning int,
                    // Task<int>.Result is read and boxed.
                    generator.EmitCall(OpCodes.Call, resultMethodInfo, null);
                    if (resultMethodInfo.ReturnType.IsValueType)
                    {
                        generator.Emit(OpCodes.Box, resultMethodInfo.ReturnType);
                    }
                }
                else
                {
                    generator.Emit(OpCodes.Ldnull);
                }

                generator.Emit(OpCodes.Ret);

                return (Func<RpcConnection, TimeSpan, object[], object>)method.CreateDelegate(typeof(Func<RpcConnection, TimeSpan, object[], object>));
            }
        }

        /// <summary>
        /// An immutable record of one build, shared by all lock-free readers after it is published.
        /// </summary>
        class CacheEntry
        {
            public readonly WeakReference RpcClient;
            public readonly string ServiceId;
            public readonly Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> Invokers;
            public readonly Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> InvokersDlr;
            public readonly AggregateException DlrExceptions;
            public readonly Func<object> TransparentProxyFactory;

            public CacheEntry(
                RpcClient owner
              , string serviceId
              , Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> invokers
              , Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> invokersDlr
              , AggregateException dlrExceptions
              , Func<object> transparentProxyFactory
            )
            {
                // Held weakly with resurrection tracking so the cache does not keep the client
                // alive; a collected client makes the entry unmatchable and due for removal.
                RpcClient = new WeakReference(owner, true);

                ServiceId = serviceId;
                Invokers = invokers;
                InvokersDlr = invokersDlr;
                DlrExceptions = dlrExceptions;
                TransparentProxyFactory = transparentProxyFactory;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static bool IsMatch(
                CacheEntry cacheEntry
              , RpcClient owner
              , string serviceId
            )
            {
                // The target is read once into a local, so it cannot be collected between the null
                // test and the comparison.
                var target = cacheEntry.RpcClient.Target;
                if (target == null)
                {
                    return false;
                }

                // The service id is compared by value (string equality is ordinal), and the client
                // by reference, so two equal client objects still get separate entries.
                return cacheEntry.ServiceId == serviceId
                    && ReferenceEquals(owner, target);
            }
        }
    }
}
