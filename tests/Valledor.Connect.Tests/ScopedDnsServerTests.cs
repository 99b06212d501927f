using System.Net;
using System.Net.Sockets;
using System.Text;
using Valledor.Connect.Core;
using Xunit;

namespace Valledor.Connect.Tests;

public class ScopedDnsServerTests
{
    private static byte[] Query(string name, ushort type = 1)
    {
        var query = new List<byte> { 0x12, 0x34, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (var label in name.Split('.'))
        {
            query.Add((byte)label.Length);
            query.AddRange(Encoding.ASCII.GetBytes(label));
        }
        query.AddRange(new byte[] { 0, (byte)(type >> 8), (byte)type, 0, 1 });
        return query.ToArray();
    }

    private static async Task<byte[]> AskAsync(ScopedDnsServer server, byte[] query, bool tcp)
    {
        var endpoint = new IPEndPoint(ScopedDnsServer.DefaultAddress, server.Port);
        if (!tcp)
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            await udp.SendAsync(query, query.Length, endpoint);
            var receive = udp.ReceiveAsync();
            Assert.Same(receive, await Task.WhenAny(receive, Task.Delay(5000)));
            return receive.Result.Buffer;
        }
        using var client = new TcpClient();
        await client.ConnectAsync(endpoint.Address, endpoint.Port);
        var stream = client.GetStream();
        await stream.WriteAsync([(byte)(query.Length >> 8), (byte)query.Length, .. query], 0, query.Length + 2);
        var prefix = new byte[2];
        Assert.Equal(2, await stream.ReadAsync(prefix, 0, 2));
        var response = new byte[prefix[0] << 8 | prefix[1]];
        for (var read = 0; read < response.Length;) read += await stream.ReadAsync(response, read, response.Length - read);
        return response;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AnswersAnApprovedHostWithItsLoopbackAddress(bool tcp)
    {
        await using var server = new ScopedDnsServer(port: 0);
        server.Start();
        var destination = Geo5Destinations.All[1];

        var response = await AskAsync(server, Query(destination.Host.ToUpperInvariant()), tcp);

        Assert.Equal(new byte[] { 0x12, 0x34 }, response.Take(2));
        Assert.Equal(0, response[3] & 0x0F);
        Assert.Equal(1, response[7]);
        Assert.Equal(IPAddress.Parse(destination.Loopback).GetAddressBytes(), response.Skip(response.Length - 4));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task RefusesOtherNames(bool tcp)
    {
        await using var server = new ScopedDnsServer(port: 0);
        server.Start();

        var response = await AskAsync(server, Query("other.example"), tcp);

        Assert.Equal(5, response[3] & 0x0F);
        Assert.Equal(0, response[7]);
    }

    [Fact]
    public async Task GivesAnEmptyAnswerForOtherTypesAndAFormatErrorForBrokenQueries()
    {
        await using var server = new ScopedDnsServer(port: 0);
        server.Start();

        var aaaa = await AskAsync(server, Query(Geo5Destinations.All[0].Host, 28), tcp: false);
        var broken = await AskAsync(server, Query(Geo5Destinations.All[0].Host).Take(14).ToArray(), tcp: false);

        Assert.Equal((0, 0), (aaaa[3] & 0x0F, (int)aaaa[7]));
        Assert.Equal(1, broken[3] & 0x0F);
    }

    [Fact]
    public void BindsOnlyIPv4Loopback() =>
        Assert.Throws<ArgumentException>(() => new ScopedDnsServer(IPAddress.Any, 0));
}
