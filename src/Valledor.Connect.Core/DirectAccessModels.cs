namespace Valledor.Connect.Core;

/// <summary>
/// Represents a DirectAccess NRPT rule with all its properties.
/// </summary>
public sealed record NrptRule(
    string Name,
    string[] Namespaces,
    string[] NameServers,
    string Comment,
    string DisplayName,
    Dictionary<string, string> Settings
);

/// <summary>
/// Represents a DirectAccess DNS policy.
/// </summary>
public sealed record NrptPolicy(
    string[] Namespaces,
    string[] NameServers,
    Dictionary<string, string> Settings
);

/// <summary>
/// Snapshot of the current NRPT state, including local rules and effective policies.
/// </summary>
/// <param name="LocalRules">NRPT rules defined on the local machine.</param>
/// <param name="EffectivePolicies">Effective DNS policies for the machine.</param>
/// <param name="HasDomainPolicy">True if a domain-admin policy is configured.</param>
public sealed record NrptSnapshot(
    NrptRule[] LocalRules,
    NrptPolicy[] EffectivePolicies,
    bool HasDomainPolicy
);

/// <summary>
/// Request to create or update an NRPT rule.
/// </summary>
/// <param name="Namespace">The namespace to route (e.g. "connect.contoso.com").</param>
/// <param name="Marker">The marker comment identifying this rule.</param>
public sealed record NrptRuleRequest(
    string Namespace,
    string Marker
);
