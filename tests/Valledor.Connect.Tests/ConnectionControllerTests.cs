using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Valledor.Connect.Core;
using Xunit;

namespace Valledor.Connect.Tests;

/// <summary>A resolver cache that records its calls; the flush can stand for a cancellation.</summary>
internal sealed class FakeDnsCache(CancellationTokenSource? cancelOnFlush = null) : IDnsCache
{
    public List<string> Calls { get; } = [];

    public Task FlushAsync(CancellationToken cancellationToken)
    {
        Calls.Add("flush");
        cancelOnFlush?.Cancel();
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    public Task VerifyAsync(CancellationToken cancellationToken)
    {
        Calls.Add("verify");
        return Task.CompletedTask;
    }
}

/// <summary>
/// These tests bind the approved loopback endpoints (127.77.5.x on 53, 80 and 443), so they run
/// as root and one at a time.
/// </summary>
public class ConnectionControllerTests
{
    private static readonly byte[] Original = Encoding.ASCII.GetBytes("127.0.0.1 localhost\n");
    private readonly string directory = TestFiles.Directory();
    private string HostsPath => Path.Combine(directory, "hosts");

    private HostsFileManager Hosts()
    {
        File.WriteAllBytes(HostsPath, Original);
        return new HostsFileManager(HostsPath, Path.Combine(directory, "state"));
    }

    private static ClientConfiguration Pilot(int port) =>
        new() { ServerHost = "127.0.0.1", IsPilot = true, PilotTlsPort = port, PilotHttpPort = port };

    private static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task PilotConnectsProbesEachPortAndDisconnectRestoresTheHostsFile()
    {
        var pilot = new TestServer((_, _) => Task.CompletedTask);
        var hosts = Hosts();
        await using var controller = new ConnectionController(Pilot(pilot.Port), hosts);
        var states = new List<ConnectionState>();
        controller.StatusChanged += status => states.Add(status.State);

        await controller.ConnectAsync(CancellationToken.None);

        Assert.Equal(ConnectionState.Connected, controller.Status.State);
        Assert.Equal(Geo5Destinations.All.Sum(x => x.Ports.Count), controller.Status.Probes.Count(x => x.Success));
        Assert.Contains(Geo5Destinations.All[0].Loopback + " " + Geo5Destinations.All[0].Host, File.ReadAllText(HostsPath));
        Assert.True(controller.IsActive && controller.UsesHosts);
        using (var local = new TcpClient())
            await local.ConnectAsync(IPAddress.Parse(Geo5Destinations.All[2].Loopback), 80);

        pilot.Dispose();
        await controller.ProbeNowAsync(CancellationToken.None);
        Assert.Equal(ConnectionState.Checking, controller.Status.State);
        Assert.Contains(Geo5Destinations.All[0].Host + ":443", controller.Status.Message);

        await controller.DisconnectAsync();
        Assert.Equal(Original, File.ReadAllBytes(HostsPath));
        Assert.False(hosts.HasJournal || controller.IsActive);
        Assert.Equal([ConnectionState.Connecting, ConnectionState.Connected, ConnectionState.Checking,
            ConnectionState.Disconnecting, ConnectionState.Disconnected], states);
    }

    [Fact]
    public async Task AFailedConnectUndoesWhatItDidAndRethrows()
    {
        var hosts = Hosts();
        var destination = Geo5Destinations.All[0];
        var taken = new TcpListener(IPAddress.Parse(destination.Loopback), destination.Ports[0]);
        taken.Start();
        try
        {
            await using var controller = new ConnectionController(Pilot(ClosedPort()), hosts);

            var error = await Assert.ThrowsAnyAsync<SocketException>(() => controller.ConnectAsync(CancellationToken.None));

            Assert.Equal(ConnectionState.Error, controller.Status.State);
            Assert.Equal(error.Message, controller.Status.Message);
            Assert.Equal(Original, File.ReadAllBytes(HostsPath));
            Assert.False(hosts.HasJournal || controller.IsActive);
        }
        finally { taken.Stop(); }
    }

    [Fact]
    public async Task GatewayConnectsThroughNrptAndTheTlsTunnelAndDisconnectRemovesTheRules()
    {
        using var gateway = new TestServer(HttpConnectProxyTests.Gateway("secret-key", "{\"ok\":true}"), tls: true);
        var api = new FakeNrptApi();
        var dns = new FakeDnsCache();
        var routing = new ScopedNrptRouting(Path.Combine(directory, "state"), null, api);
        await using var controller = new ConnectionController(HttpConnectProxyTests.GatewayConfiguration(gateway), routing, dns);

        await controller.ConnectAsync(CancellationToken.None);

        Assert.Equal(ConnectionState.Connected, controller.Status.State);
        Assert.Equal(["flush", "verify"], dns.Calls);
        Assert.Equal(Geo5Destinations.All.Count, api.Rules.Count);
        using (var journal = JsonDocument.Parse(File.ReadAllText(controller.JournalPath)))
            Assert.True(journal.RootElement.GetProperty("Active").GetBoolean());
        Assert.Equal(Geo5Destinations.All.Sum(x => x.Ports.Count), gateway.Requests.Count);

        await controller.DisconnectAsync();
        Assert.Empty(api.Rules);
        Assert.False(routing.HasJournal);
        Assert.Equal(ConnectionState.Disconnected, controller.Status.State);
    }

    [Fact]
    public async Task ACancelledConnectEndsDisconnectedWithNothingLeft()
    {
        using var cancellation = new CancellationTokenSource();
        var api = new FakeNrptApi();
        var routing = new ScopedNrptRouting(Path.Combine(directory, "state"), null, api);
        var configuration = new ClientConfiguration { ServerHost = "127.0.0.1", ServerPort = ClosedPort(), TokenFile = "key" };
        await using var controller = new ConnectionController(configuration, routing, new FakeDnsCache(cancellation));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => controller.ConnectAsync(cancellation.Token));

        Assert.Equal(ConnectionState.Disconnected, controller.Status.State);
        Assert.Empty(api.Rules);
        Assert.False(routing.HasJournal || controller.IsActive);
    }
}
