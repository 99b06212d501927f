/*
 * Pairs the loopback TCP relay with a DNS responder on its default address and port 53; Start
 * brings DNS up first and disposes it again if the relay fails to start, and DisposeAsync releases
 * DNS even if disposing the relay throws.
 */
namespace Valledor.Connect.Core;

internal sealed class ScopedNameForwarder : ILocalForwarder
{
    private readonly LoopbackForwarder tcp;
    private readonly ScopedDnsServer dns;

    public ScopedNameForwarder(ClientConfiguration configuration)
    {
        tcp = new LoopbackForwarder(new TunnelTransport(configuration));
        dns = new ScopedDnsServer(null, 53);
    }

    public void Start()
    {
        dns.Start();
        try { tcp.Start(); }
        catch { dns.DisposeAsync().AsTask().GetAwaiter().GetResult(); throw; }
    }

    public async ValueTask DisposeAsync()
    {
        try { await tcp.DisposeAsync().ConfigureAwait(false); }
        finally { await dns.DisposeAsync().ConfigureAwait(false); }
    }
}
