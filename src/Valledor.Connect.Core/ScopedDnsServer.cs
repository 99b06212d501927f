/*
 * Runs a small authoritative DNS responder on one IPv4 loopback address, serving UDP and TCP on
 * the same port and answering only for host names in Geo5Destinations.All. Start binds TCP first,
 * then UDP to the resolved port, and launches a receive loop and an accept loop; each TCP
 * connection gets a handler tracked by a completion that DisposeAsync waits on. Both transports
 * feed Answer, which validates a single-question query strictly and replies with an A record, an
 * empty answer, REFUSED or FORMERR.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Valledor.Connect.Core;

public sealed class ScopedDnsServer : IAsyncDisposable
{
    public const int MaximumMessageBytes = 4096;
    public const int MaximumTcpClients = 32;
    public const int MaximumQueriesPerTcpClient = 16;

    private readonly IPAddress address;
    private readonly int requestedPort;
    private readonly TimeSpan tcpIdleTimeout;
    private readonly CancellationTokenSource lifetime = new();
    private readonly ConcurrentDictionary<TcpClient, TaskCompletionSource> clients = new();
    private readonly object lifecycle = new();
    private TcpListener? tcp;
    private Socket? udp;
    private Task? accepting, receiving, disposing;
    private int boundPort;
    /// <summary>
    /// Count of running TCP handlers, raised before a connection is admitted and lowered in the
    /// handler's finally.
    /// </summary>
    private int active;

    public ScopedDnsServer(IPAddress? address = null, int port = 53,
        TimeSpan? tcpIdleTimeout = null)
    {
        this.address = address ?? DefaultAddress;
        if (this.address.AddressFamily != AddressFamily.InterNetwork || !IPAddress.IsLoopback(this.address))
            throw new ArgumentException("DNS must bind only an IPv4 loopback address.", nameof(address));
        if (port is < 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        requestedPort = port;
        this.tcpIdleTimeout = tcpIdleTimeout ?? TimeSpan.FromSeconds(5);
        if (this.tcpIdleTimeout <= TimeSpan.Zero || this.tcpIdleTimeout > TimeSpan.FromSeconds(30))
            throw new ArgumentOutOfRangeException(nameof(tcpIdleTimeout));
    }

    public static IPAddress DefaultAddress => IPAddress.Parse("127.77.5.53");
    public int Port => Volatile.Read(ref boundPort);
    public int ActiveTcpConnections => Volatile.Read(ref active);

    public void Start()
    {
        lock (lifecycle)
        {
            ObjectDisposedException.ThrowIf(disposing is not null, this);
            if (tcp is not null) throw new InvalidOperationException("DNS listener is already started.");
            var listener = new TcpListener(address, requestedPort);
            Socket? datagram = null;
            try
            {
                listener.Server.ExclusiveAddressUse = true;
                listener.Start(MaximumTcpClients);
                // With a requested port of 0 the listener picks an ephemeral port, and UDP then
                // binds that same port so both transports share it.
                int resolvedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                datagram = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
                {
                    ExclusiveAddressUse = true,
                    ReceiveBufferSize = 64 * 1024
                };
                datagram.Bind(new IPEndPoint(address, resolvedPort));
                tcp = listener;
                udp = datagram;
                accepting = AcceptAsync(listener);
                receiving = ReceiveAsync(datagram);
                // Port is published last, so it reads 0 until both sockets are bound and both
                // loops are launched.
                Volatile.Write(ref boundPort, resolvedPort);
            }
            catch
            {
                datagram?.Dispose();
                listener.Stop();
                throw;
            }
        }
    }

    private async Task ReceiveAsync(Socket socket)
    {
        var buffer = new byte[MaximumMessageBytes];
        EndPoint peer = new IPEndPoint(IPAddress.Any, 0);
        while (!lifetime.IsCancellationRequested)
        {
            // Errors listed in IsTransientUdp concern one datagram or peer and are skipped;
            // cancellation and other errors end the loop and surface in DisposeCoreAsync.
            try
            {
                var received = await socket.ReceiveMessageFromAsync(buffer,
                    SocketFlags.None, peer, lifetime.Token).ConfigureAwait(false);
                if (received.ReceivedBytes <= 0 || received.ReceivedBytes > buffer.Length) continue;
                var response = Answer(buffer.AsSpan(0, received.ReceivedBytes));
                await socket.SendToAsync(response, SocketFlags.None, received.RemoteEndPoint,
                    lifetime.Token).ConfigureAwait(false);
            }
            catch (SocketException error) when (IsTransientUdp(error)) { }
        }
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        while (!lifetime.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(lifetime.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { break; }
            catch (SocketException) when (lifetime.IsCancellationRequested) { break; }
            catch (ObjectDisposedException) when (lifetime.IsCancellationRequested) { break; }
            // A failed accept, such as a client that reset before it completed, loses only that
            // connection.
            catch (SocketException) { continue; }
            // The slot is reserved by incrementing first: the 33rd concurrent connection sees 33,
            // is closed and gives its slot back.
            if (Interlocked.Increment(ref active) > MaximumTcpClients)
            {
                Interlocked.Decrement(ref active);
                client.Dispose();
                continue;
            }
            var completion = new TaskCompletionSource();
            if (!clients.TryAdd(client, completion))
            {
                Interlocked.Decrement(ref active);
                client.Dispose();
                continue;
            }
            _ = HandleAsync(client, completion);
        }
    }

    private async Task HandleAsync(TcpClient client, TaskCompletionSource completion)
    {
        try
        {
            var stream = client.GetStream();
            var prefix = new byte[2];
            for (int index = 0; index < MaximumQueriesPerTcpClient; index++)
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                // A fresh deadline per query makes tcpIdleTimeout a limit on each round of reading
                // a query and writing its reply.
                deadline.CancelAfter(tcpIdleTimeout);
                int first = await stream.ReadAsync(prefix.AsMemory(0, 1), deadline.Token).ConfigureAwait(false);
                // Reading the first prefix byte alone lets a client that closes between queries
                // end the connection quietly; a close after that byte throws from ReadExactlyAsync
                // and is caught below.
                if (first == 0) return;
                await stream.ReadExactlyAsync(prefix.AsMemory(1, 1), deadline.Token).ConfigureAwait(false);
                ushort length = BinaryPrimitives.ReadUInt16BigEndian(prefix);
                byte[] response;
                // An oversized length gets FORMERR with ID 0 because the query is never read; the
                // connection then closes, since the unread bytes leave the stream out of frame.
                if (length > MaximumMessageBytes) response = Error(default, 1);
                else
                {
                    var query = new byte[length];
                    await stream.ReadExactlyAsync(query, deadline.Token).ConfigureAwait(false);
                    response = Answer(query);
                }
                BinaryPrimitives.WriteUInt16BigEndian(prefix, checked((ushort)response.Length));
                await stream.WriteAsync(prefix, deadline.Token).ConfigureAwait(false);
                await stream.WriteAsync(response, deadline.Token).ConfigureAwait(false);
                // A zero-length query reaches Answer, gets FORMERR, and like an oversized one ends
                // the connection.
                if (length > MaximumMessageBytes || length == 0) return;
            }
        }
        catch (Exception error) when (error is IOException or SocketException or
                 OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            // The finally runs on every exit, so the slot, the completion and the dictionary entry
            // are released after an idle timeout or reset too.
            client.Dispose();
            Interlocked.Decrement(ref active);
            completion.TrySetResult();
            clients.TryRemove(client, out _);
        }
    }

    private static byte[] Answer(ReadOnlySpan<byte> query)
    {
        // A DNS header is 12 bytes; shorter input gets FORMERR (rcode 1).
        if (query.Length < 12 || query.Length > MaximumMessageBytes) return Error(query, 1);
        ushort flags = U16(query, 2);
        // Flags may set only RD, AD and CD (mask 0xFECF), so a response bit, any opcode, TC or a
        // nonzero rcode is FORMERR; the counts must be one question, no answer or authority
        // records and at most one additional record.
        if ((flags & 0xFECF) != 0 || U16(query, 4) != 1 || U16(query, 6) != 0 ||
            U16(query, 8) != 0 || U16(query, 10) > 1) return Error(query, 1);
        int offset = 12;
        var labels = new List<string>();
        while (true)
        {
            if (offset >= query.Length) return Error(query, 1);
            byte length = query[offset++];
            if (length == 0) break;
            // Only plain labels are accepted: a length byte above 63, such as the 0xC0 of a
            // compression pointer, is FORMERR, and the encoded name, root byte included, is held
            // to 255 bytes.
            if (length > 63 || offset + length > query.Length || offset + length - 12 >= 255) return Error(query, 1);
            var label = query.Slice(offset, length);
            // Labels may hold only ASCII letters, digits, '-' and '_'.
            foreach (byte character in label)
                if (!char.IsAsciiLetterOrDigit((char)character) && character != '-' && character != '_')
                    return Error(query, 1);
            labels.Add(Encoding.ASCII.GetString(label));
            offset += length;
        }
        if (offset - 12 > 255 || offset + 4 > query.Length) return Error(query, 1);
        ushort qtype = U16(query, offset), qclass = U16(query, offset + 2);
        offset += 4;
        int questionEnd = offset;
        // When the header counts one additional record it must be a valid OPT record, and any byte
        // left after the question or OPT record is FORMERR.
        if (U16(query, 10) == 1 && !ReadOpt(query, ref offset)) return Error(query, 1);
        if (offset != query.Length) return Error(query, 1);
        // Example: bytes 01 61 01 62 00 give labels "a" and "b", joined to "a.b", which must equal
        // a destination Host ignoring case.
        string name = string.Join('.', labels);
        var destination = Geo5Destinations.All.SingleOrDefault(
            value => value.Host.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Names outside the destination list, or a class other than IN (1), get REFUSED (rcode 5)
        // with the question echoed.
        if (destination is null || qclass != 1) return Error(query, 5, query[12..questionEnd]);
        // Type A (1) gets one answer; any other type for a known name gets NOERROR with no answer
        // records.
        bool answer = qtype == 1;
        var response = new byte[questionEnd + (answer ? 16 : 0)];
        query[..2].CopyTo(response);
        // 0x8400 sets QR and AA and RD is copied from the query; the OPT record is not echoed, so
        // the additional count stays 0.
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(2), (ushort)(0x8400 | (flags & 0x0100)));
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(6), answer ? (ushort)1 : (ushort)0);
        query[12..questionEnd].CopyTo(response.AsSpan(12));
        if (answer)
        {
            var record = response.AsSpan(questionEnd);
            // The 16-byte record is a pointer (0xC00C) to the question name at offset 12, type A,
            // class IN, a TTL left at 0, RDLENGTH 4, then the destination's Loopback address
            // bytes.
            record[0] = 0xC0; record[1] = 0x0C;
            BinaryPrimitives.WriteUInt16BigEndian(record[2..], 1);
            BinaryPrimitives.WriteUInt16BigEndian(record[4..], 1);
            BinaryPrimitives.WriteUInt16BigEndian(record[10..], 4);
            IPAddress.Parse(destination.Loopback).GetAddressBytes().CopyTo(record[12..]);
        }
        return response;
    }

    private static bool ReadOpt(ReadOnlySpan<byte> query, ref int offset)
    {
        // The OPT record needs a root name, type 41, a UDP payload size of at least 512, extended
        // rcode and version 0, and no flag other than DO (0x8000).
        if (offset + 11 > query.Length || query[offset] != 0 || U16(query, offset + 1) != 41 ||
            U16(query, offset + 3) < 512 || query[offset + 5] != 0 || query[offset + 6] != 0 ||
            (U16(query, offset + 7) & 0x7FFF) != 0) return false;
        // RDLENGTH bounds the option list; each option is a 4-byte code and length header plus its
        // data, and the last one must end exactly at that bound.
        int end = offset + 11 + U16(query, offset + 9);
        offset += 11;
        if (end > query.Length) return false;
        while (offset < end)
        {
            if (offset + 4 > end) return false;
            ushort length = U16(query, offset + 2); offset += 4;
            if (offset + length > end) return false;
            offset += length;
        }
        return true;
    }

    private static byte[] Error(ReadOnlySpan<byte> query, int rcode, ReadOnlySpan<byte> question = default)
    {
        var response = new byte[12 + question.Length];
        // Input too short for an ID still gets a reply, with ID 0 and RD clear.
        if (query.Length >= 2) query[..2].CopyTo(response);
        int recursion = query.Length >= 4 ? U16(query, 2) & 0x0100 : 0;
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(2), (ushort)(0x8000 | recursion | rcode));
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(4), (ushort)(question.IsEmpty ? 0 : 1));
        question.CopyTo(response.AsSpan(12));
        return response;
    }

    private static ushort U16(ReadOnlySpan<byte> bytes, int offset)
        => BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(offset));

    private static bool IsTransientUdp(SocketException error)
        => error.SocketErrorCode is SocketError.MessageSize or SocketError.NetworkUnreachable or
            SocketError.NetworkReset or SocketError.ConnectionReset or
            SocketError.ConnectionRefused or SocketError.HostUnreachable;

    public ValueTask DisposeAsync()
    {
        // Every call returns the same shutdown task, and setting it under the lock is what makes a
        // later Start fail.
        lock (lifecycle) return new(disposing ??= DisposeCoreAsync());
    }

    private async Task DisposeCoreAsync()
    {
        lifetime.Cancel();
        tcp?.Stop(); udp?.Dispose();
        // The listed shutdown errors from the loops are ignored, and in every case the finally
        // closes each tracked TCP client, waits for its handler and resets Port to 0.
        try { await Task.WhenAll(new[] { accepting, receiving }.OfType<Task>()).ConfigureAwait(false); }
        catch (Exception error) when (error is IOException or SocketException or
            OperationCanceledException or ObjectDisposedException) { return; }
        finally
        {
            // The accept loop has ended by now, so no connection is added after this snapshot.
            var snapshot = clients.ToArray();
            foreach (var value in snapshot) value.Key.Dispose();
            await Task.WhenAll(snapshot.Select(value => value.Value.Task)).ConfigureAwait(false);
            Volatile.Write(ref boundPort, 0);
            lifetime.Dispose();
        }
    }
}
