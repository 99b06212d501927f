using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Valledor.Connect.Tests;

/// <summary>
/// A self-signed certificate for localhost made with openssl and trusted through Mono's cert-sync;
/// the trust entries of the previous run are removed first, so at most one run's entry stays.
/// </summary>
internal static class TestCertificate
{
    private static readonly Lazy<X509Certificate2> Shared = new(Create);
    public static X509Certificate2 Localhost => Shared.Value;

    private static X509Certificate2 Create()
    {
        var directory = TestFiles.Directory();
        Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 2 -subj /CN=localhost/O=test-{Guid.NewGuid():N} -addext subjectAltName=DNS:localhost", directory);
        Run("openssl", "pkcs12 -export -out cert.pfx -inkey key.pem -in cert.pem -passout pass:test -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1", directory);
        var store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", ".mono", "new-certs", "Trust");
        var list = Path.Combine(Path.GetTempPath(), "valledor-tests-trusted.txt");
        if (File.Exists(list)) foreach (var file in File.ReadAllLines(list)) File.Delete(file);
        var before = System.IO.Directory.Exists(store) ? System.IO.Directory.GetFiles(store) : [];
        Run("cert-sync", "--quiet --user cert.pem", directory);
        File.WriteAllLines(list, System.IO.Directory.GetFiles(store).Except(before));
        return new X509Certificate2(Path.Combine(directory, "cert.pfx"), "test");
    }

    private static void Run(string program, string arguments, string directory)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments)
        {
            WorkingDirectory = directory, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException(program + ": " + error);
    }
}

internal static class TestFiles
{
    public static string Directory()
    {
        var path = Path.Combine(Path.GetTempPath(), "valledor-tests-" + Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(path);
        return path;
    }
}

/// <summary>
/// A loopback TCP server that answers each connection with the handler, optionally behind TLS
/// with the test certificate; it stands for an upstream site or for the gateway.
/// </summary>
internal sealed class TestServer : IDisposable
{
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    public List<string> Requests { get; } = [];

    public TestServer(Func<Stream, TestServer, Task> handler, bool tls = false)
    {
        // The certificate is made and trusted before a client can start a handshake.
        var certificate = tls ? TestCertificate.Localhost : null;
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try
                        {
                            Stream stream = client.GetStream();
                            if (tls)
                            {
                                var ssl = new SslStream(stream);
                                await ssl.AuthenticateAsServerAsync(certificate);
                                stream = ssl;
                            }
                            await handler(stream, this);
                        }
                        catch (IOException) { }
                    }
                });
            }
        });
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>Reads an HTTP request head and answers with a fixed page, closing after it.</summary>
    public static async Task Page(Stream stream, TestServer server)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one, 0, 1) == 1) head.Append((char)one[0]);
        lock (server.Requests) server.Requests.Add(head.ToString());
        var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 4\r\nConnection: close\r\n\r\npage");
        await stream.WriteAsync(reply, 0, reply.Length);
        await stream.FlushAsync();
    }

    /// <summary>Sends back every byte it reads until the client closes.</summary>
    public static Task Echo(Stream stream, TestServer server) => stream.CopyToAsync(stream);

    public void Dispose() => listener.Stop();
}
