using System;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Base for a peer that both serves and calls the streamer contract. Subclasses hook each
    /// transfer through the virtual On* methods, and applications hook it through the matching
    /// events.
    /// </summary>
    public abstract class RpcStreamer : IDisposable
    {
        protected RpcService Inbound { get; set; }
        protected RpcProxy Outbound { get; set; }

        public event AsyncEventHandler<GetSourcesEventArgs> BeginHandleGetSourcesAsync;

        public event AsyncEventHandler<GetSourcesEventArgs> EndHandleGetSourcesAsync;

        public event AsyncEventHandler<SendStreamsEventArgs> BeginHandleSendStreamsAsync;

        public event AsyncEventHandler<SendStreamsEventArgs> EndHandleSendStreamsAsync;

        public event EventHandler<BytesReadEventArgs> BytesRead;

        public event AsyncEventHandler<ReceiveStreamsEventArgs> BeginReceiveStreamsAsync;

        public event AsyncEventHandler<ReceiveStreamsEventArgs> EndReceiveStreamsAsync;

        public event EventHandler<BytesWrittenEventArgs> BytesWritten;

        public RpcStreamer(string serviceId = null)
        {
            using (Log.RpcDebug.TraceEntryExit())
            {
                // The factory hands this streamer and the connection to each RpcStreamerService it
                // creates, so every per-connection service reaches this instance.
                Inbound = new RpcService<IRpcStreamer, RpcStreamerService>(c => new RpcStreamerService(this, c));
                Outbound = new RpcProxy<IRpcStreamer>();
                // When serviceId is null, both sides keep their own default id. Otherwise the
                // service and the proxy share the given id.
                if (serviceId != null)
                    Inbound.ServiceId = Outbound.ServiceId = serviceId;
            }
        }

        /// <summary>
        /// This virtual method receives control before BeginHandleGetSourcesAsync event handlers are called
        /// </summary>
        /// <param name="eventArgs">The arguments that the event handlers receive</param>
        /// <returns>An awaitable task</returns>
        protected internal virtual async Task OnBeginHandleGetSourcesAsync(GetSourcesEventArgs eventArgs)
        {
            using (Log.RpcDebug.TraceEntryExit())
            {
                // Handler exceptions are logged and swallowed, so a failing hook does not fault
                // the task returned to the caller.
                try
                {
                    // The delegate is copied once so that a handler removed on another thread
                    // between the null check and the call cannot cause a null dereference.
                    var handler = BeginHandleGetSourcesAsync;
                    if (handler != null)
                        await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Hub.TraceError("RpcStreamer.OnBeginHandleGetSourcesAsync - Error: {0}", ex);
                }
            }
        }

        /// <summary>
        /// This virtual method receives control before EndHandleGetSourcesAsync event handlers are called
        /// </summary>
        /// <param name="eventArgs">The arguments that the event handlers receive</param>
        /// <returns>An awaitable task</returns>
        protected internal virtual async Task OnEndHandleGetSourcesAsync(GetSourcesEventArgs eventArgs)
        {
            using (Log.RpcDebug.TraceEntryExit())
            {
                try
                {
                    var handler = EndHandleGetSourcesAsync;
                    if (handler != null)
                        await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Hub.TraceError("RpcStreamer.OnEndHandleGetSourcesAsync - Error: {0}", ex);
                }
            }
        }

        /// <summary>
        /// This virtual method receives control before BeginHandleSendStreamsAsync event handlers are called
        /// </summary>
        /// <param name="eventArgs">The arguments that the event handlers receive</param>
        /// <returns>An awaitable task</returns>
        protected internal virtual async Task OnBeginHandleSendStreamsAsync(SendStreamsEventArgs eventArgs)
        {
            using (Log.RpcDebug.TraceEntryExit())
            {
                try
                {
                    var handler = BeginHandleSendStreamsAsync;
                    if (handler != null)
                        await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Hub.TraceError("RpcStreamer.OnBeginHandleSendStreamsAsync - Error: {0}", ex);
                }
            }
        }

        /// <summary>
        /// This virtual method receives control before EndHandleSendStreamsAsync event handlers are called
        /// </summary>
        /// <param name="eventArgs">The arguments that the event handlers receive</param>
        /// <returns>An awaitable task</returns>
        protected internal virtual async Task OnEndHandleSendStreamsAsync(SendStreamsEventArgs eventArgs)
        {
            using (Log.RpcDebug.TraceEntryExit())
            {
                try
                {
                    var handler = EndHandleSendStreamsAsync;
                    if (handler != null)
                        await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Hub.TraceError("RpcStreamer.OnEndHandleSendStreamsAsync - Error: {0}", ex);
                }
            }
        }

        /// <summary>
        /// This virtual method receives control after each non-zero read call from a RpcBytesSourceStream that was not suppressed.
        /// </summary>
        /// <param name="rpcBytesSourceStream">The RpcBytesSourceStream instance that performed the read operation</param>
        /// <param name="byteCount">The amount of bytes read.</param>
        protected virtual void OnBytesRead(RpcBytesSourceStream rpcBytesSourceStream, int byteCount)
        {
            // Handlers run inline on the reading path, so a slow handler slows every read.
            BytesRead?.Invoke(this, new BytesReadEventArgs(rpcBytesSourceStream, byteCount));
        }

        /// <summary>
        /// This virtual method receives control before BeginReceiveStreamsAsync event handlers are called
        /// </summary>
        /// <param name="eventArgs">The arguments that the event handlers receive</param>
        /// <returns>An awaitable task</returns>
        protected internal virtual async Task OnBeginReceiveStreamsAsync(ReceiveStreamsEventArgs eventArgs)
        {
            using (Log.RpcDebug.TraceEntryExit())
            {
                try
                {
                    var handler = BeginReceiveStreamsAsync;
                    if (handler != null)
                        await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Hub.TraceError("RpcStreamer.OnBeginReceiveStreamsAsync - Error: {0}", ex);
                }
            }
        }

        /// <summary>
        /// This virtual method receives control before EndReceiveStreamsAsync event handlers are called
        /// </summary>
        /// <param name="eventArgs">The arguments that the event handlers receive</param>
        /// <returns>An awaitable task</returns>
        protected internal virtual async Task OnEndReceiveStreamsAsync(ReceiveStreamsEventArgs eventArgs)
        {
            using (Log.RpcDebug.TraceEntryExit())
            {
                try
                {
                    var handler = EndReceiveStreamsAsync;
                    if (handler != null)
                        await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Hub.TraceError("RpcStreamer.OnEndReceiveStreamsAsync - Error: {0}", ex);
                }
            }
        }

        /// <summary>
        /// This virtual method receives control after each non-zero write call from a RpcBytesTargetStream.
        /// </summary>
        /// <param name="rpcBytesTargetStream">The RpcBytesTargetStream instance that performed the write operation</param>
        /// <param name="byteCount">The amount of bytes written.</param>
        protected virtual void OnBytesWritten(RpcBytesTargetStream rpcBytesTargetStream, int byteCount)
        {
            // Handlers run inline on the writing path; unlike the async hooks, an exception here
            // is not caught.
            BytesWritten?.Invoke(this, new BytesWrittenEventArgs(rpcBytesTargetStream, byteCount));
        }

        /// <summary>
        /// SuppressFinalize sits in finally so the finalizer is skipped even if Dispose(true)
        /// throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Dispose(true);
            }
            finally
            {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// This runs only when Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~RpcStreamer()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // disposing is false when called from the finalizer; overrides must then leave other
            // managed objects alone, since they may already be finalized.
            using (Log.RpcDebug.TraceEntryExit("RpcStreamer.Dispose({0})", disposing))
            {

            }
        }
    }
}
