/*
 * Builds string keys that identify an operation by its async flag, operation id and parameter
 * signature, one Name=value line each, using a builder taken from ThreadStaticStringBuilder and
 * turned into a string by ReleaseToString.
 */
using System;
using System.Text;
using System.Reflection;
using Obrotro.Diagnostics.Tracing;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Core
{
	internal static class OperationIdKeyHelper
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsAsyncMethod(this MethodInfo methodInfo)
		{
			// Any return type assignable to Task counts, including Task<T>; awaitable types that
			// are not Task do not.
			return typeof(Task).IsAssignableFrom(methodInfo.ReturnType);
		}

		public static string GetOperationIdKey(bool isAsync, string operationId, MethodInfo methodInfo)
		{
			StringBuilder sb = ThreadStaticStringBuilder.Acquire("IsAsync=", 512);
			sb.Append("IsAsync=");
			sb.Append(isAsync);
			sb.Append(Environment.NewLine);

			sb.Append("OperationId=");
			sb.Append(operationId);
			sb.Append(Environment.NewLine);

			ParameterInfo[] parameterInfos = methodInfo.GetParameters();
			sb.Append("ParameterCount=");
			sb.Append(parameterInfos.Length);
			sb.Append(Environment.NewLine);

			// Example: async Add(int, int) with id Add gives the lines IsAsync=True,
			// OperationId=Add, ParameterCount=2, Parameter0=System.Int32 and
			// Parameter1=System.Int32.
			for (int i = 0; i < parameterInfos.Length; i++)
			{
				sb.Append("Parameter");
				sb.Append(i);
				sb.Append('=');
				sb.Append(parameterInfos[i].ParameterType.FullName);
				sb.Append(Environment.NewLine);
			}

			return ThreadStaticStringBuilder.ReleaseToString(sb);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static string GetOperationIdKeyDlr(bool isAsync, string operationId, MethodInfo methodInfo)
		{
			StringBuilder sb = ThreadStaticStringBuilder.Acquire("IsAsync=", 512);
			sb.Append("IsAsync=");
			sb.Append(isAsync);
			sb.Append(Environment.NewLine);

			sb.Append("OperationId=");
			sb.Append(operationId);
			sb.Append(Environment.NewLine);

			// Parameter types are left out, so overloads with the same id, async flag and
			// parameter count produce the same key.
			ParameterInfo[] parameterInfos = methodInfo.GetParameters();
			sb.Append("ParameterCount=");
			sb.Append(parameterInfos.Length);
			sb.Append(Environment.NewLine);

			return ThreadStaticStringBuilder.ReleaseToString(sb);
		}
	}
}
