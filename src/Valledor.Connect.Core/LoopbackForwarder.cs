/*
 * Accepts TCP connections on loopback addresses and relays each one over a stream that
 * TunnelTransport opens for the same destination and port. Start binds one listener per port of
 * every entry in Geo5Destinations.All and runs an accept loop for each, and each accepted
 * connection gets a tracked handler task. One lifetime token ties them together, and DisposeAsync
 * cancels it before waiting for every task.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Valledor.Connect.Core;

internal sealed class LoopbackForwarder : ILocalForwarder
{
    private readonly TunnelTransport transport;
    /// <summary>
    /// Cancelled by a failed Start or by DisposeAsync; every accept loop and handler links its
    /// tokens to it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly List<TcpListener> listeners = [];
    private readonly List<Task> accepts = [];
    /// <summary>
    /// Maps each live connection to its handler task so DisposeAsync can close the sockets and
    /// await the handlers; an entry is removed when its handler finishes.
    /// </summary>
    private readonly ConcurrentDictionary<TcpClient, Task> clients = new();

    public LoopbackForwarder(TunnelTransport transport) => this.transport = transport;

    public void Start()
    {
        try
        {
            foreach (var destination in Geo5Destinations.All)
                foreach (int port in destination.Ports)
                {
                    var listener = new TcpListener(IPAddress.Parse(destination.Loopback), port);
                    listener.Server.ExclusiveAddressUse = true;
                    listener.Start(32);
                    listeners.Add(listener);
                    accepts.Add(AcceptAsync(listener, destination, port));
                }
        }
        catch
        {
            // If a later bind fails, the listeners already started are stopped and their accept
            // loops end through the cancelled lifetime, so a failed Start leaves no port open.
            lifetime.Cancel();
            foreach (var listener in listeners) listener.Stop();
            throw;
        }
    }

    private async Task AcceptAsync(TcpListener listener, Destination destination, int port)
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                TcpClient client;
                // A failed accept, such as a client that reset before it completed, loses only that
                // connection; the loop goes on taking new ones.
                try { client = await listener.AcceptTcpClientAsync(lifetime.Token).ConfigureAwait(false); }
                catch (SocketException) when (!lifetime.IsCancellationRequested) { continue; }
                // Once 64 connections are tracked, each newly accepted one is closed straight away
                // instead of being relayed.
                if (clients.Count >= 64) { client.Dispose(); continue; }
                var task = HandleAsync(client, destination, port);
                // The task is stored before the removal continuation is attached, so even a
                // handler that has already finished still has its entry removed.
                clients[client] = task;
                _ = task.ContinueWith(_ => clients.TryRemove(client, out var _), CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (SocketException) when (lifetime.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (lifetime.IsCancellationRequested) { }
    }

    private async Task HandleAsync(TcpClient client, Destination destination, int port)
    {
        using (client)
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
        {
            // The 20-second limit covers only opening the upstream stream; it is lifted as soon as
            // that stream exists.
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            // Network, TLS, JSON and cancellation errors from the open or the relay end only this
            // connection, which the using blocks then close.
            try
            {
                using var upstream = await transport.OpenAsync(destination, port, timeout.Token).ConfigureAwait(false);
                timeout.CancelAfter(Timeout.InfiniteTimeSpan);
                using var session = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                // The session source bounds the relay; PumpAsync pushes its deadline forward on
                // every chunk.
                session.CancelAfter(TimeSpan.FromMinutes(3));
                var local = client.GetStream();
                var outbound = PumpAsync(local, upstream, session);
                var inbound = PumpAsync(upstream, local, session);
                var completed = await Task.WhenAny(outbound, inbound).ConfigureAwait(false);
                // When the local client finishes sending, the relay keeps waiting for the upstream
                // side to end so its reply still arrives; if the upstream ends first or either
                // pump faults, the session is cancelled at once to stop the other direction.
                if (completed == outbound && outbound.IsCompletedSuccessfully)
                    await inbound.ConfigureAwait(false);
                session.Cancel();
                // Both pumps are awaited so neither outlives the streams disposed after this
                // block; the cancellation caused by the session stop is expected and ignored.
                try { await Task.WhenAll(outbound, inbound).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
            catch (Exception error) when (error is IOException or SocketException or
                     JsonException or OperationCanceledException or ObjectDisposedException or
                     System.Security.Authentication.AuthenticationException) { }
        }
    }

    private static async Task PumpAsync(Stream source, Stream target, CancellationTokenSource session)
    {
        var bytes = new byte[64 * 1024];
        while (true)
        {
            // Both directions share the session's deadline and each chunk restarts it, so the
            // 3-minute limit is an idle timeout for the whole session, not for one silent direction.
            int read = await source.ReadAsync(bytes, session.Token).ConfigureAwait(false);
            if (read == 0) break;
            session.CancelAfter(TimeSpan.FromMinutes(3));
            await target.WriteAsync(bytes.AsMemory(0, read), session.Token).ConfigureAwait(false);
            await target.FlushAsync(session.Token).ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        lifetime.Cancel();
        foreach (var listener in listeners) listener.Stop();
        foreach (var client in clients.Keys) client.Dispose();
        // Waits for every accept loop and handler, ignoring the shutdown errors they may end with,
        // before the lifetime source is disposed.
        try { await Task.WhenAll(accepts.Concat(clients.Values)).ConfigureAwait(false); }
        catch (Exception error) when (error is OperationCanceledException or ObjectDisposedException or IOException or SocketException) { }
        lifetime.Dispose();
    }
}
