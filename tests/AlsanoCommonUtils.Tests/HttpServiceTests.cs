using System.Net;
using System.Net.Sockets;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Alsano.CommonUtils.Services;
using Newtonsoft.Json.Linq;

namespace Alsano.CommonUtils.Tests;

public class HttpServiceTests
{
    public class Item
    {
        public string Name { get; set; }
        public int Count { get; set; }
    }

    private readonly List<(HttpListenerRequest request, string body)> _requests = new();

    private LoopbackHttpServer Serve(string body) => new(context =>
    {
        lock (_requests)
            _requests.Add((context.Request, new StreamReader(context.Request.InputStream).ReadToEnd()));
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.OutputStream.Write(bytes);
    });

    [Fact]
    public async Task GetParsesTheBodyIntoTheAskedType()
    {
        using var server = Serve("{\"Name\":\"pen\",\"Count\":3}");
        var http = new HttpService();

        var dto = await http.MakeHttpCall<Item>(HttpMethod.Get, server.Address);
        var json = await http.MakeHttpCall<JObject>(HttpMethod.Get, server.Address);

        Assert.Equal(("pen", 3), (dto.ResponseObject.Name, dto.ResponseObject.Count));
        Assert.Equal(3, (int)json.ResponseObject["Count"]);
        Assert.Equal(HttpStatusCode.OK, dto.Msg.StatusCode);
    }

    [Fact]
    public async Task PostSendsFormOrContentWithHeadersAndCurlText()
    {
        using var server = Serve("done");
        var http = new HttpService();

        await http.MakeHttpCall<string>(HttpMethod.Post, server.Address, postParams: new() { ["a"] = "1", ["b"] = "x y" });
        var response = await http.MakeHttpCall<string>(HttpMethod.Post, server.Address, content: new StringContent("<a/>"),
            headers: new() { ["content-type"] = "application/xml", ["X-Trace"] = "t1" },
            authorization: new AuthenticationHeaderValue("Bearer", "token"),
            acceptHeader: new MediaTypeWithQualityHeaderValue("text/plain"), curlType: CurlType.Active);

        Assert.Equal("a=1&b=x+y", _requests[0].body);
        Assert.Equal("application/x-www-form-urlencoded", _requests[0].request.ContentType);
        var (request, body) = _requests[1];
        Assert.Equal("<a/>", body);
        Assert.Equal("application/xml", request.ContentType);
        Assert.Equal("t1", request.Headers["X-Trace"]);
        Assert.Equal("Bearer token", request.Headers["Authorization"]);
        Assert.Equal("text/plain", request.Headers["Accept"]);
        Assert.Equal("done", response.ResponseObject);
        Assert.Contains("-X 'POST'", response.curlRequest);
        Assert.Contains("-H 'Content-Type: application/xml'", response.curlRequest);
        Assert.EndsWith($"--data-raw '<a/>' \\\n  '{server.Address}'", response.curlRequest.Replace("\r\n", "\n"));
    }

    [Fact]
    public async Task RetriesAfterAFailureAndReportsABodyThatDoesNotParseAs510()
    {
        // A raw peer: the first connection is closed unanswered, the second gets a body.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var connections = 0;
        var peer = Task.Run(() =>
        {
            listener.AcceptTcpClient().Close();
            using var client = listener.AcceptTcpClient();
            connections = 2;
            var reader = new StreamReader(client.GetStream());
            while (reader.ReadLine() is { Length: > 0 })
            {
            }
            client.GetStream().Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 8\r\nConnection: close\r\n\r\nnot json"));
        });
        var http = new HttpService();

        var response = await http.MakeHttpCall<JObject>(HttpMethod.Get, $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/", retryCount: 1);

        await peer;
        listener.Stop();
        Assert.Equal(2, connections);
        Assert.Equal(HttpStatusCode.NotExtended, response.Msg.StatusCode);
        Assert.StartsWith("Original Body:\nnot json", response.ResponseBody);
        Assert.Null(response.ResponseObject);
        await Assert.ThrowsAsync<HttpRequestException>(() => http.MakeHttpCall<string>(HttpMethod.Get, $"http://127.0.0.1:{LoopbackHttpServer.FreePort()}/"));
    }

    [Fact]
    public void ParseResponseHandlesEachShape()
    {
        var rows = HttpService.ParseResponse<List<Dictionary<string, string>>>("<rows><row id=\"1\"><name>a</name></row><row id=\"2\"><name>b</name></row></rows>");
        Assert.Equal(new[] { "1:a", "2:b" }, rows.Select(row => row["id"] + ":" + row["name"]));
        var wrapped = HttpService.ParseResponse<List<Dictionary<string, object>>>("{\"data\":[{\"id\":1}]}");
        Assert.Equal(1L, Assert.Single(wrapped)["id"]);

        Assert.Equal(42, HttpService.ParseResponse<int>("42"));
        Assert.Equal(2, HttpService.ParseResponse<JArray>("[1,2]").Count);
        Assert.Equal("r", HttpService.ParseResponse<XDocument>("<r/>").Root.Name.LocalName);
        Assert.Equal(7, HttpService.ParseResponse<JsonElement>("{\"v\":7}").GetProperty("v").GetInt32());
        Assert.Equal("pen", HttpService.ParseResponse<Item>("<Item><Name>pen</Name></Item>")?.Name);
    }

    [Fact]
    public async Task CurlTextQuotesASingleQuoteForAPosixShell()
    {
        var request = new HttpRequestMessage(HttpMethod.Put, "http://example.test/books") { Content = new StringContent("O'Reilly") };

        var curl = await HttpService.ToCurlCommandPrettyAsync(request);

        Assert.Contains("--data-raw 'O'\"'\"'Reilly'", curl);
        Assert.StartsWith("curl \\", curl);
    }
}
