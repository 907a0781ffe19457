/*
 * Exposes the RPC work item bound to the current asynchronous flow through one AsyncLocal slot,
 * under three interface views. CurrentOrDefault only reads the slot. Current and CallerSide create
 * and store an empty RpcWorkItem when the slot is empty. DispatchSide never creates one.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Accessor for the current RpcContext.
    /// RpcContext instances are used to pass additional information about an RPC call.
    /// </summary>
    public static class RpcContext
    {
        /// <summary>
        /// Because this is AsyncLocal, a value set here flows into later awaits and child tasks of
        /// the same flow, but an assignment made inside a called async method is not seen by its
        /// caller.
        /// </summary>
        internal static readonly AsyncLocal<RpcWorkItem> _current = new AsyncLocal<RpcWorkItem>();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IRpcContext CurrentOrDefault()
        {
            return _current.Value;
        }

        public static IRpcContext Current
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                var current = _current.Value;
                if (current == null)
                {
                    // Storing the new item makes later reads in the same flow return this same
                    // instance instead of a fresh one.
                    _current.Value = current = new RpcWorkItem();
                }
                return current;
            }
        }

        public static IRpcContextCallerSide CallerSide
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                var current = _current.Value;
                if (current == null)
                {
                    _current.Value = current = new RpcWorkItem();
                }
                return current;
            }
        }

        public static IRpcContextDispatchSide DispatchSide
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                var current = _current.Value;
                // Returns null unless the current item is being dispatched (OneWayDispatch or a
                // later semantic).
                return (current == null || current.Semantic < RpcSemantics.OneWayDispatch) ? null : current;
            }
        }
    }
}
