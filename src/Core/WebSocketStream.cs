/*
 * Presents a WebSocket as a forward-only Stream. A read returns whatever one ReceiveAsync call
 * delivers, without exposing message type or end of message. Every write is sent as a binary frame
 * with endOfMessage set to false. Synchronous and Begin/End methods block on or wrap the async
 * ones, and disposing the stream disposes the socket.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Core
{
  public class WebSocketStream : Stream, IDisposable
  {
    private readonly System.Net.WebSockets.WebSocket m_webSocket;

    public WebSocketStream(System.Net.WebSockets.WebSocket webSocket)
    {
      m_webSocket = webSocket;
    }

    public override bool CanRead { get { return !IsDisposed; } }

    public override bool CanSeek { get { return false; } }

    public override bool CanWrite { get { return !IsDisposed; } }

    public override long Length { get { throw new NotSupportedException(); } }

    public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

    public override void Flush()
    {
    }

    public override Task FlushAsync(CancellationToken cancellationToken)
    {
      return Task.CompletedTask;
    }

    /// <summary>
    /// The count is the number of bytes that this single receive placed in the buffer, which can be
    /// less than `count`.
    /// </summary>
    public override async Task<int> ReadAsync(Byte[] buffer, Int32 offset, Int32 count, CancellationToken cancellationToken)
    {
      var receiveResult = (await m_webSocket.ReceiveAsync(new ArraySegment<Byte>(buffer, offset, count), cancellationToken));

      return receiveResult.Count;
    }

    public override Int64 Seek(Int64 offset, SeekOrigin origin)
    {
      throw new NotSupportedException();
    }

    public override void SetLength(Int64 value)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Each call sends one binary fragment with endOfMessage false, so consecutive writes continue
    /// the same message.
    /// </summary>
    public override Task WriteAsync(Byte[] buffer, Int32 offset, Int32 count, CancellationToken cancellationToken)
    {
      return m_webSocket.SendAsync(new ArraySegment<Byte>(buffer, offset, count), WebSocketMessageType.Binary, false, cancellationToken);
    }

    /// <summary>
    /// The TaskCompletionSource carries `state`, so its Task serves as the IAsyncResult with the
    /// right AsyncState. The callback runs only after that task is completed, so EndWrite called
    /// from the callback does not block.
    /// </summary>
    public override IAsyncResult BeginWrite(Byte[] buffer, Int32 offset, Int32 count, AsyncCallback callback, Object state)
    {
      var tcs = new TaskCompletionSource<Object>(state);

      WriteAsync(buffer, offset, count, CancellationToken.None).ContinueWith(t =>
      {
        if (t.IsFaulted)
          tcs.TrySetException(t.Exception.InnerExceptions);
        else if (t.IsCanceled)
          tcs.TrySetCanceled();
        else
          tcs.TrySetResult(null);

        callback?.Invoke(tcs.Task);

      }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Current);

      return tcs.Task;
    }

    /// <summary>
    /// Wait is only used to rethrow the stored failure, wrapped in an AggregateException;
    /// successful writes return immediately.
    /// </summary>
    public override void EndWrite(IAsyncResult asyncResult)
    {
      var task = (Task)asyncResult;

      if (task.IsFaulted || task.IsCanceled)
        task.Wait();
    }

    public override IAsyncResult BeginRead(Byte[] buffer, Int32 offset, Int32 count, AsyncCallback callback, Object state)
    {
      var tcs = new TaskCompletionSource<Int32>(state);

      ReadAsync(buffer, offset, count, CancellationToken.None).ContinueWith(t =>
      {
        if (t.IsFaulted)
          tcs.TrySetException(t.Exception.InnerExceptions);
        else if (t.IsCanceled)
          tcs.TrySetCanceled();
        else
          tcs.TrySetResult(t.Result);

        callback?.Invoke(tcs.Task);

      }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Current);

      return tcs.Task;
    }

    /// <summary>
    /// Result blocks if the read has not finished and rethrows failures wrapped in an
    /// AggregateException.
    /// </summary>
    public override Int32 EndRead(IAsyncResult asyncResult)
    {
      var task = (Task<Int32>)asyncResult;

      return task.Result;
    }

    /// <summary>
    /// Blocks the calling thread until the receive completes.
    /// </summary>
    public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
    {
      return ReadAsync(buffer, offset, count, CancellationToken.None).Result;
    }

    public override void Write(Byte[] buffer, Int32 offset, Int32 count)
    {
      WriteAsync(buffer, offset, count).Wait();
    }

    public bool IsDisposed { get; private set; }

    /// <summary>
    /// Marks the stream disposed, which makes CanRead and CanWrite false, and disposes the socket
    /// on every call.
    /// </summary>
    protected override void Dispose(Boolean disposing)
    {
      IsDisposed = true;

      m_webSocket.Dispose();

      base.Dispose(disposing);
    }
  }
}
