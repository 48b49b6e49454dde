/*
 * Exercises the Cache attribute on a nested class whose Runs field counts real executions, so a
 * cached call leaves Runs unchanged. It covers argument keys, expiry, list order, ignored
 * parameters and failures. It also covers set-ups rejected at the call, per-name entry counts, and
 * clearing both locally and over HTTP on other instances.
 */
using Alsano.CommonUtils.AOP;

namespace Alsano.CommonUtils.Tests;

public class CacheAttributeTests
{
    public class Cached
    {
        public int Runs;

        [Cache(Name = "test-args")]
        public int Double(int x) { Runs++; return x * 2; }

        [Cache(Name = "test-expiry", ExpirySeconds = 1)]
        public int Expiring(int x) { Runs++; return x; }

        [Cache(Name = "test-list-order", IgnoreListOrder = true)]
        public int Sum(List<int> items) { Runs++; return items.Sum(); }

        [Cache(Name = "test-key-ignore")]
        public int Traced(int x, [CacheKeyIgnore("correlation id for tracing only")] string correlationId) { Runs++; return x; }

        [Cache(Name = "test-throws")]
        public int Throws(int x) { Runs++; throw new InvalidOperationException(); }

        [Cache(Name = "test-faults")]
        public async Task<int> Faults(int x) { Runs++; await Task.Yield(); throw new InvalidOperationException(); }

        [Cache(Name = "test-names")]
        public int Named(int x) => x;

        /// <summary>
        /// The members from here on are set up in ways the attribute rejects with an exception when
        /// they are called.
        /// </summary>
        [Cache]
        public int NoName() => 1;

        [Cache(Name = "test-zero-expiry", ExpirySeconds = 0)]
        public int ZeroExpiry() => 1;

        [Cache(Name = "test-value-task")]
        public ValueTask<int> ValueTaskResult() => new(1);

        [Cache(Name = "test-out")]
        public int WithOut(out int y) { y = 1; return 1; }

        [Cache(Name = "test-lazy")]
        public int Lazy(IEnumerable<int> items) => 1;
    }

    [Fact]
    public void SameArgumentsRunTheMethodOnce()
    {
        var cached = new Cached();

        Assert.Equal(4, cached.Double(2));
        Assert.Equal(4, cached.Double(2));
        Assert.Equal(6, cached.Double(3));

        // Double(2) runs and is cached, the repeat is served from the cache, and Double(3) is a
        // new key, giving 2 runs.
        Assert.Equal(2, cached.Runs);
    }

    [Fact]
    public async Task KeyRulesExpiryAndFailures()
    {
        var cached = new Cached();
        cached.Expiring(1);
        cached.Expiring(1);
        Assert.Equal(1, cached.Runs);
        // 1.1 seconds passes the 1-second expiry, so the third Expiring(1) runs again.
        await Task.Delay(1100);
        cached.Expiring(1);
        Assert.Equal(2, cached.Runs);

        cached = new Cached();
        Assert.Equal(3, cached.Sum(new List<int> { 1, 2 }));
        // With IgnoreListOrder, {2, 1} hits the entry made for {1, 2}. Traced's ignored
        // correlation id leaves both of its calls on one key, so each method runs once, 2 runs in
        // all.
        cached.Sum(new List<int> { 2, 1 });
        cached.Traced(1, "first");
        cached.Traced(1, "second");
        Assert.Equal(2, cached.Runs);

        cached = new Cached();
        Assert.Throws<InvalidOperationException>(() => cached.Throws(1));
        Assert.Throws<InvalidOperationException>(() => cached.Throws(1));
        await Assert.ThrowsAsync<InvalidOperationException>(() => cached.Faults(1));
        await Assert.ThrowsAsync<InvalidOperationException>(() => cached.Faults(1));
        // Failures are not stored: each of the four calls runs, whether it throws or returns a
        // faulted task.
        Assert.Equal(4, cached.Runs);
    }

    [Fact]
    public void BadSetUpsAndUnsupportedKeysThrowAtTheCall()
    {
        var cached = new Cached();

        // Each cause has its own exception type: a missing Name, a zero expiry, a ValueTask
        // result, an out parameter and a lazy sequence argument.
        Assert.Throws<ArgumentException>(() => cached.NoName());
        Assert.Throws<ArgumentOutOfRangeException>(() => cached.ZeroExpiry());
        Assert.Throws<NotSupportedException>(() => cached.ValueTaskResult());
        Assert.Throws<NotSupportedException>(() => cached.WithOut(out _));
        Assert.Throws<NotSupportedException>(() => cached.Lazy(new[] { 1, 2 }.Select(x => x)));
    }

    [Fact]
    public void CacheNamesCountEntriesAndClearByName()
    {
        var cached = new Cached();
        cached.Named(1);
        cached.Named(2);

        // GetCacheNames maps each cache name to its entry count, here 2 for the two arguments
        // used.
        Assert.Equal(2, CacheAttribute.GetCacheNames()["test-names"]);
        Assert.True(CacheAttribute.ClearCacheByName(new List<string> { "test-names" }));
        Assert.False(CacheAttribute.GetCacheNames().ContainsKey("test-names"));
        Assert.False(CacheAttribute.ClearCacheByName(new List<string> { "test-no-such-cache" }));
    }

    [Fact]
    public async Task ClearCacheByNameInAllInstancesCallsEveryInstance()
    {
        var requests = new List<string>();
        var status = 200;
        using var instance = new LoopbackHttpServer(context =>
        {
            requests.Add(context.Request.HttpMethod + " " + context.Request.RawUrl);
            context.Response.StatusCode = status;
        });
        var cached = new Cached();
        cached.Named(7);
        cached.Double(50);
        CacheAttribute.CacheInstancesAddressList = new[] { instance.Address.Replace("http://", "") };

        Assert.True(await CacheAttribute.ClearCacheByNameInAllInstances(new List<string> { "test-names", "test-args" }));
        // One DELETE goes to the listed instance, with the names joined by a comma that is encoded
        // as %2C.
        Assert.Equal("DELETE /api/Cache/ClearCacheByName/?cacheNames=test-names%2Ctest-args", Assert.Single(requests));
        Assert.False(await CacheAttribute.ClearCacheByNameInAllInstances(new List<string> { "test-no-such-cache" }));
        // The unknown name still reaches the instance, yet the call returns false.
        Assert.Equal(2, requests.Count);

        status = 500;
        // Refilling test-names keeps the name present locally, so the false comes from the 500
        // reply. The next refill does the same for an address where nothing listens.
        cached.Named(7);
        Assert.False(await CacheAttribute.ClearCacheByNameInAllInstances(new List<string> { "test-names" }));
        cached.Named(7);
        CacheAttribute.CacheInstancesAddressList = new[] { $"127.0.0.1:{LoopbackHttpServer.FreePort()}" };
        Assert.False(await CacheAttribute.ClearCacheByNameInAllInstances(new List<string> { "test-names" }));
        // The address list is static, so it is reset for the rest of the run.
        CacheAttribute.CacheInstancesAddressList = null;
    }
}
