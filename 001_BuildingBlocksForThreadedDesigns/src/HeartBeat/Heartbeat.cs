/*
 * Defines the timing contracts: a time source that pulses on its own thread, a timer that
 * schedules callbacks, and the callback itself. ClockSynchronizedBlocker blocks a thread until a
 * UTC deadline using shrinking sleeps. TimeoutCounter turns fixed-size pulses into periodic
 * timeouts by counting down.
 */
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.General;
using System;
using System.Threading;
using Logging;

namespace HeartBeat
{
	/// <summary>
	/// IsOneShot decides whether SynchronizedTimer drops the entry after its first Timeout.
	/// Feedback is called on pulses while the entry stays scheduled.
	/// </summary>
	public interface ITimeoutable
	{
		bool IsOneShot { get; }
		void Timeout();
		void Feedback(TimeSpan resolution);
	}

	public interface ITimeSource : IThreadedElement
	{
		TimeSpan Resolution { get; set; }

		event EventHandler<TimeSourcePusleEventArgs> Pusle;

		/// <summary>
		/// A arbitrary positive number which controls time running speed. By default TimeAccelerationFactor = 1. A Value greater than 1 increases time run speed.
		/// </summary>
		double TimeAccelerationFactor { get; set; }
	}

	public interface ISynchronizedTimer
	{
		IDispatcher Dispatcher { get; }
		void Schedule(TimeSpan timeout, ITimeoutable timeoutable);
		void Unschedule(ITimeoutable timeoutable, bool throw_if_not_exist);
		void Unschedule(ITimeoutable timeoutable);
		void Close();
	}

	/// <summary>
	/// Adapts delegates to ITimeoutable. Work is required, feedback is optional and ignores the
	/// resolution, and instances are one-shot unless told otherwise.
	/// </summary>
	public class RelayTimeoutable : ITimeoutable
	{
		bool _isOneShot;

		Action _work, _feedback;

		public bool IsOneShot
		{
			get
			{
				return _isOneShot;
			}
		}

		public void Timeout()
		{
			_work();
		}

		public void Feedback(TimeSpan resolution)
		{
			if (_feedback != null)
			{
				_feedback();
			}
		}

		public RelayTimeoutable(Action work, Action feedback = null, bool is_one_shot = true)
		{
			if (work == null)
			{
				throw new ArgumentNullException();
			}
			_work = work;
			_isOneShot = is_one_shot;
			_feedback = feedback;
		}
	}

}

namespace HeartBeat
{
	class ClockSynchronizedBlocker
	{
		TimeSpan _precision;
		TimeSpan _totalTimeSpan = TimeSpan.FromTicks(0);
		int _totalBreakCount;
		
		/// <summary>
		/// The average seconds waited per sleep iteration, or 0 before any sleep.
		/// </summary>
		public double AverageSecondsPerSleep
		{
			get
			{
				double res = 0;
				if (_totalBreakCount > 0)
				{
					res = _totalTimeSpan.TotalSeconds / _totalBreakCount;
				}
				return res;
			}
		}

		/// <summary>
		/// Sleeps half the remaining time while it exceeds the precision, then sleeps the rest,
		/// measuring again after each sleep. With 50 ms precision and 400 ms left, exact sleeps go
		/// 200, 100, 50 and 50 ms. A deadline already past returns at once, but its negative
		/// remainder still goes into the statistics.
		/// </summary>
		public void WaitDateTime(DateTime date_time)
		{
			// ToUniversalTime leaves a Utc value unchanged and treats an Unspecified value as
			// local time.
			DateTime date_time_utc = date_time.ToUniversalTime();
			TimeSpan time_remaining = date_time_utc - DateTime.UtcNow, zero_time = TimeSpan.FromTicks(0);
			_totalTimeSpan += time_remaining;//for performance count only
			while (time_remaining > zero_time)
			{
				_totalBreakCount++;
				if (time_remaining > _precision)
				{
					Thread.Sleep(TimeSpan.FromMilliseconds(time_remaining.TotalMilliseconds / 2));
				}
				else
				{
					Thread.Sleep(time_remaining);
				}
				time_remaining = date_time_utc - DateTime.UtcNow;
			}
		}

		public ClockSynchronizedBlocker(TimeSpan precision)
		{
			if (precision.TotalMilliseconds <= double.Epsilon)
			{
				throw new ArgumentException("ClockSynchronizedBlocker..ctor: the passed in precision must be positive but was: " + precision);
			}
			_precision = precision;
		}

		public ClockSynchronizedBlocker()
		{
			_precision = TimeSpan.FromTicks(1);
		}
	}

	public class TimeSourcePusleEventArgs : EventArgs
	{
		TimeSpan _timeElapsedSinceLastPusle;
		public TimeSpan TimeElapsedSinceLastPulse
		{
			get
			{
				return _timeElapsedSinceLastPusle;
			}
		}

		/// <summary>
		/// Accepts only a strictly positive span; zero and negative spans throw.
		/// </summary>
		public TimeSourcePusleEventArgs(TimeSpan time_elapsed_since_last_pusle)
		{
			if (time_elapsed_since_last_pusle.TotalSeconds < 0 || double.Epsilon >= Math.Abs(time_elapsed_since_last_pusle.TotalMilliseconds))
			{
				throw new ArgumentException("TimeSourcePusleEventArgs..ctor: the passed in TimeSpan value is invalid. It must represent a positive time span. The value passed is " + time_elapsed_since_last_pusle);
			}
			_timeElapsedSinceLastPusle = time_elapsed_since_last_pusle;
		}
	}


	class TimeoutCounter
	{
		TimeSpan _timeout;
		TimeSpan _counter;
		ILogQueue _logQueue;

		public event EventHandler Timeout;

		/// <summary>
		/// Subtracts one resolution per pulse and reloads the full timeout on reaching zero,
		/// dropping any overshoot. A 2.5 s timeout with 1 s pulses goes 1.5, 0.5, -0.5, so it fires
		/// on the third pulse and every third after that. Handler exceptions are logged so the
		/// pulse loop keeps running.
		/// </summary>
		public void HandlePusle(TimeSpan timer_resolution)
		{
			_counter -= timer_resolution;
			if (_counter.TotalSeconds <= double.Epsilon)
			{
				_counter = _timeout;
				if (Timeout != null)
					try
					{
						Timeout(this, EventArgs.Empty);
					}
					catch (Exception e)
					{
						_logQueue.EnqueueErrorMessage("An unhandled exception has been caught. The exception must not be handled here! {0}", e);
					}
			}
		}

		public TimeoutCounter(ILogQueue log_queue, TimeSpan timeout)
		{
			if (log_queue == null) { throw new ArgumentNullException("log_queue == null!"); }
			if (timeout.TotalMilliseconds <= double.Epsilon)
			{
				throw new ArgumentException("timeout.TotalSeconds == " + timeout.TotalSeconds + "!");
			}
			_logQueue = log_queue;
			_timeout = timeout;
			_counter = timeout;
		}
	}
}
