/*
 * Enumerates three connection operations; Connect has value zero, so it is the enum's default.
 */
namespace Valledor.Connect;

internal enum ConnectionOperation
{
    Connect,
    Disconnect,
    Probe
}
