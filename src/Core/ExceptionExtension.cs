using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace Obrotro.Networking.WebSocket.Core
{
  internal static class ExceptionExtension
  {
    /// <summary>
    /// Returns enumerable source of the inner exception types of this exception.
    /// </summary>
    public static IEnumerable<Type> GetInnerExceptionTypes(this Exception exception)
    {
      // Walks the chain from the direct inner exception outward; the exception's own type is not
      // included.
      for (Exception e = exception.InnerException; e != null; e = e.InnerException)
        yield return e.GetType();
    }

    /// <summary>
    /// Resets the stack trace of the exception, to preserve the stack trace before
    /// rethrowing the current instance of exception.
    /// </summary>
    /// <param name="exception">The exception to preserve the stack for.</param>
    public static void InternalPreserveStackTrace(this Exception exception)
    {
      // Calling this before rethrowing keeps the current stack trace when the exception is thrown
      // again.
      s_internalPreserveStackTrace(exception);
    }

    /// <summary>
    /// Gets the class name of this exception.
    /// </summary>
    /// <param name="exception">The exception to return the class name for.</param>
    public static string GetClassName(this Exception exception)
    {
      return s_getClassName(exception);
    }

    /// <summary>
    /// Compiles a fast delegate to the GetClassName method that returns the class name of the exception.
    /// </summary>
    /// <returns>A delegate.</returns>
    private static Func<Exception, string> CompileGetClassName()
    {
      // This is a non-public member looked up by name, so it can be absent at runtime.
      const string MethodName = "GetClassName";

      MethodInfo methodInfo = typeof(Exception).GetMethod(MethodName, BindingFlags.Instance | BindingFlags.NonPublic);

      // When the member is absent, the delegate returns null instead of failing.
      if (methodInfo == null)
        return exception => null;

      // The owner type is Exception so the dynamic method may call its non-public member.
      DynamicMethod method = new DynamicMethod("ExceptionExtension.GetClassName",
        typeof(string),
        new Type[1] { typeof(Exception) },
        typeof(Exception));

      ILGenerator ilGenerator = method.GetILGenerator();

      ilGenerator.Emit(OpCodes.Ldarg_0);
      ilGenerator.Emit(OpCodes.Call, methodInfo);
      ilGenerator.Emit(OpCodes.Ret);

      return (Func<Exception, string>)method.CreateDelegate(typeof(Func<Exception, string>));
    }

    /// <summary>
    /// Compiles a fast delegate to the InternalPreserveStackTrace method that preserves the stack trace of the exception.
    /// </summary>
    /// <returns>A delegate.</returns>
    private static Action<Exception> CompileInternalPreserveStackTrace()
    {
      const string MethodName = "InternalPreserveStackTrace";

      MethodInfo methodInfo = typeof(Exception).GetMethod(MethodName, BindingFlags.Instance | BindingFlags.NonPublic);

      // When the member is absent, the delegate does nothing, so stack traces are then not
      // preserved.
      if (methodInfo == null)
        return exception => { };

      // The method returns the target's return type, so the target must return void for the cast
      // to Action to succeed.
      DynamicMethod method = new DynamicMethod("ExceptionExtension.PrepForRemoting",
        methodInfo.ReturnType,
        new Type[1] { typeof(Exception) },
        typeof(Exception));

      ILGenerator ilGenerator = method.GetILGenerator();

      ilGenerator.Emit(OpCodes.Ldarg_0);
      ilGenerator.Emit(OpCodes.Call, methodInfo);
      ilGenerator.Emit(OpCodes.Ret);

      return (Action<Exception>)method.CreateDelegate(typeof(Action<Exception>));
    }

    /// <summary>
    /// Both delegates are built once, when the type is first used.
    /// </summary>
    private static readonly Func<Exception, string> s_getClassName = CompileGetClassName();
    private static readonly Action<Exception> s_internalPreserveStackTrace = CompileInternalPreserveStackTrace();
  }
}
