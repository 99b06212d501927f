#if NETFRAMEWORK
// net48 only: the members that Polyfill leaves missing, under the names the code calls.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace System.Runtime.CompilerServices
{
    [Microsoft.CodeAnalysis.Embedded]
    internal static class RuntimeHelpers
    {
        /// <summary>Backs the array range operator, e.g. <c>buffer[..end]</c>.</summary>
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}

namespace System.Net.Security
{
    [Microsoft.CodeAnalysis.Embedded]
    internal sealed class SslClientAuthenticationOptions
    {
        public string? TargetHost { get; set; }
        public SslProtocols EnabledSslProtocols { get; set; }
        public X509RevocationMode CertificateRevocationCheckMode { get; set; }
    }
}

namespace Valledor.Connect.Core
{
    internal static class Net48Compatibility
    {
        extension(Task task)
        {
            public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
        }

        /// <summary>
        /// Polyfill's ReadAsync checks the token only before the read starts, and a socket read on
        /// net48 never sees it. This one also ends the wait when the token is cancelled; the
        /// abandoned read fails once its owner disposes the stream, as every caller does after
        /// cancellation.
        /// </summary>
        public static ValueTask<int> ReadAsync(this Stream stream, Memory<byte> buffer, CancellationToken cancellationToken)
        {
            if (!MemoryMarshal.TryGetArray<byte>(buffer, out var segment)) throw new ArgumentException(null, nameof(buffer));
            var read = stream.ReadAsync(segment.Array!, segment.Offset, segment.Count, cancellationToken);
            if (!cancellationToken.CanBeCanceled || read.IsCompleted) return new(read);
            _ = read.ContinueWith(static task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
            return new(read.WaitAsync(cancellationToken));
        }

        /// <summary>Cancellation stops the listener, which ends the pending accept.</summary>
        public static async Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (cancellationToken.Register(listener.Stop))
            {
                try { return await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception error) when (cancellationToken.IsCancellationRequested &&
                    error is SocketException or ObjectDisposedException or InvalidOperationException)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }
        }

        /// <summary>
        /// A plain ReceiveFrom (Mono lacks ReceiveMessageFrom). It cannot be cancelled on net48; a
        /// cancelled token turns the failure of a closed socket into cancellation.
        /// </summary>
        public static async Task<SocketReceiveMessageFromResult> ReceiveMessageFromAsync(this Socket socket, Memory<byte> buffer,
            SocketFlags flags, EndPoint remote, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!MemoryMarshal.TryGetArray<byte>(buffer, out var segment)) throw new ArgumentException(null, nameof(buffer));
            try
            {
                return await Task.Factory.FromAsync(
                    (callback, state) => socket.BeginReceiveFrom(segment.Array!, segment.Offset, segment.Count, flags, ref remote, callback, state),
                    result => new SocketReceiveMessageFromResult { ReceivedBytes = socket.EndReceiveFrom(result, ref remote), RemoteEndPoint = remote }, null).ConfigureAwait(false);
            }
            catch (Exception error) when (cancellationToken.IsCancellationRequested && error is SocketException or ObjectDisposedException)
            {
                throw new OperationCanceledException(cancellationToken);
            }
        }

        public static async Task AuthenticateAsClientAsync(this SslStream stream, SslClientAuthenticationOptions options,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (cancellationToken.Register(stream.Dispose))
            {
                try
                {
                    await stream.AuthenticateAsClientAsync(options.TargetHost, null, options.EnabledSslProtocols,
                        options.CertificateRevocationCheckMode != X509RevocationMode.NoCheck).ConfigureAwait(false);
                }
                catch (Exception error) when (cancellationToken.IsCancellationRequested && error is IOException or ObjectDisposedException)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }
        }

        public static FileStream Create(this FileInfo info, FileMode mode, FileSystemRights rights, FileShare share,
            int bufferSize, FileOptions options, FileSecurity security) =>
            new(info.FullName, mode, rights, share, bufferSize, options, security);

        /// <summary>
        /// Stands for the FileStreamOptions open with UnixCreateMode: a new file, readable and
        /// writable by its owner only.
        /// </summary>
        internal static FileStream CreateOwnerOnly(string path)
        {
            var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
            if (!OperatingSystem.IsWindows()) chmod(path, 0x180);
            return stream;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, int mode);
    }
}
#endif
