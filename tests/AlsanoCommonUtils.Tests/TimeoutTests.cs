/*
 * Checks TimeoutUtils, where events fire with their parameter after the delay and cancelled ones
 * never fire, and DispatchedTimeoutUtils, which runs callbacks in due-time order on the
 * dispatcher's single thread rather than the caller's.
 */
using Alsano.CommonUtils.Misc;

namespace Alsano.CommonUtils.Tests;

public class TimeoutTests
{
    [Fact]
    public async Task AddEventFiresAndCancelStopsIt()
    {
        var timeouts = new TimeoutUtils();
        var fired = new TaskCompletionSource<object>();
        var cancelledFired = false;

        timeouts.AddEvent(30, param => fired.TrySetResult(param), "payload");
        // The event is cancelled right away, and the 200 ms wait later goes well past its 30 ms
        // delay to show it never runs.
        timeouts.AddEvent(30, () => cancelledFired = true).Cancel();

        Assert.Equal("payload", await fired.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        await Task.Delay(200);
        Assert.False(cancelledFired);
    }

    [Fact]
    public async Task DispatchedTimeoutsRunInOrderOnTheDispatcherThread()
    {
        var timeouts = new DispatchedTimeoutUtils(new MessagesDispatcher());
        var runs = new List<(int order, int thread)>();
        var done = new TaskCompletionSource();
        // Added in order 3, 1, 2, the delays are 120, 40 and 80 ms, so due time alone decides the
        // run order 1, 2, 3.
        foreach (var order in new[] { 3, 1, 2 })
        {
            timeouts.AddEvent((uint)(order * 40), _ =>
            {
                // The list is not locked because every callback runs on the one dispatcher thread.
                runs.Add((order, Environment.CurrentManagedThreadId));
                if (runs.Count == 3) done.SetResult();
            }, null);
        }

        await done.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(new[] { 1, 2, 3 }, runs.Select(run => run.order));
        Assert.Single(runs.Select(run => run.thread).Distinct());
        // The callbacks share one thread, and it is not the test's thread.
        Assert.NotEqual(Environment.CurrentManagedThreadId, runs[0].thread);
    }
}
