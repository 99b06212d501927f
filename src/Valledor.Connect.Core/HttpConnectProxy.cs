/*
 * Runs a loopback-only TCP listener that accepts HTTP CONNECT tunnels and plain GET or HEAD
 * requests, and forwards only those whose host and port match an entry in Geo5Destinations.All,
 * through a caller-supplied stream opener. Start binds the listener and launches the accept loop.
 * Each accepted client is counted against a cap, tracked with a completion source and handled on
 * its own task, which reads and parses the headers, opens the upstream stream and then relays
 * data. CONNECT gets a 200 reply and a two-way copy; GET and HEAD get rewritten headers sent
 * upstream and a one-way copy of the response. One lifetime token ties everything together, and
 * DisposeAsync cancels it, stops the listener and waits for every tracked handler to finish.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Valledor.Connect.Core;

/// <summary>Explicit loopback HTTP CONNECT adapter over the one transport path; it owns no credentials.</summary>
public sealed class HttpConnectProxy(Func<Destination, int, CancellationToken, Task<Stream>> open, int port = 0,
                                      TimeSpan? handshakeTimeout = null, TimeSpan? idleTimeout = null) : IAsyncDisposable
{
    /// <summary>
    /// Used both as the listen backlog and as the cap on connections being handled at once.
    /// </summary>
    public const int MaximumConnections = 64;
    /// <summary>
    /// The header block, including its closing blank line, must fit in this many bytes, or the
    /// client gets 431.
    /// </summary>
    public const int MaximumHeaderBytes = 16 * 1024;

    private readonly Func<Destination, int, CancellationToken, Task<Stream>> open = open
        ?? throw new ArgumentNullException(nameof(open));

    private readonly int requestedPort = port is >= 0 and <= 65535
        ? port : throw new ArgumentOutOfRangeException(nameof(port));

    /// <summary>
    /// Defaults to 20 seconds and must be above zero and at most one minute. It covers reading the
    /// headers, opening upstream and the writes made before relaying starts.
    /// </summary>
    private readonly TimeSpan handshakeTimeout = Bounded(handshakeTimeout ?? TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(1), nameof(handshakeTimeout));
    /// <summary>
    /// Defaults to three minutes with a ten-minute ceiling. It restarts on every chunk copied, so
    /// it limits silence rather than total duration.
    /// </summary>
    private readonly TimeSpan idleTimeout = Bounded(idleTimeout ?? TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(10), nameof(idleTimeout));
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Maps each live connection to a completion source that its handler sets when it ends;
    /// DisposeCoreAsync waits on these.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<TcpClient, TaskCompletionSource> clients = new();
    private readonly object lifecycle = new();
    private TcpListener? listener;
    private Task? accepting;
    private Task? disposing;
    /// <summary>
    /// Counts accepted connections, including one that briefly goes over the cap before it is
    /// dropped.
    /// </summary>
    private int active;
    private int boundPort;

    /// <summary>
    /// Builds the opener from the configuration; a pilot configuration is refused here, before any
    /// listener exists.
    /// </summary>
    public HttpConnectProxy(ClientConfiguration configuration, int port = 0) : this(SecureTransport(configuration), port) { }

    private static TimeSpan Bounded(TimeSpan value, TimeSpan maximum, string name) =>
        value > TimeSpan.Zero && value <= maximum ? value : throw new ArgumentOutOfRangeException(name);

    private static Func<Destination, int, CancellationToken, Task<Stream>> SecureTransport(ClientConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        configuration.Validate();
        if (configuration.IsPilot)
            throw new ArgumentException("HTTP proxy requires the authenticated TLS gateway.", nameof(configuration));
        return new TunnelTransport(configuration).OpenAsync;
    }

    public int Port => Volatile.Read(ref boundPort);
    public int ActiveConnections => Volatile.Read(ref active);

    public void Start()
    {
        lock (lifecycle)
        {
            // A disposed proxy cannot be started, and a started one cannot be started again, so
            // there is no restart path.
            ObjectDisposedException.ThrowIf(disposing is not null, this);
            if (listener is not null)
                throw new InvalidOperationException("The loopback proxy is already started.");

            var current = new TcpListener(IPAddress.Loopback, requestedPort);
            current.Server.ExclusiveAddressUse = true;
            current.Start(MaximumConnections);
            listener = current;
            // With port 0 the OS picks the port, and Port reports the one actually bound.
            boundPort = ((IPEndPoint)current.LocalEndpoint).Port;
            accepting = AcceptAsync(current);
        }
    }

    private async Task AcceptAsync(TcpListener current)
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                TcpClient client;
                // A failed accept, such as a client that reset before it completed, loses only that
                // connection; the loop goes on taking new ones.
                try { client = await current.AcceptTcpClientAsync(lifetime.Token).ConfigureAwait(false); }
                catch (SocketException) when (!lifetime.IsCancellationRequested) { continue; }
                // Increment first, then check: with 64 active, the 65th makes the count 65, which
                // is over 64, so that client is closed and the count returns to 64.
                if (Interlocked.Increment(ref active) > MaximumConnections)
                {
                    using (client) { }
                    Interlocked.Decrement(ref active);
                    continue;
                }

                var completion = new TaskCompletionSource();
                // If tracking fails, the client is closed and the increment undone, so the count
                // stays balanced.
                if (!clients.TryAdd(client, completion))
                {
                    using (client) { }
                    Interlocked.Decrement(ref active);
                    continue;
                }

                // Not awaited, so the loop keeps accepting; the handler's finally block does all
                // the cleanup.
                _ = HandleTrackedAsync(client, completion);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
    }

    private async Task HandleTrackedAsync(TcpClient client, TaskCompletionSource completion)
    {
        try { await HandleAsync(client).ConfigureAwait(false); }
        finally
        {
            // The connection is closed and uncounted before its completion is set, so when
            // DisposeCoreAsync's wait returns, every snapshot connection is already gone.
            client.Dispose();
            Interlocked.Decrement(ref active);
            completion.TrySetResult();
            clients.TryRemove(client, out _);
        }
    }

    private async Task HandleAsync(TcpClient client)
    {
        // Linked to lifetime, so disposal also aborts a handshake in progress.
        using var handshake = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        handshake.CancelAfter(handshakeTimeout);
        var responded = false;
        var requestAccepted = false;
        try
        {
            var local = client.GetStream();
            var packet = await ReadHeadersAsync(local, handshake.Token).ConfigureAwait(false);
            var request = Parse(packet.Headers);
            // For CONNECT, bytes sent after the blank line are the client's first tunnel data and
            // are forwarded later. For GET or HEAD they would be a body, which is refused.
            if (!request.Connect && packet.Prefetched.Length != 0) throw new InvalidRequest(400);
            // Lets a timeout before parsing finishes report 408, and one while opening upstream or
            // writing report 504.
            requestAccepted = true;
            using var upstream = await open(request.Destination, request.Port, handshake.Token).ConfigureAwait(false);
            handshake.Token.ThrowIfCancellationRequested();

            if (request.Connect)
            {
                await local.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray(), handshake.Token).ConfigureAwait(false);
                // Set after the 200 is written, so a later failure never writes a second status
                // line into the tunnel.
                responded = true;
                await local.FlushAsync(handshake.Token).ConfigureAwait(false);
                if (packet.Prefetched.Length != 0)
                    await upstream.WriteAsync(packet.Prefetched, handshake.Token).ConfigureAwait(false);
                await upstream.FlushAsync(handshake.Token).ConfigureAwait(false);
                // Disarms the handshake timer; from here on the idle timeout and lifetime govern
                // the relay.
                handshake.CancelAfter(Timeout.InfiniteTimeSpan);
                await RelayConnectAsync(local, upstream, lifetime.Token).ConfigureAwait(false);
                return;
            }

            await upstream.WriteAsync(Encoding.ASCII.GetBytes(request.ForwardHeaders!), handshake.Token).ConfigureAwait(false);
            await upstream.FlushAsync(handshake.Token).ConfigureAwait(false);
            handshake.CancelAfter(Timeout.InfiniteTimeSpan);
            using var transfer = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            transfer.CancelAfter(idleTimeout);
            // The callback marks the response as started at the first upstream byte, so a later
            // error does not inject an error reply into the middle of the upstream response.
            var copied = await CopyWithIdleAsync(upstream, local, transfer, () => responded = true).ConfigureAwait(false);
            // Upstream closed without sending anything, which is reported as 502.
            if (copied == 0L) throw new InvalidRequest(502);
        }
        catch (InvalidRequest error)
        {
            // InvalidRequest derives from IOException and is caught ahead of the general clause,
            // so its own status is used.
            if (!responded) await TryErrorAsync(client, error.Status).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancellation caused by shutdown sends nothing; only a handshake timeout is
            // answered.
            if (!responded && !lifetime.IsCancellationRequested)
                await TryErrorAsync(client, requestAccepted ? 504 : 408).ConfigureAwait(false);
        }
        catch (Exception)
        {
            if (!responded && !lifetime.IsCancellationRequested)
                await TryErrorAsync(client, 502).ConfigureAwait(false);
        }
    }

    private async Task TryErrorAsync(TcpClient client, int status)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // The error write is limited to one second, so a client that never reads cannot hold
            // up the handler's cleanup.
            timeout.CancelAfter(TimeSpan.FromSeconds(1));
            var reason = status switch
            {
                400 => "Bad Request",
                403 => "Forbidden",
                405 => "Method Not Allowed",
                408 => "Request Timeout",
                431 => "Request Header Fields Too Large",
                504 => "Gateway Timeout",
                _ => "Bad Gateway",
            };
            const string body = "VALLEDOR proxy request failed.\n";
            var response = $"HTTP/1.1 {status} {reason}\r\nConnection: close\r\nContent-Type: text/plain\r\nContent-Length: {body.Length}\r\n\r\n{body}";
            await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(response), timeout.Token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or SocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException) { }
    }

    private static async Task<HeaderPacket> ReadHeadersAsync(Stream stream, CancellationToken ct)
    {
        // The extra 4096 bytes let a read that starts just below the limit take a full chunk.
        // Bytes after the terminator are kept as Prefetched.
        var buffer = new byte[MaximumHeaderBytes + 4096];
        var used = 0;
        do
        {
            var before = used;
            var read = await stream.ReadAsync(buffer.AsMemory(used, Math.Min(4096, buffer.Length - used)), ct).ConfigureAwait(false);
            if (read == 0) throw new InvalidRequest(400);
            used += read;
            // The scan restarts three bytes before the previous end so a terminator split across
            // reads is still found. For example, with 10 bytes before and 5 read, positions 7 to
            // 11 are checked.
            for (var position = Math.Max(0, before - 3); position <= used - 4; position++)
            {
                if (buffer[position] == '\r' && buffer[position + 1] == '\n' && buffer[position + 2] == '\r' && buffer[position + 3] == '\n')
                {
                    var end = position + 4;
                    // A terminator found beyond the limit still fails, even though it was
                    // buffered.
                    if (end > MaximumHeaderBytes) throw new InvalidRequest(431);
                    return new HeaderPacket(buffer[..end], buffer[end..used]);
                }
            }
        } while (used < MaximumHeaderBytes);
        // The limit was reached without a blank line.
        throw new InvalidRequest(431);
    }

    private static ProxyRequest Parse(byte[] raw)
    {
        // Rejects every byte outside printable ASCII except tab, LF and CR, so the ASCII decoding
        // below loses nothing.
        if (raw.Any(value => value > 126 || value < 32 && value is not (9 or 10 or 13)))
            throw new InvalidRequest(400);

        var lines = Encoding.ASCII.GetString(raw).Split("\r\n");
        // The block ends in CRLFCRLF, so splitting gives the request line, any header lines and
        // two trailing empty strings; the smallest valid block splits into three pieces.
        if (lines.Length < 3) throw new InvalidRequest(400);

        var parts = lines[0].Split(' ');
        if (lines[0].Any(c => c < ' ' || c == 127) || parts.Length != 3 || parts.Any(string.IsNullOrEmpty)
            || parts[2] is not ("HTTP/1.0" or "HTTP/1.1"))
            throw new InvalidRequest(400);

        var connect = parts[0] == "CONNECT";
        if (!connect && parts[0] is not ("GET" or "HEAD")) throw new InvalidRequest(405);

        string authority, path;
        if (connect)
        {
            authority = parts[1];
            path = "";
        }
        else
        {
            var target = parts[1];
            if (!target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || target.Contains('\\') || target.Contains('#'))
                throw new InvalidRequest(400);
            var split = target.IndexOfAny(new[] { '/', '?' }, 7);
            authority = split < 0 ? target[7..] : target[7..split];
            if (!Uri.TryCreate(target, UriKind.Absolute, out var uri) || uri.UserInfo.Length != 0)
                throw new InvalidRequest(400);
            path = split < 0 ? "/" : target[split] == '?' ? "/" + target[split..] : target[split..];
        }

        var (host, port) = ParseAuthority(authority, connect ? 443 : 80, connect);
        // Only port 443 for CONNECT and port 80 for GET or HEAD get past this point to the
        // destination lookup.
        if (connect && port != 443 || !connect && port != 80) throw new InvalidRequest(403);

        // The host is compared without regard to case, and the port must be one the entry lists.
        var destination = Geo5Destinations.All.SingleOrDefault(value =>
            value.Host.Equals(host, StringComparison.OrdinalIgnoreCase) && value.Ports.Contains(port));
        if (destination is null) throw new InvalidRequest(403);

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Skips the request line and the two trailing empty strings.
        foreach (var line in lines.Skip(1).Take(lines.Length - 3))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0 || !line[..colon].All(Token)) throw new InvalidRequest(400);
            var value = line[(colon + 1)..].Trim(' ', '\t');
            // Duplicate header names, compared without regard to case, are rejected, so Host or
            // Content-Length cannot appear twice.
            if (value.Any(c => c < ' ' && c != '\t' || c == 127) || !headers.TryAdd(line[..colon], value))
                throw new InvalidRequest(400);
        }

        // HTTP/1.1 requires Host. When Host is present, it must name the same host and port as the
        // target, with its port defaulting to the target's port.
        if (parts[2] == "HTTP/1.1" && !headers.ContainsKey("Host")) throw new InvalidRequest(400);
        if (headers.TryGetValue("Host", out var hostHeader))
        {
            var (headerHost, headerPort) = ParseAuthority(hostHeader, port, false);
            if (!headerHost.Equals(host, StringComparison.OrdinalIgnoreCase) || headerPort != port)
                throw new InvalidRequest(400);
        }

        // Any body framing is refused; only a Content-Length of exactly "0" is allowed.
        if (headers.ContainsKey("Transfer-Encoding") || headers.ContainsKey("Expect")
            || headers.TryGetValue("Content-Length", out var length) && length != "0")
            throw new InvalidRequest(400);

        var hopByHop = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Host", "Connection", "Proxy-Connection", "Proxy-Authorization", "Proxy-Authenticate", "Keep-Alive",
            "TE", "Trailer", "Transfer-Encoding", "Upgrade", "Content-Length",
        };
        // Headers named in Connection are stripped as well, but Host, Content-Length and
        // Transfer-Encoding may not be named there.
        if (headers.TryGetValue("Connection", out var connection))
        {
            foreach (var item in connection.Split(','))
            {
                var name = item.Trim(' ', '\t');
                if (name.Length == 0 || !name.All(Token) || name.Equals("Host", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidRequest(400);
                hopByHop.Add(name);
            }
        }

        // Always sends HTTP/1.1 in origin form, with Host taken from the target authority.
        // Connection: close makes the upstream end its response by closing, which is what the
        // one-way copy waits for.
        var forward = new StringBuilder(parts[0] + " " + path + " HTTP/1.1\r\nHost: " + authority + "\r\n");
        foreach (var header in headers)
        {
            if (!hopByHop.Contains(header.Key))
                forward.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
        }
        forward.Append("Connection: close\r\n\r\n");
        return new ProxyRequest(destination, port, connect, connect ? null : forward.ToString());
    }

    private static (string Host, int Port) ParseAuthority(string value, int defaultPort, bool requirePort)
    {
        // Splits at the first colon; hosts may contain only letters, digits, hyphens and dots, so
        // IPv6 literals are rejected.
        var colon = value.IndexOf(':');
        var host = colon < 0 ? value : value[..colon];
        var port = defaultPort;
        if (host.Length == 0 || !host.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.') || requirePort && colon < 0)
            throw new InvalidRequest(400);

        if (colon >= 0)
        {
            var digits = value[(colon + 1)..];
            // Allows one to five digits in the range 1 to 65535, so "0" and "65536" fail.
            if (digits.Length is < 1 or > 5 || !digits.All(char.IsAsciiDigit) || !int.TryParse(digits, out port)
                || port is < 1 or > 65535)
                throw new InvalidRequest(400);
        }

        return (host, port);
    }

    private static bool Token(char c) => char.IsAsciiLetterOrDigit(c) || "!#$%&'*+-.^_`|~".Contains(c);

    /// <summary>
    /// Returns the total number of bytes copied once the source ends. Each read and write restarts
    /// the session timer, so a stall longer than idleTimeout on either side cancels the copy.
    /// </summary>
    private async Task<long> CopyWithIdleAsync(Stream source, Stream target, CancellationTokenSource session, Action? onWrite = null)
    {
        var buffer = new byte[64 * 1024];
        long copied = 0;
        while (true)
        {
            var count = await source.ReadAsync(buffer, session.Token).ConfigureAwait(false);
            if (count == 0) return copied;
            // Restarted after the read as well, so time spent waiting for data does not count
            // against the write.
            session.CancelAfter(idleTimeout);
            onWrite?.Invoke();
            await target.WriteAsync(buffer.AsMemory(0, count), session.Token).ConfigureAwait(false);
            copied += count;
            await target.FlushAsync(session.Token).ConfigureAwait(false);
            session.CancelAfter(idleTimeout);
        }
    }

    private async Task RelayConnectAsync(Stream local, Stream upstream, CancellationToken ct)
    {
        using var session = CancellationTokenSource.CreateLinkedTokenSource(ct);
        session.CancelAfter(idleTimeout);
        // Both directions share one session, so traffic either way keeps the whole tunnel alive.
        var outbound = CopyWithIdleAsync(local, upstream, session);
        var inbound = CopyWithIdleAsync(upstream, local, session);
        try
        {
            var first = await Task.WhenAny(outbound, inbound).ConfigureAwait(false);
            await first.ConfigureAwait(false);
            // If the client finishes sending first, the relay still waits for the upstream's
            // remaining reply. If the upstream ends first, the relay stops.
            if (first == outbound) await inbound.ConfigureAwait(false);
        }
        finally
        {
            // Cancelling stops the remaining copy, and awaiting both ensures neither touches the
            // streams after the caller disposes them.
            session.Cancel();
            try { await Task.WhenAll(outbound, inbound).ConfigureAwait(false); }
            catch (Exception error) when (error is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
        }
    }

    public ValueTask DisposeAsync()
    {
        // Caching the task under the lock makes repeated calls return the same shutdown.
        lock (lifecycle) return new(disposing ??= DisposeCoreAsync());
    }

    private async Task DisposeCoreAsync()
    {
        // Cancelling first ends the accept loop and stops handlers from writing error responses.
        lifetime.Cancel();
        listener?.Stop();
        try { if (accepting is not null) await accepting.ConfigureAwait(false); }
        catch (Exception error) when (error is SocketException or ObjectDisposedException or OperationCanceledException) { }

        var snapshot = clients.ToArray();
        // Disposing each client aborts its pending I/O, and the wait then lasts until every
        // handler's finally block has run.
        foreach (var item in snapshot) item.Key.Dispose();
        await Task.WhenAll(snapshot.Select(value => value.Value.Task)).ConfigureAwait(false);
        Volatile.Write(ref boundPort, 0);
        lifetime.Dispose();
    }

    private sealed record HeaderPacket(byte[] Headers, byte[] Prefetched);
    private sealed record ProxyRequest(Destination Destination, int Port, bool Connect, string? ForwardHeaders);
    private sealed class InvalidRequest(int status) : IOException { public int Status { get; } = status; }
}
