/*
 * Hands out ports in round-robin order through the whole range, both bounds included, one step per
 * call, under a lock so that concurrent callers get consecutive ports.
 */
using System;

namespace RtpStack
{
    public class RtpPortNumberAllocationStrategy2 : IPortAllocationStrategy
    {
        private object _lock = new object();
        private Random _rnd = new Random((int)DateTime.Now.Ticks);
        private int _lastPort;
        private ushort _lowBound = 1024;
        private ushort _highBound = 65534;
        private bool _isEven = true;

        public RtpPortNumberAllocationStrategy2(ushort low_bound, ushort high_bound, bool is_even)
        {
            if (low_bound != 0 || high_bound != 0 || !is_even)
            {
                if (low_bound <= 0 || high_bound > 65534 || low_bound > high_bound)
                {
                    throw new System.Exception("Invalid rtp-port range bounds");
                }
                _lowBound = low_bound;
                _highBound = high_bound;
                _isEven = is_even;

                // Starting at the upper bound makes the first call return the lower bound.
                _lastPort = _highBound;
            }
        }

        public RtpPortNumberAllocationStrategy2()
        {
        }

        public int GetPort()
        {
            int res;
            lock (_lock)
            {
                // With the default constructor _lastPort is 0, which is below the bound, so it
                // also restarts from the upper bound.
                if (_lastPort < _lowBound)
                {
                    _lastPort = _highBound;
                }
                // With bounds 10000 and 10003, a last port of 10003 gives (4 % 4) + 10000 = 10000,
                // then 10001, 10002, 10003 and round again.
                _lastPort = (_lastPort + 1 - _lowBound) % (_highBound - _lowBound + 1) + _lowBound;
                res = _lastPort;
            }
            return res;
        }
    }
}
