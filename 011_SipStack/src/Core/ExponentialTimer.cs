/*
 * Runs a callback on a schedule whose interval doubles after each tick, with an optional cap.
 * Start sets the first interval and schedules a relay timeoutable on the shared synchronized
 * timer. Each tick doubles the interval, invokes the handler and then reschedules itself, until
 * Stop clears the started flag and unschedules it.
 */
using HeartBeat;
using System;

namespace SipStack.Core
{
    public class ExponentialTimer
    {
        
        HeartBeat.ISynchronizedTimer _timer;


        Action                                              _timeoutHandler;
        int _t1Ms;
        int _capMs;
        int _nextTimeoutMs;

        HeartBeat.RelayTimeoutable _timeoutable;

        bool _isStarted;
        void _handleTick()
        {
            // A tick that arrives after Stop is ignored here, so it neither calls the handler nor
            // reschedules.
            if (_isStarted)
            {
                // The interval doubles before the handler runs. With t1 500 and cap 4000, ticks
                // fire after 500, 1000, 2000, 4000 and then 4000 ms again.
                var next = _nextTimeoutMs * 2;
                if (_capMs > 0)
                {
                    _nextTimeoutMs = Math.Min(next, _capMs);
                }
                else
                {
                    _nextTimeoutMs = next;
                }

                _timeoutHandler.Invoke();
                _timer.Schedule(TimeSpan.FromMilliseconds(_nextTimeoutMs), _timeoutable);  
            }
        }


        public void Start(int t1_ms= 500, int cap_ms = 0)
        {
            // A cap of zero or less means no cap. A t1 above a positive cap starts at the cap.
            if (cap_ms > 0)
            {
                _nextTimeoutMs = Math.Min(t1_ms, cap_ms);
            }
            else
            {
                _nextTimeoutMs = t1_ms;
            }
            _t1Ms          = t1_ms;
            _capMs         = cap_ms;
            _isStarted         = true;

            _timer.Schedule(TimeSpan.FromMilliseconds(_nextTimeoutMs),_timeoutable);
        }

        public void Stop()
        {
            _isStarted = false;
            _timer.Unschedule(_timeoutable, false);
        }

        public ExponentialTimer(Action timeout_handler, ISynchronizedTimer timer)
        {
            
            _timeoutHandler   = timeout_handler;
            _timeoutable      = new RelayTimeoutable(_handleTick, null, true);
            _timer            = timer;
        }

    }
}
