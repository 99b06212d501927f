/*
 * Lists access outcomes: Ready is 0, then ReadOnly through Unavailable take the values 20 to 25.
 */
namespace Valledor.Connect.Core;

public enum HostsAccessStatus {
    Ready, ReadOnly = 20, AccessDenied, InUse, Missing, UnsafePath, Unavailable
}
