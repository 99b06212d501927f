using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Valledor.Connect.Core;
using Xunit;

namespace Valledor.Connect.Tests;

public class HttpConnectProxyTests
{
    private static async Task<string> SendAsync(int port, string request, string? tunnelPayload = null)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var stream = client.GetStream();
        stream.ReadTimeout = 10000;
        var bytes = Encoding.ASCII.GetBytes(request);
        await stream.WriteAsync(bytes, 0, bytes.Length);
        var answer = new StringBuilder();
        var buffer = new byte[4096];
        if (tunnelPayload is not null)
        {
            var head = await stream.ReadAsync(buffer, 0, buffer.Length);
            answer.Append(Encoding.ASCII.GetString(buffer, 0, head));
            var payload = Encoding.ASCII.GetBytes(tunnelPayload);
            await stream.WriteAsync(payload, 0, payload.Length);
            var echoed = await stream.ReadAsync(buffer, 0, buffer.Length);
            return answer.Append(Encoding.ASCII.GetString(buffer, 0, echoed)).ToString();
        }
        int read;
        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0) answer.Append(Encoding.ASCII.GetString(buffer, 0, read));
        return answer.ToString();
    }

    private static HttpConnectProxy Direct(TestServer upstream, List<(string Host, int Port)> opened) => new(async (destination, port, ct) =>
    {
        lock (opened) opened.Add((destination.Host, port));
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, upstream.Port);
        return client.GetStream();
    });

    [Fact]
    public async Task RelaysGetInOriginFormToTheApprovedDestination()
    {
        using var upstream = new TestServer(TestServer.Page);
        var opened = new List<(string, int)>();
        await using var proxy = Direct(upstream, opened);
        proxy.Start();

        var reply = await SendAsync(proxy.Port, "GET http://www.geo5.example/docs?x=1 HTTP/1.1\r\nHost: www.geo5.example\r\nProxy-Connection: keep-alive\r\n\r\n");

        Assert.EndsWith("\r\n\r\npage", reply);
        Assert.Equal([("www.geo5.example", 80)], opened);
        Assert.Equal("GET /docs?x=1 HTTP/1.1\r\nHost: www.geo5.example\r\nConnection: close\r\n\r\n", Assert.Single(upstream.Requests));
    }

    [Fact]
    public async Task ConnectOpensATunnelThatCarriesBytesBothWays()
    {
        using var upstream = new TestServer(TestServer.Echo);
        var opened = new List<(string, int)>();
        await using var proxy = Direct(upstream, opened);
        proxy.Start();

        var reply = await SendAsync(proxy.Port, "CONNECT update.geo5.example:443 HTTP/1.1\r\nHost: update.geo5.example:443\r\n\r\n", "hello");

        Assert.Equal("HTTP/1.1 200 Connection Established\r\n\r\nhello", reply);
        Assert.Equal([("update.geo5.example", 443)], opened);
    }

    [Theory]
    [InlineData("CONNECT other.example:443 HTTP/1.1\r\nHost: other.example:443\r\n\r\n", 403)]
    [InlineData("CONNECT www.geo5.example:8443 HTTP/1.1\r\nHost: www.geo5.example:8443\r\n\r\n", 403)]
    [InlineData("GET http://licence.geo5.example/ HTTP/1.1\r\nHost: licence.geo5.example\r\n\r\n", 403)]
    [InlineData("POST http://www.geo5.example/ HTTP/1.1\r\nHost: www.geo5.example\r\n\r\n", 405)]
    [InlineData("GET http://www.geo5.example/ HTTP/1.1\r\nHost: other.example\r\n\r\n", 400)]
    [InlineData("GET http://www.geo5.example/ HTTP/1.1\r\nHost: www.geo5.example\r\nContent-Length: 3\r\n\r\n", 400)]
    public async Task RefusesWithTheStatusOfTheRuleBroken(string request, int status)
    {
        using var upstream = new TestServer(TestServer.Page);
        var opened = new List<(string, int)>();
        await using var proxy = Direct(upstream, opened);
        proxy.Start();

        var reply = await SendAsync(proxy.Port, request);

        Assert.StartsWith("HTTP/1.1 " + status + " ", reply);
        Assert.Empty(opened);
    }

    [Fact]
    public async Task UpstreamThatClosesWithoutAnswerGivesBadGateway()
    {
        using var upstream = new TestServer((_, _) => Task.CompletedTask);
        await using var proxy = Direct(upstream, []);
        proxy.Start();

        var reply = await SendAsync(proxy.Port, "GET http://www.geo5.example/ HTTP/1.1\r\nHost: www.geo5.example\r\n\r\n");

        Assert.StartsWith("HTTP/1.1 502 ", reply);
    }

    /// <summary>
    /// The gateway stand-in: reads the tunnel request line, answers with the given reply when the
    /// key matches, then serves the page.
    /// </summary>
    internal static Func<Stream, TestServer, Task> Gateway(string key, string acknowledgement) => async (stream, server) =>
    {
        var line = new List<byte>();
        var one = new byte[1];
        while (await stream.ReadAsync(one, 0, 1) == 1 && one[0] != '\n') line.Add(one[0]);
        using var request = JsonDocument.Parse(line.ToArray());
        lock (server.Requests) server.Requests.Add(request.RootElement.GetProperty("h").GetString() + ":" + request.RootElement.GetProperty("p").GetInt32());
        var ok = Encoding.UTF8.GetBytes((request.RootElement.GetProperty("t").GetString() == key ? acknowledgement : "{\"ok\":false}") + "\n");
        await stream.WriteAsync(ok, 0, ok.Length);
        await TestServer.Page(stream, new TestServer((_, _) => Task.CompletedTask));
    };

    internal static ClientConfiguration GatewayConfiguration(TestServer gateway)
    {
        var keyFile = Path.Combine(TestFiles.Directory(), "key.txt");
        File.WriteAllText(keyFile, "secret-key\n");
        return new ClientConfiguration { ServerHost = "localhost", ServerPort = gateway.Port, TokenFile = keyFile };
    }

    [Fact]
    public async Task ConfigurationProxyRelaysThroughTheTlsTunnel()
    {
        using var gateway = new TestServer(Gateway("secret-key", "{\"ok\":true}"), tls: true);
        await using var proxy = new HttpConnectProxy(GatewayConfiguration(gateway));
        proxy.Start();

        var reply = await SendAsync(proxy.Port, "GET http://www.geo5.example/ HTTP/1.1\r\nHost: www.geo5.example\r\n\r\n");

        Assert.EndsWith("\r\n\r\npage", reply);
        Assert.Equal(["www.geo5.example:80"], gateway.Requests);
    }

    [Theory]
    [InlineData("{\"ok\":\"true\"}")]
    [InlineData("{\"ok\":1}")]
    public async Task ConfigurationProxyRefusesAReplyWhoseOkIsNotTrue(string acknowledgement)
    {
        using var gateway = new TestServer(Gateway("secret-key", acknowledgement), tls: true);
        await using var proxy = new HttpConnectProxy(GatewayConfiguration(gateway));
        proxy.Start();

        var reply = await SendAsync(proxy.Port, "GET http://www.geo5.example/ HTTP/1.1\r\nHost: www.geo5.example\r\n\r\n");

        Assert.StartsWith("HTTP/1.1 502 ", reply);
    }
}
