/*
 * Result of a performance metric, carrying the measured duration.
 */
using System;

namespace SipStack.Metrics
{
    public interface IPerformanceMetricReport
    {
        TimeSpan Duration { get; }
    }
}
