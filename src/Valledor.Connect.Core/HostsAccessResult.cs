namespace Valledor.Connect.Core;

/// <summary>
/// The outcome of a hosts file access check. Attributes and NativeErrorCode are kept for the
/// diagnostics report when the check could read them.
/// </summary>
public sealed record HostsAccessResult(HostsAccessStatus Status, string Message, FileAttributes? Attributes = null,
    int? NativeErrorCode = null)
{
    public void ThrowIfUnavailable()
    {
        if (Status != HostsAccessStatus.Ready) throw new IOException(Message);
    }
}
