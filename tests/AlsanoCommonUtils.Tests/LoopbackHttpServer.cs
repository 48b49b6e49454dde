/*
 * Runs a throwaway HTTP server on loopback for tests. It finds a free port, listens there, and in
 * a background loop hands each request to the caller's handler, then closes the response.
 * Disposing closes the listener.
 */
using System.Net;
using System.Net.Sockets;

namespace Alsano.CommonUtils.Tests;

/// <summary>
/// An HttpListener on a free loopback port that answers every request with the given handler.
/// </summary>
public sealed class LoopbackHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackHttpServer(Action<HttpListenerContext> handle)
    {
        Address = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(Address);
        _listener.Start();
        // The handler runs inline, so requests are served one at a time, and the response is
        // closed after it whatever it wrote.
        Task.Run(async () =>
        {
            while (true)
            {
                var context = await _listener.GetContextAsync();
                handle(context);
                context.Response.Close();
            }
        });
    }

    public string Address { get; }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free port, which is read back and released. Another
    /// process could take it before HttpListener binds.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The pending GetContextAsync then fails, which ends the background loop.
    /// </summary>
    public void Dispose() => _listener.Close();
}
