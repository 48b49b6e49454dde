/*
 * Checks that LogTimeEllapsed logs a stopped stopwatch's elapsed time in a fixed message format
 * and returns its tick count. A private LogFactory with a memory target captures only the message,
 * leaving the global NLog configuration untouched.
 */
using System.Diagnostics;
using Alsano.CommonUtils.Misc;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Alsano.CommonUtils.Tests;

public class TimeMeasureLogUtilsTests
{
    [Fact]
    public void LogsTheStopwatchsElapsedTimeAndHandsOnItsTicks()
    {
        var factory = new LogFactory();
        var memory = new MemoryTarget { Layout = "${message}" };
        var config = new LoggingConfiguration(factory);
        config.AddRuleForAllLevels(memory);
        factory.Configuration = config;
        var stopwatch = Stopwatch.StartNew();
        Thread.Sleep(50);
        stopwatch.Stop();

        TimeMeasureLogUtils.LogTimeEllapsed("step", stopwatch, factory.GetLogger("time"), 0, out var endTicks);

        // With 0 passed as the start, the returned end ticks equal the stopwatch's ElapsedTicks.
        Assert.Equal(stopwatch.ElapsedTicks, endTicks);
        Assert.Equal($" ==>  step time: {stopwatch.Elapsed}  <==", Assert.Single(memory.Logs));
    }
}
