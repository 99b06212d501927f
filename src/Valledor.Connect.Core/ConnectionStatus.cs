namespace Valledor.Connect.Core;

/// <summary>One state of the connection; LastCheckedUtc and Probes belong to the latest check.</summary>
public sealed record ConnectionStatus(ConnectionState State, string Message, DateTimeOffset? LastCheckedUtc,
    IReadOnlyList<ProbeResult> Probes);

/// <summary>Whether the tunnel to one destination port opened, with the detail and the time taken.</summary>
public sealed record ProbeResult(string Host, int Port, bool Success, string Detail, long Milliseconds);
