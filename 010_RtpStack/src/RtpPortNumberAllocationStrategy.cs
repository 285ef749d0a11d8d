/*
 * Picks a random local port from the lower bound up to, but not including, the upper bound,
 * optionally limited to the lower bound plus an even offset.
 */
using System;

namespace RtpStack
{
    public class RtpPortNumberAllocationStrategy : IPortAllocationStrategy
    {
        private Random _rnd = new Random((int)DateTime.Now.Ticks);
        private ushort _lowBound = 1024;
        private ushort _highBound = 65534;
        private bool _isEven = true;

        public RtpPortNumberAllocationStrategy( ushort low_bound, ushort high_bound, bool is_even)
        {
            // Bounds 0 and 0 with is_even true keep the defaults of 1024 to 65534 with even
            // offsets.
            if (low_bound != 0 || high_bound != 0 || !is_even)
            {
                if (low_bound <= 0 || high_bound > 65534 || low_bound > high_bound)
                {
                    throw new System.Exception("Invalid rtp-port range bounds");
                }
                _lowBound = low_bound;
                _highBound = high_bound;
                _isEven = is_even;
            }        
        }

        public RtpPortNumberAllocationStrategy()
        {
        }

        public int GetPort()
        {
            int res = _lowBound;
            if (_isEven)
            {
                // With bounds 10000 and 20000 this is 10000 + 2*Next(5000), which gives 10000 to
                // 19998.
                res += (_rnd.Next((_highBound - _lowBound) / 2))* 2;
            }
            else
            {
                res += _rnd.Next(_highBound - _lowBound);
            }
            return res;
        }
    }
}
