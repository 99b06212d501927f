namespace Valledor.Connect.Core;

/// <summary>
/// Disconnected is the first member, so it is the value 0 and the default of an unset field.
/// Checking and Faulted are the names the program reads for Degraded and Error; Unknown comes
/// after the existing members, so no value shifts.
/// </summary>
public enum ConnectionState { Disconnected, Connecting, Connected, Degraded, Disconnecting, Error, Unknown, Checking = Degraded, Faulted = Error }
