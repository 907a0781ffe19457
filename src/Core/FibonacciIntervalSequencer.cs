/*
 * Produces a capped sequence of retry intervals: the first call after a reset returns the
 * FibonacciTimeSpan's Previous value, and later calls advance it and clamp the result to
 * MaxInterval.
 */
using System;

namespace Obrotro.Networking.WebSocket.Core
{
	public sealed class FibonacciIntervalSequencer : IntervalSequencer
	{
		public FibonacciIntervalSequencer(TimeSpan? initialInterval = null, TimeSpan? maxInterval = null)
			: base(initialInterval, maxInterval)
		{
		}
		public override void Reset()
		{
			m_fibonacciTimeSpan = null;
		}
		public override bool IsReset
		{
			get
			{
				return m_fibonacciTimeSpan == null;
			}
		}
		public override TimeSpan GetNext()
		{
			if (m_fibonacciTimeSpan == null)
			{
				m_fibonacciTimeSpan = new FibonacciTimeSpan(this.InitialInterval);
				return (m_fibonacciTimeSpan.Previous);
			}

			// Once Previous has reached the cap, GetNext is not called again, so the sequence
			// stays at MaxInterval until Reset.
			TimeSpan previous = m_fibonacciTimeSpan.Previous;
			if (previous >= this.MaxInterval)
			{
				return (this.MaxInterval);
			}

			TimeSpan next = m_fibonacciTimeSpan.GetNext();
			if (next > this.MaxInterval)
			{
				return (this.MaxInterval);
			}
			return (next);
		}
		FibonacciTimeSpan m_fibonacciTimeSpan;
	}
}
