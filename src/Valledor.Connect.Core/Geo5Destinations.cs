namespace Valledor.Connect.Core;

/// <summary>An approved host name, the loopback address its traffic is taken on, and its ports.</summary>
public sealed record Destination(string Host, string Loopback, IReadOnlyList<int> Ports);

public static class Geo5Destinations
{
    /// <summary>
    /// The fixed list of approved destinations. Each host has its own 127.77.5.x address; .53 is
    /// held by the scoped DNS server, and the HTTP proxy allows only ports 80 and 443.
    /// </summary>
    public static IReadOnlyList<Destination> All { get; } = Array.AsReadOnly(new Destination[]
    {
        new("licence.geo5.example", "127.77.5.10", [443]),
        new("update.geo5.example", "127.77.5.11", [80, 443]),
        new("www.geo5.example", "127.77.5.12", [80, 443])
    });
}
