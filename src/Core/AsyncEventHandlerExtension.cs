using System;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// General handler extensions on <see cref="AsyncEventHandler{TEventArgs}"/>
    /// </summary>
    public static class AsyncEventHandlerExtension
    {
        /// <summary>
        /// Invokes any listeners of the event async.
        /// </summary>
        /// <param name="asyncEvent">The event</param>
        /// <returns>Task object</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Task InvokeAsync(this AsyncEventHandler<EventArgs> asyncEvent)
        {
            // The event must not be null; callers check before invoking.
            Delegate[] invokeList = asyncEvent.GetInvocationList();

            // A single subscriber is called directly, avoiding the Select and WhenAll allocations.
            if (invokeList.Length == 1)
            {
                return asyncEvent.Invoke(EventArgs.Empty);
            }
            else
            {
                // All handlers start at once and are awaited together; if one throws, the returned
                // task faults after all of them finish.
                return Task.WhenAll(invokeList.Select(d => ((AsyncEventHandler<EventArgs>)d)(EventArgs.Empty)));
            }
        }

        /// <summary>
        /// Invokes any listeners of the event
        /// </summary>
        /// <typeparam name="TEventArgs">Event type</typeparam>
        /// <param name="asyncEvent">The event</param>
        /// <param name="e">event object</param>
        /// <returns>Task object</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Task InvokeAsync<TEventArgs>(this AsyncEventHandler<TEventArgs> asyncEvent, TEventArgs e)
        {
            Delegate[] invokeList = asyncEvent.GetInvocationList();

            if (invokeList.Length == 1)
            {
                return asyncEvent.Invoke(e);
            }
            else
            {
                // Every subscriber receives the same event object, so concurrent handlers share
                // its state, which Reject protects with a lock.
                return Task.WhenAll(invokeList.Select(d => ((AsyncEventHandler<TEventArgs>)d)(e)));
            }
        }
    }
}
