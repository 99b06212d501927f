using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Valledor.Connect.Core;

/// <summary>
/// NRPT through Windows PowerShell's DnsClient cmdlets. Every call runs one script whose output is
/// a single JSON document; values are rendered as the routing compares them: enums by name,
/// booleans as true/false, and an empty string for none.
/// </summary>
internal sealed class WindowsNrptApi : INrptApi
{
    private const string GroupPolicyKey = @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient\DnsPolicyConfig";

    private const string Helpers = """
        $ErrorActionPreference = 'Stop'
        function V($v) { if ($null -eq $v) { '' } elseif ($v -is [bool]) { $v.ToString().ToLowerInvariant() } elseif ($v -is [array]) { ($v | ForEach-Object { [string]$_ }) -join ',' } else { [string]$v } }
        function S($o, $names) { $s = @{}; foreach ($n in $names) { $s[$n] = V $o.$n }; $s }
        function R($r) { @{ Name = [string]$r.Name; Namespaces = @($r.Namespace | ForEach-Object { [string]$_ }); NameServers = @($r.NameServers | ForEach-Object { [string]$_ }); Comment = V $r.Comment; DisplayName = V $r.DisplayName; Settings = S $r $ruleSettings } }
        """;

    public async Task<NrptSnapshot> SnapshotAsync(CancellationToken cancellationToken = default)
    {
        var script = Helpers + """

            $rules = @(Get-DnsClientNrptRule | ForEach-Object { R $_ })
            $policies = @(Get-DnsClientNrptPolicy -Effective | ForEach-Object { @{ Namespaces = @($_.Namespace | ForEach-Object { [string]$_ }); NameServers = @($_.NameServers | ForEach-Object { [string]$_ }); Settings = S $_ $policySettings } })
            ConvertTo-Json -Depth 6 -Compress -InputObject @{ LocalRules = $rules; EffectivePolicies = $policies; HasDomainPolicy = $false }
            """;
        var snapshot = Parse<NrptSnapshot>(await RunAsync(script, cancellationToken).ConfigureAwait(false));
        return snapshot with { HasDomainPolicy = HasDomainPolicy() };
    }

    public async Task<NrptRule> AddAsync(NrptRuleRequest request, CancellationToken cancellationToken = default)
    {
        var script = Helpers + $"""

            $rule = Add-DnsClientNrptRule -Namespace {Quote(request.Namespace)} -NameServers {Quote(ScopedNrptRouting.DnsServer)} -Comment {Quote(request.Marker)} -DisplayName {Quote(request.Marker)} -PassThru
            ConvertTo-Json -Depth 6 -Compress -InputObject (R $rule)
            """;
        return Parse<NrptRule>(await RunAsync(script, cancellationToken).ConfigureAwait(false));
    }

    public Task RemoveAsync(NrptRule expected, CancellationToken cancellationToken = default) =>
        RunAsync($"$ErrorActionPreference = 'Stop'\nRemove-DnsClientNrptRule -Name {Quote(expected.Name)} -Force", cancellationToken);

    private static bool HasDomainPolicy()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var policy = machine.OpenSubKey(GroupPolicyKey, false);
        return policy is not null && policy.SubKeyCount > 0;
    }

    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";

    private static T Parse<T>(string json)
    {
        try { return JsonSerializer.Deserialize<T>(json) ?? throw new JsonException(); }
        catch (JsonException)
        {
            throw new IOException("[VALLEDOR-NRPT-SHAPE] Windows вернул неподдерживаемое описание правил DNS.");
        }
    }

    private static async Task<string> RunAsync(string script, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("[VALLEDOR-NRPT-PLATFORM] Правила DNS VALLEDOR поддерживаются только в Windows.");
        var names = "$ruleSettings = @(" + string.Join(",", ScopedNrptRouting.RuleSettings.Select(Quote)) + ")\n" +
            "$policySettings = @(" + string.Join(",", ScopedNrptRouting.PolicySettings.Select(Quote)) + ")\n";
        // The script travels as -EncodedCommand (UTF-16LE, Base64), so no value is parsed by a
        // command line.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(names + script));
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
            "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        using var process = Process.Start(start) ?? throw new IOException("[VALLEDOR-NRPT-POWERSHELL] Не удалось запустить Windows PowerShell.");
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        try { await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            try { process.Kill(); } catch (InvalidOperationException) { }
            throw;
        }
        if (process.ExitCode != 0)
            throw new IOException("[VALLEDOR-NRPT-POWERSHELL] Windows PowerShell не выполнил команду правил DNS: "
                + (await error.ConfigureAwait(false)).Trim());
        return await output.ConfigureAwait(false);
    }
}
