/*
 * A measurement that signals completion and then yields a report.
 */
using System;

namespace SipStack.Metrics
{
    public interface IPerformanceMetric
    {
        event EventHandler Completed;
        bool IsComplete { get; }
        IPerformanceMetricReport GetReport();
    }
}
