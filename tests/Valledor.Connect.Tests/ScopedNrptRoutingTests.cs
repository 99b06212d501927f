using Valledor.Connect.Core;
using Xunit;

namespace Valledor.Connect.Tests;

/// <summary>
/// An NRPT that keeps its rules in memory; every local rule is also in effect as a policy.
/// </summary>
internal sealed class FakeNrptApi : INrptApi
{
    public List<NrptRule> Rules { get; } = [];
    public bool DomainPolicy { get; set; }

    public static NrptRule Rule(string name, string ns, string server = ScopedNrptRouting.DnsServer, string marker = "") =>
        new(name, [ns], [server], marker, marker, ScopedNrptRouting.RuleSettings.ToDictionary(x => x, x => x switch
        {
            "Version" => "2",
            "NameEncoding" => "Disable",
            _ => ""
        }));

    public Task<NrptSnapshot> SnapshotAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new NrptSnapshot([.. Rules], [.. Rules.Select(x => new NrptPolicy(x.Namespaces, x.NameServers,
            ScopedNrptRouting.PolicySettings.ToDictionary(key => key, _ => "")))], DomainPolicy));

    public Task<NrptRule> AddAsync(NrptRuleRequest request, CancellationToken cancellationToken = default)
    {
        var rule = Rule(Guid.NewGuid().ToString("B").ToUpperInvariant(), request.Namespace, marker: request.Marker);
        Rules.Add(rule);
        return Task.FromResult(rule);
    }

    public Task RemoveAsync(NrptRule expected, CancellationToken cancellationToken = default)
    {
        Rules.RemoveAll(x => x.Name == expected.Name);
        return Task.CompletedTask;
    }
}

public class ScopedNrptRoutingTests
{
    private readonly string directory = TestFiles.Directory();
    private readonly FakeNrptApi api = new();
    private readonly NrptRule foreign = FakeNrptApi.Rule("{F0000000-0000-0000-0000-000000000001}", "intranet.example", "10.0.0.1");

    [Fact]
    public async Task AppliesVerifiesAndRecoversKeepingForeignRules()
    {
        api.Rules.Add(foreign);
        var routing = new ScopedNrptRouting(directory, null, api);

        await routing.CheckReadyAsync();
        await routing.ApplyAsync();
        await routing.VerifyOwnershipAsync();

        Assert.True(routing.HasJournal);
        Assert.Equal(Geo5Destinations.All.Select(x => x.Host).Append("intranet.example").OrderBy(x => x),
            api.Rules.Select(x => x.Namespaces[0]).OrderBy(x => x));
        await routing.RecoverAsync(routing.OwnershipId);
        Assert.Equal([foreign], api.Rules);
        Assert.False(routing.HasJournal);
    }

    [Fact]
    public async Task RefusesToApplyOverARuleForAnApprovedHostOrADomainPolicy()
    {
        var existing = FakeNrptApi.Rule("{F0000000-0000-0000-0000-000000000002}", "." + Geo5Destinations.All[0].Host.Split('.', 2)[1]);
        api.Rules.Add(existing);
        var routing = new ScopedNrptRouting(directory, null, api);

        var conflict = await Assert.ThrowsAsync<IOException>(() => routing.ApplyAsync());
        api.Rules.Clear();
        api.DomainPolicy = true;
        var policy = await Assert.ThrowsAsync<IOException>(() => routing.CheckReadyAsync());

        Assert.StartsWith("[VALLEDOR-NRPT-CONFLICT]", conflict.Message);
        Assert.StartsWith("[VALLEDOR-NRPT-POLICY]", policy.Message);
        Assert.False(routing.HasJournal);
    }

    [Fact]
    public async Task AnEditedRuleFailsVerifyAndIsKeptWithItsJournal()
    {
        var routing = new ScopedNrptRouting(directory, null, api);
        await routing.ApplyAsync();
        api.Rules[1] = api.Rules[1] with { NameServers = ["10.0.0.2"] };
        var rules = api.Rules.ToArray();

        await Assert.ThrowsAsync<IOException>(() => routing.VerifyOwnershipAsync());
        var recovery = await Assert.ThrowsAsync<IOException>(() => routing.RecoverAsync());

        Assert.StartsWith("[VALLEDOR-NRPT-RECOVERY]", recovery.Message);
        Assert.Equal(rules, api.Rules);
        Assert.True(routing.HasJournal);
    }

    [Fact]
    public async Task RecoveryForAnotherOwnerLeavesTheSessionAndAnyOwnerRecoversIt()
    {
        await new ScopedNrptRouting(directory, null, api).ApplyAsync();
        var later = new ScopedNrptRouting(directory, null, api);

        await later.RecoverAsync(later.OwnershipId);
        Assert.Equal(Geo5Destinations.All.Count, api.Rules.Count);
        await later.RecoverAsync();

        Assert.Empty(api.Rules);
        Assert.False(later.HasJournal);
    }
}
