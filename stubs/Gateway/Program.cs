// Stand-in for the VALLEDOR gateway server, which can't be had here. It serves what the client's
// TunnelTransport talks to: a TLS port with a self-signed certificate for the given name, where each
// connection sends one JSON line {"v":1,"t":key,"h":host,"p":port} and gets {"ok":true} only when
// the key is this stand-in's own and the host and port are approved, and two plain pilot ports (one
// for 443 traffic, one for 80). Every accepted tunnel is relayed to one target, host:port, since
// the approved hosts are not reachable here.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Valledor.Connect.Core;

var options = new Dictionary<string, string>();
for (var index = 0; index + 1 < args.Length; index += 2) options[args[index].TrimStart('-')] = args[index + 1];
if (!options.ContainsKey("target") || !options.ContainsKey("key-file"))
{
    Console.Error.WriteLine("Gateway --target host:port --key-file <key> [--name localhost] [--tls-port 9443] " +
        "[--pilot-tls-port 18443] [--pilot-http-port 18080] [--pem-out gateway.pem]");
    return 2;
}
var key = File.ReadAllText(options["key-file"]).Trim();
var target = options["target"].Split(':');
var name = options.GetValueOrDefault("name", "localhost");
var certificate = SelfSigned(name);
if (options.TryGetValue("pem-out", out var pem)) File.WriteAllText(pem, certificate.ExportCertificatePem() + "\n");

var listeners = new[]
{
    Listen(int.Parse(options.GetValueOrDefault("tls-port", "9443")), GatewayAsync),
    Listen(int.Parse(options.GetValueOrDefault("pilot-tls-port", "18443")), RelayAsync),
    Listen(int.Parse(options.GetValueOrDefault("pilot-http-port", "18080")), RelayAsync)
};
Console.WriteLine($"Gateway stand-in for {name}: TLS {Port(0)}, pilot 443 {Port(1)}, pilot 80 {Port(2)}, target {options["target"]}");
await Task.WhenAll(listeners.Select(x => x.Accepting));
return 0;

int Port(int index) => ((IPEndPoint)listeners[index].Listener.LocalEndpoint).Port;

(TcpListener Listener, Task Accepting) Listen(int port, Func<Stream, Task> handle)
{
    var listener = new TcpListener(IPAddress.Loopback, port);
    listener.Start();
    return (listener, Task.Run(async () =>
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try { await handle(client.GetStream()); }
                    catch (Exception error) when (error is IOException or SocketException or JsonException or
                        System.Security.Authentication.AuthenticationException) { }
                }
            });
        }
    }));
}

async Task GatewayAsync(Stream stream)
{
    using var tls = new SslStream(stream);
    await tls.AuthenticateAsServerAsync(certificate);
    var line = new List<byte>();
    var one = new byte[1];
    while (line.Count < 4096 && await tls.ReadAsync(one) == 1 && one[0] != '\n') line.Add(one[0]);
    using var request = JsonDocument.Parse(line.ToArray());
    var root = request.RootElement;
    var host = root.GetProperty("h").GetString();
    var port = root.GetProperty("p").GetInt32();
    var approved = root.GetProperty("t").GetString() == key &&
        Geo5Destinations.All.Any(x => x.Host == host && x.Ports.Contains(port));
    Console.WriteLine($"tunnel {host}:{port} {(approved ? "approved" : "refused")}");
    await tls.WriteAsync(Encoding.UTF8.GetBytes(approved ? "{\"ok\":true}\n" : "{\"ok\":false}\n"));
    await tls.FlushAsync();
    if (approved) await RelayAsync(tls);
}

async Task RelayAsync(Stream client)
{
    using var upstream = new TcpClient();
    await upstream.ConnectAsync(target[0], int.Parse(target[1]));
    var server = upstream.GetStream();
    // The first side to end closes both.
    await Task.WhenAny(client.CopyToAsync(server), server.CopyToAsync(client));
}

static X509Certificate2 SelfSigned(string name)
{
    using var rsa = RSA.Create(2048);
    var request = new CertificateRequest("CN=" + name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName(name);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
    using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    // Loaded again from PKCS#12, so the key is usable by SslStream on every platform.
    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
}
