/*
 * Runs timeout callbacks on a chosen dispatcher thread, driven by pulses from an ITimeSource. Each
 * pulse is forwarded with BeginInvoke, so after construction the two maps are read and changed on
 * the dispatcher thread, which Schedule, Unschedule and Close check. The maps are kept as exact
 * inverses: every add and remove changes both, and the reverse map is used to catch duplicates.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BuildingBlocksForThreadedDesigns;
using Logging;

namespace HeartBeat
{
	public class SynchronizedTimer : ISynchronizedTimer
	{
		IDispatcher _dispatcher;
		ILogQueue _logQueue;
		Dictionary<TimeoutCounter, ITimeoutable> _timeoutableMap;
		Dictionary<ITimeoutable, TimeoutCounter> _reverseTimeoutableMap;
		
		ITimeSource _timeSource;

		void _validateThread()
		{
			if (_dispatcher.Thread.ManagedThreadId != Thread.CurrentThread.ManagedThreadId)
				throw new InvalidOperationException("The operation is delivered on an invalid thread!");
		}

		/// <summary>
		/// Runs on the time source's thread and only queues the work. The queued lambda checks
		/// _timeSource again, so pulses queued before Close do nothing. It uses the current
		/// Resolution rather than the event's elapsed time. It copies the keys first because a
		/// one-shot timeout removes its own entry, and a callback may schedule or unschedule others
		/// while the loop runs.
		/// </summary>
		void _handleTimeSourcePusle(object sender, TimeSourcePusleEventArgs e)
		{
			_dispatcher.BeginInvoke(() =>
				{
					if (_timeSource != null)
					{
						var resolution = _timeSource.Resolution;
						List<TimeoutCounter> list = new List<TimeoutCounter>();
						foreach (TimeoutCounter o in _timeoutableMap.Keys)
						{
							list.Add(o);
						}
						foreach (TimeoutCounter o in list)
						{
							o.HandlePusle(resolution);
						}
						// Feedback iterates a snapshot of the values, and runs after all timeouts of
						// this pulse have been applied.
						foreach (ITimeoutable k in new List<ITimeoutable>(_timeoutableMap.Values))
						{
							try
							{
								k.Feedback(resolution);
							}
							catch (Exception ex)
							{
								_logQueue.EnqueueErrorMessage("An unhandled exception has been caught. The exception must not be handled here! {0}", ex);
							}
						}
					}
				});
		}

		/// <summary>
		/// A one-shot entry leaves both maps before its callback runs, so the callback can schedule
		/// the same timeoutable again without tripping the duplicate check. An exception from
		/// Timeout is caught and logged by the counter.
		/// </summary>
		void _handleCounterTimeout(object sender, EventArgs e)
		{
			TimeoutCounter c = sender as TimeoutCounter;
			ITimeoutable t = _timeoutableMap[c];
			if (t.IsOneShot)
			{
				_timeoutableMap.Remove(c);
				_reverseTimeoutableMap.Remove(t);
				c.Timeout -= _handleCounterTimeout;
			}
			t.Timeout();//This method must run in the timer's thread, no need to call dispatcher's BeginInvoke or Invoke from the user
		}
		
		public IDispatcher Dispatcher
		{
			get
			{ 
				return _dispatcher; 
			}
		}
		
		/// <summary>
		/// The counter is built first, so a non-positive timeout throws from TimeoutCounter before
		/// either map changes.
		/// </summary>
		public void Schedule(TimeSpan timeout, ITimeoutable timeoutable)
		{
			_validateThread();

			if (timeoutable == null)
			{
				throw new ArgumentNullException("timeoutable == null!");
			}
			if (_reverseTimeoutableMap.ContainsKey(timeoutable))
			{
				throw new ArgumentException("Given timeoutable already exist in the inner list!");
			}
			TimeoutCounter counter = new TimeoutCounter(_logQueue, timeout);
			counter.Timeout += _handleCounterTimeout;
			_timeoutableMap.Add(counter, timeoutable);
			_reverseTimeoutableMap.Add(timeoutable, counter);
		}

		public void Unschedule(ITimeoutable timeoutable)
		{
			Unschedule(timeoutable, true);
		}

		public void Unschedule(ITimeoutable timeoutable, bool throw_if_not_exist)
		{
			_validateThread();

			if (timeoutable == null)
			{
				throw new ArgumentNullException("timeoutable == null!");
			}
			if (_reverseTimeoutableMap.ContainsKey(timeoutable))
			{
				TimeoutCounter counter = _reverseTimeoutableMap[timeoutable];
				counter.Timeout -= _handleCounterTimeout;
				_timeoutableMap.Remove(counter);
				_reverseTimeoutableMap.Remove(timeoutable);
			}
			else if (throw_if_not_exist)
			{
				throw new ArgumentException("Given timeoutable is not in the inner list!");
			}
		}

		/// <summary>
		/// Only detaches from the time source and does not stop it; a second call throws.
		/// </summary>
		public void Close()
		{
			_validateThread();

			if (_timeSource == null)
			{
				throw new InvalidOperationException("The timer is already closed!");
			}
			_timeSource.Pusle -= _handleTimeSourcePusle;
			_timeSource = null;
			foreach (TimeoutCounter counter in _timeoutableMap.Keys)
				counter.Timeout -= _handleCounterTimeout;
			_timeoutableMap.Clear();
			_reverseTimeoutableMap.Clear();
		}
		
		public SynchronizedTimer(ILogQueue log_queue, ITimeSource time_source, IDispatcher dispatcher)
		{
			if (log_queue == null)
				throw new ArgumentNullException("log_queue == null!");
			if (time_source == null)
				throw new ArgumentNullException("time_source == null!");
			if (dispatcher == null)
				throw new ArgumentNullException("dispatcher == null!");

			_logQueue = log_queue;
			_timeSource = time_source;
			_dispatcher = dispatcher;
			_timeoutableMap = new Dictionary<TimeoutCounter, ITimeoutable>();
			_reverseTimeoutableMap = new Dictionary<ITimeoutable, TimeoutCounter>();
			// Subscribed last, after the maps exist, because pulses may arrive from the time
			// source thread straight away.
			_timeSource.Pusle += _handleTimeSourcePusle;
		}
	}
}
