using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Valledor.Connect.Core;

public static class ProtectedStateFile
{
    /// <summary>
    /// Creates a new state file that fails if the path already exists, with no sharing and
    /// write-through, readable only by its owner or administrators.
    /// </summary>
    public static FileStream CreateNew(string path)
    {
        if (OperatingSystem.IsWindows()) return CreateWindows(path);
#if NETFRAMEWORK
        return Net48Compatibility.CreateOwnerOnly(path);
#else
        return new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None,
            Options = FileOptions.WriteThrough,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
        });
#endif
    }

    [SupportedOSPlatform("windows")]
    private static FileStream CreateWindows(string path)
    {
        var security = new FileSecurity();
        // Inherited rules are removed, so only Administrators and LocalSystem get access, with
        // Administrators as owner.
        security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        WellKnownSidType[] sids = [WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid];
        foreach (var sid in sids)
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl, AccessControlType.Allow));
        var info = new FileInfo(path);
        // The ACL is applied as the file is created, so it never exists with wider permissions.
        return info.Create(FileMode.CreateNew, FileSystemRights.FullControl,
            FileShare.None, 4096, FileOptions.WriteThrough, security);
    }
}
