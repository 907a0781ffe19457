/*
 * Defines what an inspector sees for one call: its connection, request and reply info, caller-side
 * and dispatch-side timings, and state slots it can read and set.
 */
using System.Collections.Generic;

namespace Obrotro.Networking.WebSocket.Rpc
{
    public interface IRpcInspectorContext : IRpcContext, IRpcInspectorState
    {
        RpcConnection Connection { get; }

        IRpcRequestInfo RequestInfo { get; }
        IRpcReplyInfo ReplyInfo { get; }

        IRpcTimesCallerSide TimesCallerSide { get; }
        IRpcTimesDispatchSide TimesDispatchSide { get; }
    }
 
    public interface IRpcInspectorState
    {
        object CallState { get; set; }

        /// <summary>
        /// Keyed state sits beside the single CallState slot, and NamedCallStates exposes the keyed
        /// entries as a dictionary.
        /// </summary>
        object GetCallState(string key);
        void SetCallState(string key, object state);

        IDictionary<string, object> NamedCallStates { get; set; }
    }
}
