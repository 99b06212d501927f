/*
 * Opens a stream to the configured server for one destination and port. In pilot mode it returns
 * the plain TCP stream. Otherwise it wraps the connection in TLS, sends a one-line JSON request
 * with the token, host and port, and returns the stream only after the reply line has "ok" set to
 * true. On any failure, the stream and the socket are disposed before the exception is rethrown.
 */
using System.Text;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Valledor.Connect.Core;

internal sealed class TunnelTransport
{
    private readonly ClientConfiguration _config;

    public TunnelTransport(ClientConfiguration config) => _config = config;

    public async Task<Stream> OpenAsync(Destination destination, int port, CancellationToken ct)
    {
        var client = new TcpClient { NoDelay = true };
        Stream? stream = null;
        try
        {
            // In pilot mode, destination port 443 maps to PilotTlsPort and any other port maps to
            // PilotHttpPort; without pilot mode, ServerPort is always used.
            var clientPort = _config.IsPilot
                ? (port == 443 ? _config.PilotTlsPort : _config.PilotHttpPort)
                : _config.ServerPort;
            await client.ConnectAsync(_config.ServerHost, clientPort, ct)
                .ConfigureAwait(false);
            stream = client.GetStream();
            if (!_config.IsPilot)
            {
                var ssl = new SslStream(stream, leaveInnerStreamOpen: false);
                // This is assigned before the handshake so that a failed authentication disposes
                // the SslStream, which also closes the inner stream.
                stream = ssl;
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = _config.ServerHost,
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    CertificateRevocationCheckMode = X509RevocationMode.Online
                }, ct).ConfigureAwait(false);
                var request = new { v = 1, t = _config.ReadToken(), h = destination.Host, p = port };
                var json = JsonSerializer.Serialize(request);
                await stream.WriteAsync(Encoding.UTF8.GetBytes(json + "\n"), ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
                using var ack = JsonDocument.Parse(await ReadLineAsync(stream, ct).ConfigureAwait(false));
                // A missing property, or any value other than JSON true (such as 1 or "true"),
                // counts as a rejection.
                if (!ack.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                    throw new IOException("Сервер VALLEDOR отклонил подключение. Проверьте ключ доступа и список разрешённых адресов.");
            }
            return stream;
        }
        catch
        {
            stream?.Dispose();
            client.Dispose();
            throw;
        }
    }

    internal static async Task<string> ReadLineAsync(Stream stream, CancellationToken ct)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        // Reads one byte at a time so that no bytes after the newline are consumed before the
        // stream goes to the caller; 4096 bytes without a newline throws.
        while (bytes.Count < 4096)
        {
            var read = await stream.ReadAsync(one, ct).ConfigureAwait(false);
            if (read == 0) throw new IOException("Сервер VALLEDOR закрыл соединение до подтверждения.");
            if (one[0] == '\n') return Encoding.UTF8.GetString(bytes.ToArray());
            bytes.Add(one[0]);
        }
        throw new IOException("Ответ Сервера VALLEDOR превышает допустимый размер.");
    }
}
