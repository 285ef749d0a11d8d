/*
 * ThreadedElement that raises Pusle at a steady rate on its own thread. Each loop advances a
 * deadline by Resolution divided by TimeAccelerationFactor and waits for it. Lateness in one wait
 * therefore does not shift later deadlines. When handlers run long, the next deadline may already
 * be past and the pulse follows without waiting.
 */
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.General;
using Logging;
using System;


namespace HeartBeat
{
	public class TimeSource : ThreadedElement, ITimeSource
	{
		bool _isRunning;
		DateTime _timeMarker;
		TimeSpan _resolution = TimeSpan.FromSeconds(1);
		double _timeAccelerationFactor = 1;
		ClockSynchronizedBlocker _clockSyncBlocker = new ClockSynchronizedBlocker(TimeSpan.FromMilliseconds(50));
		EventHandler<TimeSourcePusleEventArgs> _pusleHandlers;
		object _timerResolutionCriticalSection = new object();
		object _eventsHandlingCriticalSection = new object();

		/// <summary>
		/// Handler exceptions go to ThreadErrorOccurred, which is allowed here because this runs on
		/// the element's thread. The loop keeps pulsing afterwards.
		/// </summary>
		void _pusle(TimeSpan time_elapsed_since_last_pusle)
		{
			EventHandler<TimeSourcePusleEventArgs> h;
			lock (_eventsHandlingCriticalSection)
			{
				h = _pusleHandlers;
			}
			if (h != null)
				try
				{
					h(this, new TimeSourcePusleEventArgs(time_elapsed_since_last_pusle));
				}
				catch (Exception e)
				{
					FireThreadErrorOccurred(e);
				}
		}
		
		/// <summary>
		/// The loop sees the cleared flag only after its current wait and pulse, so Stopped may
		/// arrive up to one period later.
		/// </summary>
		protected override void HandleStopCondition()
		{
			_isRunning = false;
		}
		
		protected override void ThreadProc()
		{
			// Set before Started is raised, so a Stop() from a StateChanged handler is not lost.
			_isRunning = true;
			SetStartedState();
			_timeMarker = DateTime.UtcNow;
			while (_isRunning)
			{
				lock (_timerResolutionCriticalSection)
				{
					//to accelerate time, the time marker is pulsing faster
					_timeMarker = _timeMarker + TimeSpan.FromMilliseconds(_resolution.TotalMilliseconds / _timeAccelerationFactor);
				}
				_clockSyncBlocker.WaitDateTime(_timeMarker);
				_pusle(_resolution);
			}
		}

		public TimeSpan Resolution
		{
			get
			{
				return _resolution;
			}
			set
			{
				//setting a zero or negative resolution generates unspecified time source
				if (value.TotalMilliseconds <= double.Epsilon)
				{
					throw new ArgumentException("TimeSource.Resolution.setter: only a positive duration TimeSpan is accepted here! The value supplied [" + value + "] is invalid!");
				}
				lock (_timerResolutionCriticalSection)
				{
					_resolution = value;
				}
			}
		}

		public event EventHandler<TimeSourcePusleEventArgs> Pusle
		{
			add
			{
				lock (_eventsHandlingCriticalSection)
				{
					_pusleHandlers += value;
				}
			}
			remove
			{
				lock (_eventsHandlingCriticalSection)
				{
					_pusleHandlers -= value;
				}
			}
		}
		
		public double TimeAccelerationFactor
		{
			get
			{
				return _timeAccelerationFactor;
			}
			set
			{
				if (value <= 0.0)
				{
					throw new ArgumentException("TimeSource.TimeAccelerationFactor.setter: only a positive value is allowed here! The value supplied [" + value + "] is invalid!");
				}
				_timeAccelerationFactor = value;
			}
		}
		
		public TimeSource(ILogQueue log_queue, string name)
			: base(log_queue, name)
		{
		}
	}
}
