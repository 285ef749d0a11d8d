using System;
using System.Runtime.InteropServices;

namespace Logging
{
	/// <summary>
	/// Value and StartValue are in counter ticks; divide a difference by Frequency to get seconds,
	/// e.g. 3,000,000 ticks at 10,000,000 Hz is 0.3 s.
	/// </summary>
	public class HighResTimer
	{
		/// <summary>
		/// Name of the library providing High-Resolution Performance Counters.
		/// </summary>
		private const string lib = "kernel32.dll";

		private bool _isPerfCounterSupported;
		private long _frequency;
		private long _startValue;

		/// <summary>
		/// Both imports return nonzero on success, which the constructor checks.
		/// </summary>
		[DllImport(lib)]
		private static extern int QueryPerformanceCounter( ref long count );

		[DllImport(lib)]
		private static extern int QueryPerformanceFrequency( ref long frequency );

		/// <summary>
		/// Frequency of the counter, in ticks per second.
		/// </summary>
		public long Frequency
		{
			get
			{
				return _frequency;
			}
		}

		/// <summary>
		/// Counter value when the instance was created.
		/// </summary>
		public long StartValue
		{
			get
			{
				return _startValue;
			}
		}

		/// <summary>
		/// Current value of the high-resolution performance counter.
		/// <para>If the high-resolution performance counter is not supported, returns the tick count.</para>
		/// </summary>
		public long Value
		{
			get
			{
				if( _isPerfCounterSupported )
				{
					long count = 0;
					QueryPerformanceCounter( ref count );
					return count;
				}
				else
				{
					// The fallback is milliseconds since system start; it is an int that wraps
					// about every 49.7 days, so a difference can turn negative.
					return System.Environment.TickCount;
				}
			}
		}

		/// <summary>
		/// Creates and starts the timer instance. If high-resolution performance
		/// counter is supportad, works with that. Otherwise defaults to tick count.
		/// </summary>
		public HighResTimer()
		{
			try
			{
				int retVal = QueryPerformanceFrequency( ref _frequency );
				// A reported frequency of exactly 1000 is treated as unsupported, the same as the
				// tick-count fallback.
				if( ( retVal != 0 ) && ( _frequency != 1000 ) )
				{
					_isPerfCounterSupported = true;
					long tmp = 0;
					retVal = QueryPerformanceCounter( ref tmp );
					if( retVal == 0 )
					{
						// High-resolution timer actually not supported here
						_frequency = 1000;
						_isPerfCounterSupported = false;
					}
				}
				else
				{
					// The value 1000 matches TickCount's millisecond unit, so Value divided by
					// Frequency still gives seconds.
					_frequency = 1000;
				}
			}
			catch
			{
				_frequency = 1000;
			}

			// This comes last, so the start value uses whichever source was chosen above.
			_startValue = Value;
		}
	}
}
