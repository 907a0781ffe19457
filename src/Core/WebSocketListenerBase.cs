/*
 * Base for listeners. It holds the handler and its trace tag, sizes and launches an array of pump
 * tasks, and on dispose clears the handler and waits a bounded time for the pumps. The task array
 * doubles as state: empty means not started, non-empty means started, null means disposed. A
 * subclass implements Start by starting its transport and then calling StartThreads, and supplies
 * ListenerPumpAsync as each pump's loop.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Core
{
  public abstract class WebSocketListenerBase : IWebSocketListener, IDisposable
  {
    protected IWebSocketListenerHandler m_webSocketListenerHandler;

    public abstract System.Collections.Generic.IEnumerable<string> Prefixes { get; }

    /// <summary>
    /// Passing null clears the handler but keeps the previous m_tcms value.
    /// </summary>
    public void SetHandler(IWebSocketListenerHandler webSocketListenerHandler)
    {
      m_webSocketListenerHandler = webSocketListenerHandler;

      if (webSocketListenerHandler != null)
        m_tcms = webSocketListenerHandler.Tcms ?? string.Empty;
    }

    public abstract void Start(int listenerThreads, int backlog);

    /// <summary>
    /// A value of 0 selects DefaultListenerThreads, and the ListenerThreads setter clamps other
    /// values: 20000 becomes 10000 and -5 becomes 1. A second Start throws from that setter,
    /// because the array is already non-empty.
    /// </summary>
    protected void StartThreads(int listenerThreads)
    {
      if (listenerThreads == 0)
        listenerThreads = DefaultListenerThreads;

      ListenerThreads = listenerThreads;

      for (var i = m_listenerPumpTasks.Length - 1; i >= 0; i--)
      {
        // Copied into a local so that each lambda captures its own index rather than the shared
        // loop variable.
        var index = i;

        m_listenerPumpTasks[i] = Task.Run(() => ListenerPumpAsync(index));
      }
    }

    protected abstract Task ListenerPumpAsync(int index);

    public static int LowestListenerThreads { get { return 1; } }

    public static int HighestListenerThreads { get { return 10000; } }

    /// <summary>
    /// For example, 8 logical processors give 32 pumps.
    /// </summary>
    public static int DefaultListenerThreads { get { return Environment.ProcessorCount * 4; } }

    protected global::System.Threading.Tasks.Task[] m_listenerPumpTasks = Array.Empty<Task>();

    public virtual int ListenerThreads
    {
      get { return m_listenerPumpTasks.Length; }
      // Only resizes the array; the tasks are created by StartThreads. The IsStarted check runs
      // first, so even setting the current size throws once the listener is started.
      protected set
      {
        if (IsStarted)
          throw new InvalidOperationException("ListenerThreads can only be set before starting the listener.");

        if (value == m_listenerPumpTasks.Length)
          return;

        if (value < LowestListenerThreads)
          value = LowestListenerThreads;

        if (value > HighestListenerThreads)
          value = HighestListenerThreads;

        m_listenerPumpTasks = new Task[value];
      }
    }

    public static TimeSpan DefaultDisposeTimeout { get { return Constants.TimeSpanTenSeconds; } }

    private TimeSpan m_disposeTimeout = DefaultDisposeTimeout;
    public TimeSpan DisposeTimeout
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return m_disposeTimeout; }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set { m_disposeTimeout = value; }
    }

    public bool IsStarted
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return (m_listenerPumpTasks.Length != 0); }
    }

    public bool IsDisposed
    {
      get { return (m_listenerPumpTasks == null); }
    }

    /// <summary>
    /// Trace tag passed to every trace context; set from the handler's Tcms, or empty when that is
    /// null.
    /// </summary>
    protected String m_tcms = string.Empty;

    protected WebSocketListenerBase(IWebSocketListenerHandler webSocketListenerHandler)
    {
      SetHandler(webSocketListenerHandler);
    }

    public void Dispose()
    {
      try { Dispose(true); }
      finally { GC.SuppressFinalize(this); }
    }
    ~WebSocketListenerBase()
    {
      Dispose(false);
    }
    /// <summary>
    /// Also runs from the finalizer. Exchanging the array to null ensures the pumps are waited on
    /// once and makes IsDisposed true. The wait blocks the calling thread for at most
    /// DisposeTimeout. Because WhenAny completes on either task without rethrowing pump faults,
    /// pumps still running when the timeout elapses are left running.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      m_webSocketListenerHandler = null;

      var listenerPumpTasks = Interlocked.Exchange(ref m_listenerPumpTasks, null);

      if (listenerPumpTasks != null)
      {
        try
        {
          Task.WhenAny(Task.WhenAll(listenerPumpTasks), StaticThreadPoolDeferredScheduler.Instance.Delay(m_disposeTimeout)).ConfigureAwait(false).GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
          try
          {
            Log.Core.TraceError(new Diagnostics.Tracing.TC(m_tcms), "WebSocketListenerBase.Dispose - Error: {0}", e);
          }
          catch
          {
          }
        }
      }
    }
  }
}
