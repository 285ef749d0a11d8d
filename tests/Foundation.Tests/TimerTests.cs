/*
 * Covers threading building blocks: SynchronizedTimer firing on its dispatcher's thread and then
 * calling the feedback, OwnThreadDispatcher refusing work after shutdown, and TimeSource handling
 * Stop called from its own StateChanged handler. Every wait is limited by Wait (10 s), so a
 * failure shows as a false assertion instead of a hang.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.Extensions;
using HeartBeat;
using Logging;
using Xunit;

public class TimerTests
{
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public void SynchronizedTimerTimeoutRunsOnItsDispatcherThread()
    {
        var dispatcher = new OwnThreadDispatcher("timer-test");
        // Ticks every 10 ms, fine enough for the 50 ms timeout below.
        var timeSource = new TimeSource(LogServices.Log, "timer-test-clock") { Resolution = TimeSpan.FromMilliseconds(10) };
        try
        {
            timeSource.Start();
            var timer = new SynchronizedTimer(LogServices.Log, timeSource, dispatcher);
            var fired = new ManualResetEventSlim();
            Thread firedOn = null;
            var fed = new ManualResetEventSlim();
            // Scheduling happens on the dispatcher thread itself.
            dispatcher.BeginInvoke(() =>
            {
                // A feedback that schedules another timer leaves the feedback of the others running.
                timer.Schedule(TimeSpan.FromHours(1), new RelayTimeoutable(() => { },
                    () => timer.Schedule(TimeSpan.FromHours(1), new RelayTimeoutable(() => { }))));
                // The second delegate of RelayTimeoutable is the feedback; here it sets fed.
                timer.Schedule(TimeSpan.FromMilliseconds(50),
                    new RelayTimeoutable(() => { firedOn = Thread.CurrentThread; fired.Set(); }, fed.Set));
            });

            Assert.True(fired.Wait(Wait));
            Assert.Same(dispatcher.Thread, firedOn);
            Assert.True(fed.Wait(Wait));
        }
        finally
        {
            // Stops the clock only if it reached Started.
            if (timeSource.State == ThreadedElementState.Started)
                timeSource.Stop();
            dispatcher.Shutdown();
        }
    }

    [Fact]
    public void InvokeOnAShutDownDispatcherThrowsInsteadOfWaitingForever()
    {
        var dispatcher = new OwnThreadDispatcher("shut-down-test");
        dispatcher.Shutdown();
        // The thread has ended before Invoke is tried.
        Assert.True(dispatcher.Thread.Join(Wait));
        // Runs on a pool thread so that a blocking Invoke is caught by the bounded wait.
        var invoke = Task.Run(() => Assert.Throws<InvalidOperationException>(() => dispatcher.Invoke(() => { })));
        Assert.True(invoke.Wait(Wait), "Invoke still waiting");
    }

    [Fact]
    public void TimeSourceStopFromStartedHandlerStopsTheClock()
    {
        var timeSource = new TimeSource(LogServices.Log, "stop-test-clock") { Resolution = TimeSpan.FromMilliseconds(10) };
        var stopped = new ManualResetEventSlim();
        timeSource.StateChanged += (s, e) =>
        {
            // Stop is called while Start is still raising Started; the test passes only once
            // Stopped is then raised.
            if (e.NewState == ThreadedElementState.Started)
                timeSource.Stop();
            else if (e.NewState == ThreadedElementState.Stopped)
                stopped.Set();
        };
        timeSource.Start();
        Assert.True(stopped.Wait(Wait));
    }
}
