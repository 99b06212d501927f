using System.Diagnostics;
using System.Text;
using Valledor.Connect.Core;
using Xunit;

namespace Valledor.Connect.Tests;

public class HostsFileManagerTests
{
    private static readonly byte[] Original = Encoding.UTF8.GetBytes("127.0.0.1 localhost\r\n# Kommentar ü\r\n::1 localhost");
    private readonly string directory = TestFiles.Directory();
    private string HostsPath => Path.Combine(directory, "hosts");
    private string StatePath => Path.Combine(directory, "state");

    [Fact]
    public async Task AppliesVerifiesAndRecoversLeavingTheRestOfTheFile()
    {
        File.WriteAllBytes(HostsPath, Original);
        var manager = new HostsFileManager(HostsPath, StatePath);

        await manager.ApplyAsync();
        await manager.VerifyOwnershipAsync();
        var applied = File.ReadAllText(HostsPath);

        Assert.StartsWith(Encoding.UTF8.GetString(Original) + "\r\n", applied);
        foreach (var destination in Geo5Destinations.All)
            Assert.Contains("\r\n" + destination.Loopback + " " + destination.Host + "\r\n", applied);
        Assert.True(manager.HasJournal);
        await manager.RecoverAsync(manager.OwnershipId);
        Assert.Equal(Original, File.ReadAllBytes(HostsPath));
        Assert.False(manager.HasJournal);
    }

    [Fact]
    public async Task RefusesAFileThatAlreadyNamesAnApprovedHost()
    {
        var text = "127.0.0.1 localhost\n10.1.1.1 intranet WWW.GEO5.EXAMPLE # pinned\n";
        File.WriteAllText(HostsPath, text);
        var manager = new HostsFileManager(HostsPath, StatePath);

        var error = await Assert.ThrowsAsync<IOException>(() => manager.ApplyAsync());

        Assert.StartsWith("[VALLEDOR-HOSTS-CONFLICT]", error.Message);
        Assert.Equal(text, File.ReadAllText(HostsPath));
        Assert.False(manager.HasJournal);
    }

    [Fact]
    public async Task VerifyFailsOnAnEditedBlockWhichRecoveryThenKeeps()
    {
        File.WriteAllBytes(HostsPath, Original);
        var manager = new HostsFileManager(HostsPath, StatePath);
        await manager.ApplyAsync();
        var edited = File.ReadAllText(HostsPath).Replace(Geo5Destinations.All[0].Loopback, "10.9.9.9");
        File.WriteAllText(HostsPath, edited);

        var verify = await Assert.ThrowsAsync<IOException>(() => manager.VerifyOwnershipAsync());
        var recovery = await Assert.ThrowsAsync<IOException>(() => manager.RecoverAsync());

        Assert.StartsWith("[VALLEDOR-HOSTS-VERIFY]", verify.Message);
        Assert.StartsWith("[VALLEDOR-HOSTS-RECOVERY]", recovery.Message);
        Assert.Equal(edited, File.ReadAllText(HostsPath));
        Assert.True(manager.HasJournal);
    }

    [Fact]
    public async Task AnotherInstanceRecoversAKilledRunOnlyWhenItsOwnerMatches()
    {
        File.WriteAllBytes(HostsPath, Original);
        var killed = new HostsFileManager(HostsPath, StatePath);
        await killed.ApplyAsync();
        var next = new HostsFileManager(HostsPath, StatePath);

        await next.RecoverAsync(next.OwnershipId);
        Assert.True(next.HasJournal);
        await next.RecoverAsync(killed.OwnershipId);

        Assert.Equal(Original, File.ReadAllBytes(HostsPath));
        Assert.False(next.HasJournal);
    }

    [Theory]
    [InlineData(HostsAccessStatus.Ready, null)]
    [InlineData(HostsAccessStatus.Missing, "[VALLEDOR-HOSTS-MISSING]")]
    [InlineData(HostsAccessStatus.ReadOnly, "[VALLEDOR-HOSTS-READONLY]")]
    [InlineData(HostsAccessStatus.InUse, "[VALLEDOR-HOSTS-BUSY]")]
    [InlineData(HostsAccessStatus.UnsafePath, "[VALLEDOR-HOSTS-UNSAFE]")]
    public async Task ReportsEachAccessStatusAndApplyStopsOnIt(HostsAccessStatus status, string? code)
    {
        var target = Path.Combine(directory, "target");
        File.WriteAllBytes(status == HostsAccessStatus.UnsafePath ? target : HostsPath, Original);
        if (status == HostsAccessStatus.Missing) File.Delete(HostsPath);
        if (status == HostsAccessStatus.ReadOnly) File.SetAttributes(HostsPath, FileAttributes.ReadOnly);
        if (status == HostsAccessStatus.UnsafePath) Process.Start("ln", $"-s \"{target}\" \"{HostsPath}\"")!.WaitForExit();
        using var holder = status == HostsAccessStatus.InUse ? new FileStream(HostsPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None) : null;
        var manager = new HostsFileManager(HostsPath, StatePath);

        var result = manager.CheckAccess();

        Assert.Equal(status, result.Status);
        if (code is null) return;
        Assert.StartsWith(code, result.Message);
        Assert.Equal(code, (await Assert.ThrowsAsync<IOException>(() => manager.ApplyAsync())).Message[..code.Length]);
        Assert.False(manager.HasJournal);
    }
}
