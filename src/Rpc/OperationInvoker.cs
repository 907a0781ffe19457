namespace Obrotro.Networking.WebSocket.Rpc
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Dispatch side of one operation: calls the service method on a target with the request's
    /// arguments.
    /// </summary>
    internal sealed class OperationInvoker
    {
        public string OperationId;

        public bool IsOneWay;

        /// <summary>
        /// (target, args) => boxed result, or null for void and Task methods.
        /// </summary>
        public Func<object, object[], object> MethodInvoker;

        /// <summary>
        /// Null for synchronous methods. For Task and Task&lt;T&gt; methods, turns the completed
        /// task into the boxed result.
        /// </summary>
        public Func<Task, object> ContinuationFunction;
    }
}
