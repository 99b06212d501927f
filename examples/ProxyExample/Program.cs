// Example: HttpConnectProxy from a configuration file. Point an HTTP client at the printed port
// (curl -x http://127.0.0.1:<port> http://<approved host>/); Ctrl+C stops it.
using Valledor.Connect.Core;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("ProxyExample <configuration.json> [port]");
    return 2;
}
var configuration = ClientConfiguration.Load(args[0]);
await using var proxy = new HttpConnectProxy(configuration, args.Length == 2 ? int.Parse(args[1]) : 0);
proxy.Start();
Console.WriteLine($"HTTP proxy on 127.0.0.1:{proxy.Port}");
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
try { await Task.Delay(Timeout.Infinite, stop.Token); }
catch (OperationCanceledException) { }
return 0;
