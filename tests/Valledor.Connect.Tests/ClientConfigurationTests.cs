using Valledor.Connect.Core;
using Xunit;

namespace Valledor.Connect.Tests;

public class ClientConfigurationTests
{
    [Fact]
    public void SavesLoadsAndReadsItsKey()
    {
        var directory = TestFiles.Directory();
        var keyFile = Path.Combine(directory, "key.txt");
        File.WriteAllText(keyFile, "  key-value \r\n");
        var path = Path.Combine(directory, "configuration.json");
        var configuration = new ClientConfiguration { ServerHost = "gateway.example", ServerPort = 8443, TokenFile = keyFile };

        configuration.Save(path);
        (configuration with { ServerHost = "second.example" }).Save(path);
        var loaded = ClientConfiguration.Load(path);

        Assert.Equal(configuration with { ServerHost = "second.example" }, loaded);
        Assert.Equal("key-value", loaded.ReadToken());
        Assert.Equal(["configuration.json", "key.txt"], Directory.GetFiles(directory).Select(Path.GetFileName).OrderBy(x => x));
    }

    [Theory]
    [InlineData(" ", 443, "key")]
    [InlineData("gateway.example", 0, "key")]
    [InlineData("gateway.example", 65536, "key")]
    [InlineData("gateway.example", 443, "")]
    public void ValidateRefusesWithARussianMessage(string host, int port, string keyFile)
    {
        var configuration = new ClientConfiguration { ServerHost = host, ServerPort = port, TokenFile = keyFile };

        var error = Assert.Throws<InvalidDataException>(configuration.Validate);

        Assert.Contains("[VALLEDOR-CONFIG]", error.Message);
    }

    [Fact]
    public void APilotNeedsNoKeyFile() =>
        new ClientConfiguration { ServerHost = "127.0.0.1", IsPilot = true }.Validate();

    [Fact]
    public void ReadTokenThrowsForAMissingOrEmptyKeyFile()
    {
        var empty = Path.Combine(TestFiles.Directory(), "empty.txt");
        File.WriteAllText(empty, " \n");

        Assert.Throws<IOException>(() => new ClientConfiguration { TokenFile = empty }.ReadToken());
        Assert.Throws<IOException>(() => new ClientConfiguration { TokenFile = empty + ".missing" }.ReadToken());
    }
}
