using System.Net;
using System.Runtime.InteropServices;

namespace Valledor.Connect.Core;

/// <summary>
/// The Windows resolver cache: flushed after the NRPT rules are applied, then checked to resolve
/// each approved host to its loopback address through the scoped DNS server.
/// </summary>
internal sealed class WindowsDnsCache : IDnsCache
{
    public Task FlushAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("[VALLEDOR-DNS-PLATFORM] Кэш DNS Windows доступен только в Windows.");
        if (!DnsFlushResolverCache())
            throw new IOException("[VALLEDOR-DNS-FLUSH] Windows не очистил кэш DNS. Повторите подключение.");
        return Task.CompletedTask;
    }

    public async Task VerifyAsync(CancellationToken cancellationToken)
    {
        foreach (var destination in Geo5Destinations.All)
        {
            IPAddress[] addresses;
            try { addresses = await Dns.GetHostAddressesAsync(destination.Host).WaitAsync(cancellationToken).ConfigureAwait(false); }
            catch (System.Net.Sockets.SocketException error)
            {
                throw new IOException("[VALLEDOR-DNS-VERIFY] Имя " + destination.Host + " не разрешается: " + error.Message);
            }
            if (addresses.Length == 0 || !addresses.All(x => x.Equals(IPAddress.Parse(destination.Loopback))))
                throw new IOException("[VALLEDOR-DNS-VERIFY] Имя " + destination.Host + " не указывает на " + destination.Loopback
                    + ". Правила DNS VALLEDOR не действуют.");
        }
    }

    [DllImport("dnsapi.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DnsFlushResolverCache();
}
