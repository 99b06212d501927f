namespace Valledor.Connect.Core;

/// <summary>
/// Disconnected is the first member, so it is the value 0 and the default of an unset field.
/// </summary>
public enum ConnectionState { Disconnected, Connecting, Connected, Degraded, Disconnecting, Error }
