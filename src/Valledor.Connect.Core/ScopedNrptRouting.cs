/*
 * Manages Windows NRPT rules that send each Geo5Destinations host to one fixed DNS server, with a
 * snapshot check before and between every write. ApplyAsync saves a journal file before adding any
 * rule, records each created rule in it, and marks it active only after Windows reports every rule
 * as effective. VerifyOwnershipAsync reads that journal back and checks it against the live state.
 * RecoverAsync uses the journal and the marker text on each rule to remove only this run's rules,
 * then deletes the journal. The four async operations share one semaphore, and an existing journal
 * blocks a new apply until recovery removes it.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Valledor.Connect.Core;

/// <summary>
/// Exact NRPT namespace control. Discovery happens before every Windows write.
/// </summary>
public sealed class ScopedNrptRouting : INameRouting
{
    /// <summary>
    /// One journal line per destination host. Rule stays null until AddAsync returns, so recovery
    /// can tell a pending entry, which it finds only by marker, from a recorded one, which it finds
    /// by rule name.
    /// </summary>
    private sealed record Entry(string Namespace, NrptRule? Rule);

    /// <summary>
    /// Active becomes true only at the end of ApplyAsync, and Load rejects an active journal that
    /// has any null Rule. OwnerId and RunId are part of every marker.
    /// </summary>
    private sealed record Journal(int Version, string OwnerId, string RunId, bool Active, Entry[] Entries);
    /// <summary>
    /// Used only to label the diagnostic text built by EffectiveConflict.
    /// </summary>
    private enum SnapshotPhase { CheckReady, ApplyBefore, ApplyBetween, ApplyFinal, Verify }
    private enum EffectiveConflictReason { NamespaceCount, ExpectedNamespace, ServerCount, ServerMismatch, SecuritySettings, EffectiveMatchCount }

    /// <summary>
    /// Every owned rule and every overlapping effective policy must name exactly this one server,
    /// compared ordinally.
    /// </summary>
    public const string DnsServer = "127.77.5.53";
    /// <summary>
    /// SafeRule requires exactly these keys on a created rule: the count must match and each key
    /// must be present, so an extra key fails the check.
    /// </summary>
    internal static readonly string[] RuleSettings =
    [
        "Version", "IPsecCARestriction", "DirectAccessDnsServers", "DirectAccessEnabled", "DirectAccessProxyType",
        "DirectAccessProxyName", "DirectAccessQueryIPsecEncryption", "DirectAccessQueryIPsecRequired", "DnsSecEnabled",
        "DnsSecQueryIPsecEncryption", "DnsSecQueryIPsecRequired", "DnsSecValidationRequired", "NameEncoding"
    ];
    /// <summary>
    /// SafePolicy requires exactly these keys on an effective policy. EffectiveConflict also walks
    /// them in this order, so diagnostics list rejected keys in a stable order.
    /// </summary>
    internal static readonly string[] PolicySettings =
    [
        "QueryPolicy", "SecureNameQueryFallback", "DirectAccessIPsecCARestriction", "DirectAccessProxyName",
        "DirectAccessDnsServers", "DirectAccessEnabled", "DirectAccessProxyType", "DirectAccessQueryIPsecEncryption",
        "DirectAccessQueryIPsecRequired", "DnsSecIPsecCARestriction", "DnsSecQueryIPsecEncryption",
        "DnsSecQueryIPsecRequired", "DnsSecValidationRequired", "NameEncoding"
    ];
    private readonly string stateDirectory;
    private readonly INrptApi api;
    /// <summary>
    /// One-count semaphore, so one check, apply, verify or recovery runs at a time on this
    /// instance. Other instances sharing the directory are held off only by the journal's existence
    /// and the run checks in Save.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    /// <summary>
    /// Load rejects a larger journal before allocating a buffer for it.
    /// </summary>
    private const int MaximumJournalBytes = 64 * 1024;
    /// <summary>
    /// Each marker is this prefix plus owner id, run id and host, and it is written as both comment
    /// and display name. This lets recovery find a rule that was created but never recorded.
    /// </summary>
    private const string MarkerPrefix = "VALLEDOR Connect NRPT v1 ";
    /// <summary>
    /// Property names are case-sensitive, and duplicate or unknown properties make deserialization
    /// throw JsonException, which Load reports as a STATE conflict.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        AllowDuplicateProperties = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// The state directory is resolved to a full path once, so every reparse check walks the same
    /// ancestor chain. A supplied owner id must use the same 32-digit lowercase "N" format as the
    /// generated default.
    /// </summary>
    public ScopedNrptRouting(string stateDirectory, string? ownershipId = null, INrptApi? api = null)
    {
        this.stateDirectory = Path.GetFullPath(stateDirectory);
        JournalPath = Path.Combine(this.stateDirectory, "nrpt-session.json");
        OwnershipId = ownershipId ?? Guid.NewGuid().ToString("N");
        if (!IsIdentifier(OwnershipId)) throw new ArgumentException("Invalid owner identifier.", nameof(ownershipId));
        this.api = api ?? new WindowsNrptApi();
    }

    public bool UsesHosts => false;
    public string OwnershipId { get; }
    public string JournalPath { get; }
    /// <summary>
    /// True for anything at the path, even a directory. Errors other than not-found propagate.
    /// </summary>
    public bool HasJournal => PathExists(JournalPath);

    /// <summary>
    /// Runs the same pre-write checks as ApplyAsync. Its only write is creating the state
    /// directory.
    /// </summary>
    public async Task CheckReadyAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureStateDirectory();
            // A journal left over means an earlier apply was never recovered, and applying again
            // would lose track of its rules.
            if (HasJournal) throw Conflict("Сначала завершите восстановление предыдущего подключения VALLEDOR.", "CONFLICT");
            // With no journal, no rule counts as owned. Any local rule that overlaps a destination
            // fails, and so does any overlapping effective policy, at the namespace-count or
            // expected-namespace step.
            CheckSnapshot(await api.SnapshotAsync(cancellationToken).ConfigureAwait(false), null, requireAll: false, SnapshotPhase.CheckReady);
        }
        finally { gate.Release(); }
    }

    public async Task ApplyAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureStateDirectory();
            if (HasJournal) throw Conflict("Сначала завершите восстановление предыдущего подключения VALLEDOR.", "CONFLICT");
            CheckSnapshot(await api.SnapshotAsync(cancellationToken).ConfigureAwait(false), null, requireAll: false, SnapshotPhase.ApplyBefore);
            // The journal starts inactive, with every Rule null and a fresh RunId, and is saved
            // with create before the first AddAsync. If the process dies after a rule is added,
            // the journal still lets recovery find that rule by its marker.
            var journal = new Journal(1, OwnershipId, Guid.NewGuid().ToString("N"), false,
                Geo5Destinations.All.Select(x => new Entry(x.Host, null)).ToArray());
            Save(journal, create: true);
            for (var index = 0; index < journal.Entries.Length; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Re-checks before each add, counting the rules recorded so far as owned, so a
                // foreign rule that appears mid-run stops the loop before the next write.
                CheckSnapshot(await api.SnapshotAsync(cancellationToken).ConfigureAwait(false), journal, requireAll: false, SnapshotPhase.ApplyBetween);
                var entry = journal.Entries[index];
                var request = new NrptRuleRequest(entry.Namespace, Marker(journal, entry.Namespace));
                var created = await api.AddAsync(request, cancellationToken).ConfigureAwait(false);
                // If the returned rule fails validation, it stays in Windows with a null journal
                // entry. Recovery can still remove it through its marker.
                ValidateOwnedRule(journal, entry.Namespace, created);
                // Replaces the element in the shared Entries array in place, so the next Save and
                // the final with-copy both carry the updated rule.
                journal.Entries[index] = entry with { Rule = created };
                // Saved after each add, so the journal on disk names every rule created so far.
                Save(journal, create: false);
            }
            // With requireAll set, each destination must have exactly one owned rule and exactly
            // one matching effective policy.
            CheckSnapshot(await api.SnapshotAsync(cancellationToken).ConfigureAwait(false), journal, requireAll: true, SnapshotPhase.ApplyFinal);
            // Marked active only now. VerifyOwnershipAsync rejects any journal that is not active.
            Save(journal with { Active = true }, create: false);
        }
        finally { gate.Release(); }
    }

    public async Task VerifyOwnershipAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Load throws if there is no journal, so verification fails when nothing was applied.
            var (journal, _) = Load();
            if (journal.OwnerId != OwnershipId || !journal.Active || journal.Entries.Any(x => x.Rule is null))
                throw Conflict("Правила DNS принадлежат другой или незавершённой сессии VALLEDOR.", "VERIFY");
            CheckSnapshot(await api.SnapshotAsync(cancellationToken).ConfigureAwait(false), journal, requireAll: true, SnapshotPhase.Verify);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// With a null expected owner, whatever journal exists is recovered. With an owner id, a
    /// journal owned by someone else is left alone and the method returns quietly.
    /// </summary>
    public async Task RecoverAsync(string? expectedOwnerId = null, CancellationToken cancellationToken = default)
    {
        if (expectedOwnerId is not null && !IsIdentifier(expectedOwnerId))
            throw new ArgumentException("Invalid owner identifier.");
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The state path is checked for links even when no journal exists.
            EnsureNoReparseAncestors(stateDirectory);
            if (!HasJournal) return;
            var (journal, originalBytes) = Load();
            if (expectedOwnerId is not null && journal.OwnerId != expectedOwnerId) return;
            NrptSnapshot snapshot = await api.SnapshotAsync(cancellationToken).ConfigureAwait(false);
            // Only the shape is checked here, not conflicts, so a domain policy or foreign rule
            // does not block removal of this run's own rules.
            ValidateSnapshotShape(snapshot);
            var remove = new List<NrptRule>();
            foreach (var entry in journal.Entries)
            {
                var marker = Marker(journal, entry.Namespace);
                var markerMatches = snapshot.LocalRules.Where(x => x.Comment == marker || x.DisplayName == marker).ToArray();
                // An unrecorded entry may or may not have been added. With no marker match nothing
                // was created; with one match, that rule is validated and removed; with more than
                // one, recovery stops.
                if (entry.Rule is null)
                {
                    if (markerMatches.Length == 0) continue;
                    if (markerMatches.Length != 1) throw EditedRule();
                    ValidateOwnedRule(journal, entry.Namespace, markerMatches[0]);
                    remove.Add(markerMatches[0]);
                    continue;
                }
                var exact = snapshot.LocalRules.Where(x => SameName(x.Name, entry.Rule.Name)).ToArray();
                // The recorded rule is gone. A marker that still exists elsewhere means a copy or
                // rename, so recovery stops.
                if (exact.Length == 0)
                {
                    if (markerMatches.Length != 0) throw EditedRule();
                    continue;
                }
                // The rule must match exactly once by name and exactly once by marker, and equal
                // the recorded rule in every field. Otherwise recovery stops with all rules and
                // the journal kept.
                if (exact.Length != 1 || markerMatches.Length != 1 || !Equivalent(exact[0], entry.Rule)) throw EditedRule();
                remove.Add(exact[0]);
            }
            // Rules are removed only after every entry has passed, so a single edited rule leaves
            // all rules in place.
            foreach (var rule in remove)
                await api.RemoveAsync(rule, cancellationToken).ConfigureAwait(false);
            // A second snapshot must show no marker and no recorded name left. If any remains, the
            // journal is kept.
            NrptSnapshot remaining = await api.SnapshotAsync(cancellationToken).ConfigureAwait(false);
            ValidateSnapshotShape(remaining);
            foreach (var entry in journal.Entries)
            {
                var marker = Marker(journal, entry.Namespace);
                if (remaining.LocalRules.Any(x => x.Comment == marker || x.DisplayName == marker ||
                    entry.Rule is not null && SameName(x.Name, entry.Rule.Name))) throw EditedRule();
            }
            // The journal is read again and compared byte for byte with the first read, so one
            // rewritten during recovery is not deleted. Load can also throw here.
            if (!Load().Bytes.AsSpan().SequenceEqual(originalBytes))
                throw Conflict("Журнал восстановления DNS изменён извне.", "STATE");
            File.Delete(JournalPath);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Shape comes first, then domain policy, foreign overlapping rules, the count of each owned
    /// rule, and effective-policy checks. With requireAll set, it also checks full coverage of the
    /// destinations.
    /// </summary>
    private static void CheckSnapshot(NrptSnapshot snapshot, Journal? journal, bool requireAll, SnapshotPhase phase)
    {
        ValidateSnapshotShape(snapshot);
        if (snapshot.HasDomainPolicy)
            throw Conflict("На компьютере настроена групповая политика DNS. Автоматическое подключение VALLEDOR отменено.", "POLICY");
        // Only rules recorded in the journal count as owned. Pending entries do not.
        var owned = journal?.Entries.Where(x => x.Rule is not null).Select(x => x.Rule!).ToArray() ?? [];
        foreach (var rule in snapshot.LocalRules)
            if (rule.Namespaces.Any(Overlaps) && !owned.Any(x => Equivalent(x, rule)))
                throw Conflict("Найдены существующие правила DNS для адресов VALLEDOR. Они сохранены.", "CONFLICT");
        foreach (var rule in owned)
            if (snapshot.LocalRules.Count(x => Equivalent(x, rule)) != 1) throw EditedRule();
        foreach (var policy in snapshot.EffectivePolicies.Where(x => x.Namespaces.Any(Overlaps)))
        {
            // An overlapping effective policy passes only if it has one namespace that an owned
            // rule has, compared ordinally, one server equal to DnsServer, and safe settings.
            if (policy.Namespaces.Length != 1) throw EffectiveConflict(phase, EffectiveConflictReason.NamespaceCount, policy.Namespaces.Length);
            if (!owned.Any(x => x.Namespaces[0] == policy.Namespaces[0])) throw EffectiveConflict(phase, EffectiveConflictReason.ExpectedNamespace);
            if (policy.NameServers.Length != 1) throw EffectiveConflict(phase, EffectiveConflictReason.ServerCount, policy.NameServers.Length);
            if (policy.NameServers[0] != DnsServer) throw EffectiveConflict(phase, EffectiveConflictReason.ServerMismatch);
            if (!SafePolicy(policy.Settings)) throw EffectiveConflict(phase, EffectiveConflictReason.SecuritySettings, settings: policy.Settings);
        }
        if (requireAll)
        {
            // For example, with one destination still pending, owned is one short and the check
            // fails.
            if (owned.Length != Geo5Destinations.All.Count) throw EditedRule();
            foreach (var host in Geo5Destinations.All.Select(x => x.Host))
            {
                var count = snapshot.EffectivePolicies.Count(x => x.Namespaces is [var ns] && ns == host && x.NameServers is [var dns] &&
                    dns == DnsServer && SafePolicy(x.Settings));
                // Counts policies that match the host exactly. A count of 0 means Windows has not
                // applied the rule; 2 means a duplicate.
                if (count != 1) throw EffectiveConflict(phase, EffectiveConflictReason.EffectiveMatchCount, count);
            }
        }
    }

    /// <summary>
    /// Appends a suffix such as " Phase=APPLY_FINAL; Reason=EFFECTIVE_MATCH_COUNT; Count=0". A
    /// match-count failure gets the VERIFY code; every other reason gets CONFLICT.
    /// </summary>
    private static IOException EffectiveConflict(SnapshotPhase phase, EffectiveConflictReason reason, int? count = null,
        Dictionary<string, string>? settings = null)
    {
        // The default arms cover Verify and EffectiveMatchCount.
        string diagnostic = " Phase=" + phase switch
        {
            SnapshotPhase.CheckReady => "CHECK_READY",
            SnapshotPhase.ApplyBefore => "APPLY_BEFORE",
            SnapshotPhase.ApplyBetween => "APPLY_BETWEEN",
            SnapshotPhase.ApplyFinal => "APPLY_FINAL",
            _ => "VERIFY",
        } + "; Reason=" + reason switch
        {
            EffectiveConflictReason.NamespaceCount => "NAMESPACE_COUNT",
            EffectiveConflictReason.ExpectedNamespace => "EXPECTED_NAMESPACE",
            EffectiveConflictReason.ServerCount => "SERVER_COUNT",
            EffectiveConflictReason.ServerMismatch => "SERVER_MISMATCH",
            EffectiveConflictReason.SecuritySettings => "SECURITY_SETTINGS",
            _ => "EFFECTIVE_MATCH_COUNT",
        };
        if (count is not null) diagnostic += "; Count=" + count.Value.ToString(CultureInfo.InvariantCulture);
        if (settings is not null)
        {
            var rejected = new List<string>();
            foreach (var key in PolicySettings)
            {
                if (!settings.TryGetValue(key, out var value))
                    rejected.Add(key + "=MISSING");
                else if (!SafePolicySetting(key, value, settings))
                    // Policy diagnostics are security sensitive. Report only known values, never
                    // free-form content such as proxy names or server lists.
                    rejected.Add(key + "=" + PolicyDiagnosticValue(key, value));
            }
            // Unknown key names are collapsed into one token and never printed.
            if (settings.Keys.Any(key => !PolicySettings.Contains(key, StringComparer.Ordinal)))
                rejected.Add("SCHEMA_FIELDS=OTHER");
            // For example, a policy with 15 keys adds "SCHEMA_COUNT=15".
            if (settings.Count != PolicySettings.Length)
                rejected.Add("SCHEMA_COUNT=" + settings.Count.ToString(CultureInfo.InvariantCulture));
            diagnostic += "; Rejected=" + string.Join(",", rejected);
        }
        return reason != EffectiveConflictReason.EffectiveMatchCount
            ? Conflict("Действующая политика DNS конфликтует с подключением VALLEDOR. Политика сохранена." + diagnostic, "CONFLICT")
            : Conflict("Windows не применил точные правила DNS VALLEDOR. Подключение отменено." + diagnostic, "VERIFY");
    }

    /// <summary>
    /// Returns EMPTY for an empty value. A value is printed only if it is in the fixed list for its
    /// key; anything else gives OTHER. Keys without a list, such as DirectAccessProxyName, always
    /// give OTHER.
    /// </summary>
    private static string PolicyDiagnosticValue(string key, string value)
    {
        if (value.Length == 0) return "EMPTY";
        var allowed = key switch
        {
            "NameEncoding" => value is "Disable" or "Utf8WithMapping" or "Utf8WithoutMapping" or "Punycode",
            "DirectAccessProxyType" => value is "NoProxy" or "UseDefault" or "UseProxyName" or "Direct",
            "DirectAccessEnabled" or "DirectAccessQueryIPsecRequired" or "DnsSecQueryIPsecRequired" or "DnsSecValidationRequired" => value is "true" or "false",
            "DirectAccessQueryIPsecEncryption" or "DnsSecQueryIPsecEncryption" => value is "None" or "Low" or "Medium" or "High",
            "QueryPolicy" => value is "Disable" or "QueryIPv6Only" or "QueryBoth",
            "SecureNameQueryFallback" => value is "Disable" or "FallbackSecure" or "FallbackUnsecure" or "FallbackPrivate",
            _ => false,
        };
        return allowed ? value : "OTHER";
    }

    /// <summary>
    /// Returns true when a rule namespace could apply to any destination host, and also for any
    /// form it cannot parse. If a host were app.example.org, then ".example.org", ".org", "app",
    /// "*.example.org" and "app.example.org" would all overlap.
    /// </summary>
    internal static bool Overlaps(string value)
    {
        // Trailing dots are dropped and case is folded, so "APP.Example.Org." compares as
        // "app.example.org". An empty result, the root or all dots, matches everything.
        var ns = value.TrimEnd('.').ToLowerInvariant();
        if (ns.Length == 0 || value == ".") return true;
        if (ns.StartsWith('.'))
        {
            // A suffix that is not plain label characters is treated as overlapping.
            if (!Regex.IsMatch(ns[1..], @"^[a-z0-9_-]+(?:\.[a-z0-9_-]+)*$", RegexOptions.CultureInvariant)) return true;
            return Geo5Destinations.All.Any(x => x.Host == ns[1..] || x.Host.EndsWith(ns, StringComparison.Ordinal));
        }
        if (ns.Contains('*') || ns.Contains('?'))
        {
            // '*' matches any run of characters, dots included, and '?' matches one character. A
            // match that runs past 100 ms throws instead of returning.
            var pattern = "^" + Regex.Escape(ns).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Geo5Destinations.All.Any(x => Regex.IsMatch(x.Host, pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)));
        }
        if (!Regex.IsMatch(ns, @"^[a-z0-9_-]+(?:\.[a-z0-9_-]+)*$", RegexOptions.CultureInvariant)) return true;
        // A dotted name must equal a host exactly. A single label is compared with each host's
        // first label.
        return ns.Contains('.') ? Geo5Destinations.All.Any(x => x.Host == ns)
            : Geo5Destinations.All.Any(x => x.Host.Split('.')[0] == ns);
    }

    /// <summary>
    /// Rejects null parts, control characters and sizes beyond fixed limits before any other check
    /// reads these fields. Any failure gives a SHAPE conflict.
    /// </summary>
    private static void ValidateSnapshotShape(NrptSnapshot? snapshot)
    {
        if (snapshot is null || snapshot.LocalRules is null || snapshot.EffectivePolicies is null ||
            snapshot.LocalRules.Length > 4096 || snapshot.EffectivePolicies.Length > 4096) throw InvalidSnapshot();
        foreach (var rule in snapshot.LocalRules)
            if (rule is null || string.IsNullOrEmpty(rule.Name) || rule.Name.Length > 256 ||
                !ValidStrings(rule.Namespaces) || rule.Namespaces.Length == 0 || !ValidStrings(rule.NameServers) ||
                rule.Comment is null || rule.Comment.Length > 2048 || rule.DisplayName is null || rule.DisplayName.Length > 2048 ||
                !ValidSettings(rule.Settings)) throw InvalidSnapshot();
        foreach (var policy in snapshot.EffectivePolicies)
            if (policy is null || !ValidStrings(policy.Namespaces) || policy.Namespaces.Length == 0 ||
                !ValidStrings(policy.NameServers) || !ValidSettings(policy.Settings)) throw InvalidSnapshot();
    }

    private static bool ValidStrings(string[]? values)
    {
        return values is not null && values.Length <= 128 && values.All(x => x is not null && x.Length <= 2048 &&
            !x.Any(char.IsControl));
    }

    private static bool ValidSettings(Dictionary<string, string>? settings)
    {
        return settings is not null && settings.Count <= 32 && settings.All(x => x.Key is not null && x.Key.Length <= 128 &&
            x.Value is not null && x.Value.Length <= 2048 && !x.Value.Any(char.IsControl));
    }


    /// <summary>
    /// The key set must be exact and Version must be "1" or "2". NameEncoding must be exactly
    /// "Disable", and every other key must be empty or its disabled value, so DnsSecEnabled "true"
    /// fails.
    /// </summary>
    private static bool SafeRule(Dictionary<string, string> settings)
    {
        bool expected = settings.Count == RuleSettings.Length && RuleSettings.All(settings.ContainsKey) &&
            settings["Version"] is "1" or "2";
        return expected && settings.All(x => x.Key switch
        {
            "Version" => true,
            "NameEncoding" => x.Value == "Disable",
            "DirectAccessProxyType" => x.Value is "" or "NoProxy" or "UseDefault",
            "DirectAccessEnabled" or "DirectAccessQueryIPsecRequired" or "DnsSecEnabled" or
                "DnsSecQueryIPsecRequired" or "DnsSecValidationRequired" => x.Value is "" or "false",
            "DirectAccessQueryIPsecEncryption" or "DnsSecQueryIPsecEncryption" => x.Value is "" or "None",
            _ => x.Value == ""
        });
    }

    private static bool SafePolicy(Dictionary<string, string> settings)
    {
        return settings.Count == PolicySettings.Length && PolicySettings.All(settings.ContainsKey) &&
            settings.All(x => SafePolicySetting(x.Key, x.Value, settings));
    }

    /// <summary>
    /// Empty or disabled values always pass. QueryPolicy "QueryIPv6Only" and fallback
    /// "FallbackPrivate" pass only when DirectAccessEnabled is "false" and both of these values
    /// appear together.
    /// </summary>
    private static bool SafePolicySetting(string key, string value, Dictionary<string, string> settings)
    {
        return key switch
        {
            "NameEncoding" => value is "" or "Disable",
            "DirectAccessProxyType" => value is "" or "NoProxy" or "UseDefault",
            "DirectAccessEnabled" or "DirectAccessQueryIPsecRequired" or "DnsSecQueryIPsecRequired" or
                "DnsSecValidationRequired" => value is "" or "false",
            "DirectAccessQueryIPsecEncryption" or "DnsSecQueryIPsecEncryption" => value is "" or "None",
            "QueryPolicy" => value is "" or "Disable" || value == "QueryIPv6Only" && ObservedDisabledDaPolicyDefaults(settings),
            "SecureNameQueryFallback" => value is "" or "Disable" ||
                value == "FallbackPrivate" && ObservedDisabledDaPolicyDefaults(settings),
            _ => value == ""
        };
    }

    private static bool ObservedDisabledDaPolicyDefaults(Dictionary<string, string> settings)
    {
        return settings.TryGetValue("DirectAccessEnabled", out var enabled) && enabled == "false" &&
            settings.TryGetValue("QueryPolicy", out var queryPolicy) && queryPolicy == "QueryIPv6Only" &&
            settings.TryGetValue("SecureNameQueryFallback", out var fallback) && fallback == "FallbackPrivate";
    }

    /// <summary>
    /// Checked on AddAsync results, on recorded journal rules at load, and on marker-only matches
    /// during recovery. Each failure is reported as an edited rule.
    /// </summary>
    private static void ValidateOwnedRule(Journal journal, string host, NrptRule rule)
    {
        if (!Guid.TryParse(rule.Name, out _) || rule.Namespaces is not [var ns] || ns != host || rule.NameServers is not [var dns] || dns != DnsServer ||
            rule.Comment != Marker(journal, host) || rule.DisplayName != Marker(journal, host) ||
            !ValidSettings(rule.Settings) || !SafeRule(rule.Settings)) throw EditedRule();
    }

    /// <summary>
    /// Case-insensitive, so a rule name returned in different letter case still matches.
    /// </summary>
    private static bool SameName(string left, string right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Namespaces, servers and text are compared ordinally. Settings are compared as key-value
    /// sets, ignoring order.
    /// </summary>
    private static bool Equivalent(NrptRule a, NrptRule b) =>
        SameName(a.Name, b.Name) &&
        a.Namespaces.SequenceEqual(b.Namespaces, StringComparer.Ordinal) &&
        a.NameServers.SequenceEqual(b.NameServers, StringComparer.Ordinal) &&
        a.Comment == b.Comment && a.DisplayName == b.DisplayName &&
        a.Settings.Count == b.Settings.Count && a.Settings.All(x => b.Settings.TryGetValue(x.Key, out var value) && value == x.Value);

    private static string Marker(Journal journal, string host) => MarkerPrefix + journal.OwnerId + " " + journal.RunId + " " + host;
    /// <summary>
    /// Exactly 32 lowercase hex digits. A hyphenated or uppercase Guid fails.
    /// </summary>
    private static bool IsIdentifier(string? value) => value is not null && Regex.IsMatch(value, "^[a-f0-9]{32}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns the raw bytes too, so RecoverAsync can detect a rewrite.
    /// </summary>
    private (Journal Journal, byte[] Bytes) Load()
    {
        EnsureNoReparseAncestors(stateDirectory);
        EnsureNoReparseAncestors(JournalPath);
        using var stream = new FileStream(JournalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaximumJournalBytes) throw Conflict("Журнал восстановления DNS превышает допустимый размер.", "STATE");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        Journal journal;
        try
        {
            // A JSON null literal is treated the same as corrupt input.
            journal = JsonSerializer.Deserialize<Journal>(bytes, JsonOptions) ??
                throw new JsonException();
        }
        catch (JsonException)
        {
            throw Conflict("Журнал восстановления DNS повреждён.", "STATE");
        }
        // The sorted namespaces must equal the sorted destination hosts, which catches missing,
        // extra and duplicate entries.
        if (journal.Version != 1 || !IsIdentifier(journal.OwnerId) || !IsIdentifier(journal.RunId) ||
            journal.Entries is null || journal.Entries.Length != Geo5Destinations.All.Count ||
            journal.Entries.Any(x => x is null) ||
            !journal.Entries.Select(x => x.Namespace).Order().SequenceEqual(Geo5Destinations.All.Select(x => x.Host).Order()))
            throw Conflict("Неверные поля журнала восстановления DNS.", "STATE");
        // Markers are rebuilt from the loaded ids, so editing the owner or run id invalidates
        // every recorded rule.
        foreach (var entry in journal.Entries)
            if (entry.Rule is not null)
                ValidateOwnedRule(journal, entry.Namespace, entry.Rule);
        if (journal.Active && journal.Entries.Any(x => x.Rule is null))
            throw Conflict("Незавершённый журнал восстановления DNS.", "STATE");
        return (journal, bytes);
    }

    /// <summary>
    /// Writes to a uniquely named temporary file, then moves it over the journal. With create set,
    /// no journal may exist; otherwise the existing journal must carry the same owner and run. The
    /// finally block deletes the temporary file if the move did not happen.
    /// </summary>
    private void Save(Journal journal, bool create)
    {
        EnsureStateDirectory();
        if (HasJournal) EnsureNoReparseAncestors(JournalPath);
        if (create && HasJournal) throw Conflict("Журнал подключения DNS уже существует.", "CONFLICT");
        if (!create && HasJournal)
        {
            // Load fully validates the current journal, so a corrupt journal on disk blocks the
            // update.
            var current = Load().Journal;
            if (current.OwnerId != journal.OwnerId || current.RunId != journal.RunId)
                throw Conflict("Журнал DNS уже принадлежит другому подключению VALLEDOR.", "STATE");
        }
        var temporary = Path.Combine(stateDirectory, ".nrpt-session-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = ProtectedStateFile.CreateNew(temporary))
            {
                JsonSerializer.Serialize(stream, journal, JsonOptions); stream.Flush(true);
            }
            // The link checks are repeated just before the move, shortening the gap between check
            // and rename.
            EnsureNoReparseAncestors(stateDirectory);
            if (HasJournal) EnsureNoReparseAncestors(JournalPath);
            // Without overwrite, the move fails if a journal appeared after the earlier check.
            File.Move(temporary, JournalPath, overwrite: !create);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private void EnsureStateDirectory()
    {
        // Checked before creation, so nothing is created through a linked ancestor, and again
        // after.
        EnsureNoReparseAncestors(stateDirectory);
        Directory.CreateDirectory(stateDirectory);
        EnsureNoReparseAncestors(stateDirectory);
    }

    private static bool PathExists(string path)
    {
        try { File.GetAttributes(path); return true; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    /// <summary>
    /// Walks from the path up to the root and throws on any existing component marked as a reparse
    /// point. Missing components are skipped.
    /// </summary>
    private static void EnsureNoReparseAncestors(string path)
    {
        var current = Path.GetFullPath(path);
        for (;;)
        {
            if (PathExists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw Conflict("Символические ссылки для состояния DNS VALLEDOR не допускаются.", "STATE");
            var parent = Path.GetDirectoryName(current);
            if (parent is null) break;
            current = parent;
        }
    }

    /// <summary>
    /// Produces messages such as "[VALLEDOR-NRPT-STATE] ...", so callers can tell failures apart by
    /// code.
    /// </summary>
    private static IOException Conflict(string message, string code = "CONFLICT") =>
        new("[VALLEDOR-NRPT-" + code + "] " + message);
    private static IOException EditedRule() => Conflict("Правило DNS VALLEDOR изменено или дублировано извне. Оно сохранено вместе с журналом восстановления.", "RECOVERY");
    private static IOException InvalidSnapshot() => Conflict("Windows вернул неподдерживаемое описание правил DNS.", "SHAPE");
}
