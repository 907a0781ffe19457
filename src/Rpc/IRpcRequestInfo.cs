/*
 * Describes a request: its message id, target service and operation, argument array, headers and
 * call semantics.
 */
using System.Collections.Generic;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// None is the zero value, so a request whose semantics were never set reads as None.
    /// </summary>
    public enum RpcSemantics
    {
        None,
        OneWay,
        Synchronows,
        Async,
        Apm,
        ApmWithCallback,
        OneWayDispatch,
        SynchronowsDispatch,
        AsyncDispatch,
    }

    public interface IRpcRequestInfo
    {
        string MessageId { get; }

        string ServiceId { get; }
        string OperationId { get; }

        object[] Args { get; }

        IDictionary<string, string> RequestHeaders { get; }

        RpcSemantics Semantic { get; }
    }
}
