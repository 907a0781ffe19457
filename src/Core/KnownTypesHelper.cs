/*
 * Collects the data types that RPC contracts exchange so they can be registered as known types.
 * ScanInbound and ScanOutbound both run Process, which adds concrete types directly and hands
 * interfaces to ScanContract. ScanContract walks ServiceKnownTypeAttribute entries and each
 * operation from GetContractOperations, and ScanOperation passes parameter, unwrapped return and
 * fault types to RecurseType. RecurseType follows public instance properties and fields, array
 * elements and generic arguments, while IncludeInKnownTypes decides what lands in the shared
 * result set. KnownTypesOptions flags change both which operations are scanned and how members are
 * followed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.ServiceModel;
using System.Linq.Expressions;

using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Networking.WebSocket.Core
{
	public static class KnownTypesHelper
	{
		private const BindingFlags InstancePublic = BindingFlags.Instance | BindingFlags.Public;

		/// <summary>
		/// Selects which parts of an operation ScanContract and ScanOperation inspect; Inbound
		/// covers return types while Outbound leaves them out, and neither of them includes Fault.
		/// </summary>
		[Flags]
		private enum WhatToScan
		{
			None = 0,
			ReturnType = 1 << 0,
			Parameters = 1 << 1,
			Fault = 1 << 2,
			ServiceKnownTypes = 1 << 3,

			Inbound = ReturnType | Parameters | ServiceKnownTypes,
			Outbound = Parameters | ServiceKnownTypes,
			All = ReturnType | Parameters | Fault | ServiceKnownTypes,
		}
		/// <summary>
		/// A null options object is replaced by a default one, so the scan filters by
		/// DataContractAttribute and OperationContractAttribute.
		/// </summary>
		public static IEnumerable<Type> ScanInbound(IEnumerable<Type> rpcServices, KnownTypesOptions knownTypesOptions)
		{
			if (knownTypesOptions == null)
			{
				knownTypesOptions = new KnownTypesOptions();
			}
			return Process(rpcServices, WhatToScan.Inbound, knownTypesOptions);
		}
		public static IEnumerable<Type> ScanOutbound(IEnumerable<Type> rpcProxies, KnownTypesOptions knownTypesOptions)
		{
			if (knownTypesOptions == null)
			{
				knownTypesOptions = new KnownTypesOptions();
			}
			return Process(rpcProxies, WhatToScan.Outbound, knownTypesOptions);
		}
		/// <summary>
		/// Returns null for a null sequence and Type.EmptyTypes when nothing was collected; the
		/// HashSet drops duplicates that arrive from several contracts.
		/// </summary>
		private static IEnumerable<Type> Process(IEnumerable<Type> knownTypes, WhatToScan whatToScan, KnownTypesOptions knownTypesOptions)
		{
			if (knownTypes == null) { return null; }

			var result = new HashSet<Type>();

			foreach (Type knownType in knownTypes)
			{
				if (knownType.IsInterface)
				{
					// known type is an interface, scan it
					ScanContract(result, knownType, whatToScan, knownTypesOptions);
					continue;
				}
				// With DataContract filtering on, a listed concrete type that lacks the attribute
				// aborts the whole call with ArgumentException instead of being skipped.
				if (knownTypesOptions.FilterByDataContractAttribute && !knownType.IsDefined(typeof(DataContractAttribute)))
				{
					// validate DataContractAttribute
					throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "The supplied known type {0} is not marked with DataContractAttribute.", knownType.FullName), "knownTypes");
				}
				result.Add(knownType);
			}

			return (result.Count > 0 ? result : Type.EmptyTypes);
		}
		private static void ScanContract(HashSet<Type> result, Type contract, WhatToScan whatToScan, KnownTypesOptions knownTypesOptions)
		{
			// Attributes are read with inherit set to true; each listed type must still pass
			// IncludeInKnownTypes before its members are walked.
			if ((whatToScan & WhatToScan.ServiceKnownTypes) != 0)
			{
				// scan for service known types on the contract
				var knownTypes = contract.GetCustomAttributes<ServiceKnownTypeAttribute>(true).Select(att => att.Type);
				foreach (Type knownType in knownTypes)
				{
					if (!IncludeInKnownTypes(knownType, knownTypesOptions)) { continue; }
                    RecurseType(result, knownType, knownTypesOptions);
				}
			}

			// get all methods to be scanned
			var methodInfos = GetContractOperations(contract, knownTypesOptions);

			// and scan every method
			foreach (var methodInfo in methodInfos)
			{
				ScanOperation(result, methodInfo, whatToScan, knownTypesOptions);
			}
		}
		private static void ScanOperation(HashSet<Type> result, MethodInfo methodInfo, WhatToScan whatToScan, KnownTypesOptions knownTypesOptions)
		{
			if ((whatToScan & WhatToScan.ServiceKnownTypes) != 0)
			{
				// inspect service known types
				var knownTypes = methodInfo.GetCustomAttributes<ServiceKnownTypeAttribute>(true).Select(att => att.Type);
				foreach (Type knownType in knownTypes)
				{
					if (!IncludeInKnownTypes(knownType, knownTypesOptions)) { continue; }
                    RecurseType(result, knownType, knownTypesOptions);
				}
			}
			if ((whatToScan & WhatToScan.Parameters) != 0)
			{
				// inspect all parameter types
				foreach (var parameterInfo in methodInfo.GetParameters())
				{
					// An out parameter throws NotSupportedException for the whole scan, even when
					// its type would have been excluded.
					if (parameterInfo.IsOut || parameterInfo.IsRetval)
					{
						throw new NotSupportedException(string.Format("Out/Retval parameters are not supported. [Parameter {0} in method {1}]", parameterInfo.Name, methodInfo.Name));
					}

					if (!IncludeInKnownTypes(parameterInfo.ParameterType, knownTypesOptions)) { continue; }
					RecurseType(result, parameterInfo.ParameterType, knownTypesOptions);
				}
			}
			if ((whatToScan & WhatToScan.ReturnType) != 0)
			{
				// inspect return type
				var returnType = UnwrapReturnType(methodInfo.ReturnType);
				if (IncludeInKnownTypes(returnType, knownTypesOptions))
				{
                    RecurseType(result, returnType, knownTypesOptions);
				}
			}
			if ((whatToScan & WhatToScan.Fault) != 0)
			{
				// inspect Fault attributes
				foreach (var attribute in methodInfo.GetCustomAttributes(typeof(FaultContractAttribute)))
				{
					var att = (FaultContractAttribute)attribute;
					if (!IncludeInKnownTypes(att.DetailType, knownTypesOptions)) { continue; }

					RecurseType(result, att.DetailType, knownTypesOptions);
				}
			}
		}
		/// <summary>
		/// Types already collected are skipped; each top-level walk gets its own covered set, which
		/// stops cycles such as a type whose property refers back to that type.
		/// </summary>
		private static void RecurseType(HashSet<Type> result, Type type, KnownTypesOptions knownTypesOptions)
		{
			if (result.Contains(type)) { return; }
			var covered = new HashSet<Type>();
			RecurseType(result, covered, type, knownTypesOptions);
		}
		private static void RecurseType(HashSet<Type> result, HashSet<Type> covered, Type type, KnownTypesOptions knownTypesOptions)
		{
			covered.Add(type);
			// When filtering by DataContractAttribute, the members of every type are walked;
			// without the filter, IEnumerable types are not walked member by member and are
			// handled by the array and generic branches below.
			if (knownTypesOptions.FilterByDataContractAttribute || !typeof(IEnumerable).IsAssignableFrom(type))
			{
				// inspect all properties of type
				foreach (var propertyInfo in type.GetProperties(InstancePublic))
				{
					// Under filtering, only member types that carry DataContractAttribute are
					// followed, so a member typed as an array or a generic collection of contracts
					// is not followed.
					if (knownTypesOptions.FilterByDataContractAttribute && !(propertyInfo.PropertyType.IsDefined(typeof(DataContractAttribute))))
					{
						continue;
					}

					if (covered.Contains(propertyInfo.PropertyType)) { continue; }
					RecurseType(result, covered, propertyInfo.PropertyType, knownTypesOptions);
				}

				// inspect all members of type
				foreach (var fieldInfo in type.GetFields(InstancePublic))
				{
					if (knownTypesOptions.FilterByDataContractAttribute && !(fieldInfo.FieldType.IsDefined(typeof(DataContractAttribute))))
					{
						continue;
					}

					if (covered.Contains(fieldInfo.FieldType)) { continue; }
					RecurseType(result, covered, fieldInfo.FieldType, knownTypesOptions);
				}
			}

			// In filter mode the type is added only if IncludeInKnownTypes accepts it, and the
			// array and generic branches are never reached.
			if (knownTypesOptions.FilterByDataContractAttribute)
			{
                if (IncludeInKnownTypes(type, knownTypesOptions))
                {
                    result.Add(type);
                }
				return;
			}

			// Without filtering, interfaces are never added, and accepted types are added as they
			// are, without unwrapping.
			if (type.IsInterface) return;

			if (IncludeInKnownTypes(type, knownTypesOptions))
			{
				result.Add(type);
				return;
			}

			// Arrays and generic types reach this point only after IncludeInKnownTypes rejected
			// them; they are still added once their element or argument types are walked, while
			// other rejected types are not added.
			if (type.IsArray)
			{
				RecurseType(result, covered, type.GetElementType(), knownTypesOptions);
				result.Add(type);
				return;
			}

			if (type.IsGenericType)
			{
				// also recurse generic parameters
				var genericParameters = type.GetGenericArguments();
				foreach (var genericParameterType in genericParameters)
				{
					RecurseType(result, covered, genericParameterType, knownTypesOptions);
				}

				result.Add(type);
				return;
			}
		}

		private static Type UnwrapReturnType(Type type)
		{
			if (typeof(Task).IsAssignableFrom(type))
			{
				if (type.IsGenericType)
				{
					return type.GetGenericArguments()[0];
				}
				return typeof(void);
			}
			return type;
		}

		private static bool IncludeInKnownTypes(Type type, KnownTypesOptions knownTypesOptions)
		{
			// When a callback is supplied, its result decides inclusion.
			if (knownTypesOptions.IncludeType!=null)
            {
				return knownTypesOptions.IncludeType(type, knownTypesOptions);
			}

			// Without a callback, primitives, strings and the listed framework types are never
			// known types; after ShouldSkipType, only types marked DataContract or Serializable
			// pass.
			if (type.IsPrimitive
				|| type == typeof(void) || type == typeof(object) || type == typeof(ValueType)
				|| type == typeof(Nullable)
				|| type == typeof(string)
				|| type == typeof(decimal) || type == typeof(Guid) || type == typeof(System.TimeSpan)
				|| type == typeof(DateTime) || type == typeof(DateTimeOffset)
				|| type == typeof(ExtensionDataObject))
			{
				return false;
			}

			if (ShouldSkipType(type))
			{
				return false;
			}

			if (type.IsDefined(typeof(DataContractAttribute)) || type.IsDefined(typeof(SerializableAttribute)))
			{
				// known types is DataContract, return
				return true;
			}

			return false;
		}

		/// <summary>
		/// Reports framework shapes that are excluded even when they carry SerializableAttribute:
		/// string-to-object dictionaries, streams, Type, delegates, lambda expressions and the
		/// listed generic definitions.
		/// </summary>
		private static bool ShouldSkipType(Type type)
		{
			if (typeof(IDictionary<string, object>).IsAssignableFrom(type)
				|| typeof(IEnumerable<>).IsAssignableFrom(type)
				|| typeof(IList<>).IsAssignableFrom(type)
				|| typeof(IReadOnlyList<>).IsAssignableFrom(type)
				|| typeof(ISet<>).IsAssignableFrom(type)
				|| (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(KeyValuePair<,>)))
				|| (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Tuple<>))
				|| (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ValueTuple<>))
				|| typeof(Stream).IsAssignableFrom(type)
				|| type == typeof(Type)
				|| typeof(Delegate).IsAssignableFrom(type)
				|| typeof(LambdaExpression).IsAssignableFrom(type))
				return true;

			return false;
		}


		private static IEnumerable<Type> s_knownTypes = Type.EmptyTypes;

		/// <summary>
		/// Operations marked with OperationContractAttribute take priority; if the filter leaves
		/// none, every public method of the contract and its inherited interfaces is scanned
		/// instead, so an unattributed contract is still covered.
		/// </summary>
		internal static IEnumerable<MethodInfo> GetContractOperations(Type contract, KnownTypesOptions knownTypesOptions)
		{
			var operationsWithAttribute = GetContractOperationsWithAttribute(contract, knownTypesOptions);
			if (operationsWithAttribute.Any())
			{
				return operationsWithAttribute;
			}

			// fallback to get all the methods of the interface
			return GetAllContractMethods(contract);
		}

		private static IEnumerable<MethodInfo> GetAllContractMethods(Type contract)
		{
			// GetInterfaces on an interface returns its inherited interfaces, so inherited
			// operations come first, followed by the contract's own methods when it is an
			// interface.
			foreach (Type contractType in contract.GetInterfaces())
			{
				foreach (MethodInfo operation in contractType.GetMethods(InstancePublic))
				{
					yield return operation;
				}
			}
			if (contract.IsInterface)
			{
				foreach (var operation in contract.GetMethods(InstancePublic))
				{
					yield return operation;
				}
			}
		}
		private static IEnumerable<MethodInfo> GetContractOperationsWithAttribute(Type contract, KnownTypesOptions knownTypesOptions)
		{
			foreach (Type contractType in contract.GetInterfaces())
			{
				IEnumerable<MethodInfo> operations = contractType.GetMethods(InstancePublic);
				if (knownTypesOptions.FilterByOperationContractAttribute)
				{
					operations = operations.Where(m => m.IsDefined(typeof(OperationContractAttribute)));
				}
				foreach (MethodInfo operation in operations)
				{
					yield return operation;
				}
			}
			if (contract.IsInterface)
			{
				IEnumerable<MethodInfo> operations = contract.GetMethods(InstancePublic);
				if (knownTypesOptions.FilterByOperationContractAttribute)
				{
					operations = operations.Where(m => m.IsDefined(typeof(OperationContractAttribute)));
				}
				foreach (var operation in operations)
				{
					yield return operation;
				}
			}
		}
	}
}
