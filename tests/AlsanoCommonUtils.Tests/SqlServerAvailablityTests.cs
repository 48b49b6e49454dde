/*
 * Checks that SqlServerAvailablity reports through its callback and its getters whether a login
 * succeeds: valid credentials, a wrong password, and a port with nothing listening. TrySetResult
 * keeps later reports from throwing after the first one is taken.
 */
using Alsano.CommonUtils.Misc;
using SqlServerStandIn;

namespace Alsano.CommonUtils.Tests;

public class SqlServerAvailablityTests
{
    [Theory]
    [InlineData("secret", true)]
    [InlineData("wrong", false)]
    public async Task ReportsWhetherTheServerTakesTheLogin(string password, bool available)
    {
        using var server = new StandInServer("app", "secret");
        var reported = new TaskCompletionSource<bool>();

        // 60000 is the check interval, so only the first report arrives within the 30 s wait.
        var check = new SqlServerAvailablity(ConnectionString(server.Port, password), 60000, live => reported.TrySetResult(live));

        Assert.Equal(available, await reported.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Equal(available, check.IsSqlAvailable());
        if (available)
            Assert.Null(check.GetError());
        else
            Assert.Contains("Login failed for user 'app'", check.GetError());
    }

    [Fact]
    public async Task NothingListeningIsNotAvailable()
    {
        int port;
        // Disposing the server frees its port, leaving a known address with nothing listening.
        using (var server = new StandInServer("app", "secret"))
            port = server.Port;
        var reported = new TaskCompletionSource<bool>();

        var check = new SqlServerAvailablity(ConnectionString(port, "secret"), 60000, live => reported.TrySetResult(live));

        Assert.False(await reported.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.NotNull(check.GetError());
    }

    /// <summary>
    /// Pooling=false forces a real new login on each check, and Connect Timeout=5 bounds the
    /// failing cases.
    /// </summary>
    private static string ConnectionString(int port, string password) =>
        $"Server=127.0.0.1,{port};User Id=app;Password={password};Encrypt=false;Pooling=false;Connect Timeout=5";
}
