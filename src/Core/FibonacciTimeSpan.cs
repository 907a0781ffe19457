using System;
using System.Runtime.CompilerServices;

using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Core
{
  /// <summary>
  /// Produces growing delays where each value is the sum of the two before it.
  /// </summary>
  public sealed class FibonacciTimeSpan
  {
    /// <summary>
    /// Gets the previous value in the sequence.
    /// </summary>
    private TimeSpan m_previous;

    /// <summary>
    /// Gets the previous previous value in the sequence.
    /// </summary>
    private TimeSpan m_previous2;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public FibonacciTimeSpan()
      : this(Constants.TimeSpanOneSecond)
    {
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public FibonacciTimeSpan(TimeSpan excludedFirstValue)
    {
      // Zero or negative starting values fall back to one second, so the series always grows.
      if (excludedFirstValue <= TimeSpan.Zero)
        excludedFirstValue = Constants.TimeSpanOneSecond;

      // Both seeds equal the start value, which is never returned itself; from one second the
      // values are 2, 3, 5, 8 seconds.
      m_previous2 = m_previous = excludedFirstValue;
    }

    /// <summary>
    /// Gets the next value in the sequence.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TimeSpan GetNext()
    {
      TimeSpan result = m_previous + m_previous2;

      m_previous2 = m_previous;
      m_previous = result;

      return result;
    }

    /// <summary>
    /// Gets the previous time span value, which equals to the current value previously returned from the GetNext method.
    /// </summary>
    public TimeSpan Previous
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return m_previous; }
    }
  }
}
