/*
 * Checks that MetricsRecordsManager buffers metrics for the current minute, sums values for the
 * same record, and delivers them through its callback only after that minute has ended, once,
 * keyed by process and record id.
 */
using Alsano.CommonUtils.Metrics;

namespace Alsano.CommonUtils.Tests;

public class MetricsTests
{
    [Fact]
    public async Task AMinutesMetricsReachTheCallbackOnceSummedAfterItEnds()
    {
        var calls = new List<(DateTime minute, Dictionary<string, Dictionary<string, MetricsRecordEntity>> map)>();
        var manager = new MetricsRecordsManager((minute, map) => { lock (calls) calls.Add((minute, map)); });
        // All adds must fall into one minute. At second 57 this waits 4 s and resumes at about
        // second 1 of the next minute.
        if (DateTime.UtcNow.Second >= 55)
            await Task.Delay(TimeSpan.FromSeconds(61 - DateTime.UtcNow.Second));
        var now = DateTime.UtcNow;

        manager.AddMetric("requests", new List<string> { "api" }, "p1", "count", 2);
        manager.AddMetric("requests", new List<string> { "api" }, "p1", "count", 3.5m);
        for (int i = 0; i < 2; i++)
            manager.AddMetric("requests", "p2", "count", 1);
        // Polls for up to 70 s, which is longer than a full minute plus delivery time.
        while (calls.Count == 0 && DateTime.UtcNow < now.AddSeconds(70))
            await Task.Delay(200);
        // The extra wait gives a second callback time to show up, so Assert.Single can catch it.
        await Task.Delay(500);

        var (minute, map) = Assert.Single(calls);
        Assert.Equal(new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0), minute);
        // Both adds share name, tags and process, so they merge into one record: 2 + 3.5 = 5.5.
        var record = Assert.Single(map["p1"]).Value;
        Assert.Equal(5.5m, record.Metrics["count"]);
        Assert.Equal(record.GenerateId(), Assert.Single(map["p1"]).Key);
        // The id joins the minute, the metric name, the machine, the process and the tags with
        // dots.
        Assert.Equal($"{minute:yyyy-MM-dd-HH:mm:ss}.requests.{Environment.MachineName}.{record.Process}.api", record.GenerateId());
        Assert.Equal(2m, Assert.Single(map["p2"]).Value.Metrics["count"]);
        Assert.True(DateTime.UtcNow >= minute.AddMinutes(1));
    }
}
