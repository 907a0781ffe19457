namespace Obrotro.Networking.WebSocket.Rpc
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Handler for BeginSend with a callback: the callback gets the task, as the IAsyncResult, once
    /// the call completes.
    /// </summary>
    internal sealed class ApmResultHandler<TResult> : AsyncResultHandler<TResult>
    {
        public ApmResultHandler(RpcItem request, RpcConnection rpcConnection, AsyncCallback callback, object state)
            : base(request, rpcConnection, state, RpcSemantics.ApmWithCallback)
        {
            Tcs.Task.ContinueWith(task => callback(task), TaskContinuationOptions.ExecuteSynchronously);
        }
    }
}
