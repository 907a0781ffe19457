namespace Obrotro.Networking.WebSocket.Rpc
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Reflection.Emit;
    using System.Threading.Tasks;
    using Obrotro.Networking.WebSocket.Core;

    /// <summary>
    /// Dispatch-side counterpart of ProxyInvokersCache: one compiled invoker per operation of a
    /// contract, keyed by the operation id the proxies send. The tables depend only on the contract
    /// and on whether operations are filtered by OperationContractAttribute, so they are shared
    /// process-wide and never changed once built.
    /// </summary>
    internal sealed class DispatcherInvokersCache
    {
        public static readonly DispatcherInvokersCache Instance = new DispatcherInvokersCache();

        private static readonly MethodInfo s_getResult = typeof(DispatcherInvokersCache).GetMethod(nameof(GetResult), BindingFlags.NonPublic | BindingFlags.Static);

        private static readonly Func<Task, object> s_getNoResult = GetNoResult;

        private readonly ConcurrentDictionary<(Type, bool), Dictionary<string, OperationInvoker>> m_cache = new ConcurrentDictionary<(Type, bool), Dictionary<string, OperationInvoker>>();

        /// <summary>
        /// serviceType and serviceId do not change the table: invokers call the contract's methods
        /// through the interface, so they serve any target that implements the contract.
        /// </summary>
        public void GetOrCreateOperationInvokers(RpcClient owner, Type contractType, Type serviceType, string serviceId, out Dictionary<string, OperationInvoker> operationInvokers)
        {
            var knownTypesOptions = owner.m_options.m_knownTypesOptions ?? new KnownTypesOptions();
            operationInvokers = m_cache.GetOrAdd((contractType, knownTypesOptions.FilterByOperationContractAttribute), _ => Create(contractType, knownTypesOptions));
        }

        private static Dictionary<string, OperationInvoker> Create(Type contractType, KnownTypesOptions knownTypesOptions)
        {
            var isSvcUtilGeneratedInterface = MethodKeyHelper.IsSvcUtilGeneratedInterface(contractType);
            var operationInvokers = new Dictionary<string, OperationInvoker>(StringComparer.Ordinal);
            foreach (var methodInfo in KnownTypesHelper.GetContractOperations(contractType, knownTypesOptions))
            {
                var operationId = MethodKeyHelper.GetOperationContractName(methodInfo, isSvcUtilGeneratedInterface, out var isOneWay, out var isApm);
                // End methods are not operations. A Begin method is called under the id of its
                // synchronous twin, which serves it.
                if (operationId == null || isApm)
                {
                    continue;
                }

                // As on the proxy side, when a synchronous and an async method share an id, the
                // method whose own name equals the id wins; otherwise the first one stays.
                if (operationInvokers.ContainsKey(operationId) && operationId != methodInfo.Name)
                {
                    continue;
                }

                operationInvokers[operationId] = new OperationInvoker
                {
                    OperationId = operationId,
                    IsOneWay = isOneWay,
                    MethodInvoker = CompileMethodInvoker(methodInfo),
                    ContinuationFunction = GetContinuationFunction(methodInfo.ReturnType)
                };
            }
            return operationInvokers;
        }

        /// <summary>
        /// Emits <c>(target, args) => (object)((TContract)target).Method((T0)args[0], ...)</c>;
        /// void methods return null. The method is named after the operation's method, which
        /// Delegate.Method then reports.
        /// </summary>
        private static Func<object, object[], object> CompileMethodInvoker(MethodInfo methodInfo)
        {
            var method = new DynamicMethod(methodInfo.Name, typeof(object), new[] { typeof(object), typeof(object[]) }, typeof(DispatcherInvokersCache).Module, true);
            var generator = method.GetILGenerator();
            generator.Emit(OpCodes.Ldarg_0);
            generator.Emit(OpCodes.Castclass, methodInfo.DeclaringType);
            var parameterInfos = methodInfo.GetParameters();
            for (var i = 0; i < parameterInfos.Length; i++)
            {
                generator.Emit(OpCodes.Ldarg_1);
                generator.Emit(OpCodes.Ldc_I4, i);
                generator.Emit(OpCodes.Ldelem_Ref);
                generator.Emit(OpCodes.Unbox_Any, parameterInfos[i].ParameterType);
            }
            generator.Emit(OpCodes.Callvirt, methodInfo);
            if (methodInfo.ReturnType == typeof(void))
            {
                generator.Emit(OpCodes.Ldnull);
            }
            else if (methodInfo.ReturnType.IsValueType)
            {
                generator.Emit(OpCodes.Box, methodInfo.ReturnType);
            }
            generator.Emit(OpCodes.Ret);
            return (Func<object, object[], object>)method.CreateDelegate(typeof(Func<object, object[], object>));
        }

        /// <summary>
        /// Null for synchronous methods. Task&lt;T&gt; gives its boxed result and Task gives null;
        /// a faulted or canceled task throws, which faults the continuation.
        /// </summary>
        private static Func<Task, object> GetContinuationFunction(Type returnType)
        {
            if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
            {
                return (Func<Task, object>)s_getResult.MakeGenericMethod(returnType.GetGenericArguments()[0]).CreateDelegate(typeof(Func<Task, object>));
            }
            return typeof(Task).IsAssignableFrom(returnType) ? s_getNoResult : null;
        }

        private static object GetResult<T>(Task task) => ((Task<T>)task).GetAwaiter().GetResult();

        private static object GetNoResult(Task task)
        {
            task.GetAwaiter().GetResult();
            return null;
        }
    }
}
