/*
 * Base for interval sequencers: it holds the initial and maximum intervals that subclasses read in
 * GetNext, and keeps MaxInterval between LowestMaxInterval and HighestMaxInterval when it is set
 * through the property.
 */
using System;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Networking.WebSocket.Core
{
	public abstract class IntervalSequencer : IIntervalSequencer
	{
		public static TimeSpan DefaultMaxInterval { get { return TimeSpan.FromHours(1); } }
		public static TimeSpan LowestMaxInterval { get { return Constants.TimeSpanThirtySeconds; } }
		public static TimeSpan HighestMaxInterval { get { return TimeSpan.FromHours(24); } }

		/// <summary>
		/// Null arguments fall back to Constants.TimeSpanOneSecond and DefaultMaxInterval;
		/// maxInterval is stored directly, so the setter's bounds are not applied here.
		/// </summary>
		protected IntervalSequencer(TimeSpan? initialInterval = null, TimeSpan? maxInterval = null)
		{
			m_initialInterval = initialInterval.HasValue ? initialInterval.Value : Constants.TimeSpanOneSecond;
			m_maxInterval = maxInterval.HasValue ? maxInterval.Value : DefaultMaxInterval;
		}
		public TimeSpan InitialInterval
		{
			get { return m_initialInterval; }
			set { m_initialInterval = value; }
		}
		public TimeSpan MaxInterval
		{
			get { return m_maxInterval; }
			set
			{
				// An equal value returns before any clamping or logging; otherwise a value outside
				// the bounds is replaced, e.g. 48 hours becomes HighestMaxInterval (24 hours), and
				// a trace line records the change.
				if (m_maxInterval == value) { return; }
				if (value < LowestMaxInterval)
				{
					value = LowestMaxInterval;
					Log.Core.TraceInformation("FibonacciIntervalSequencer - Setting MaxInterval to {0} because it cannot be less than LowestMaxInterval", value);
				}
				else if (value > HighestMaxInterval)
				{
					value = HighestMaxInterval;
					Log.Core.TraceInformation("FibonacciIntervalSequencer - Setting MaxInterval to {0} because it cannot be greater than HighestMaxInterval", value);
				}
				m_maxInterval = value;
			}
		}
		public abstract void Reset();
		public abstract bool IsReset { get; }
		public abstract TimeSpan GetNext();
		private TimeSpan m_initialInterval;
		private TimeSpan m_maxInterval;
	}
}
