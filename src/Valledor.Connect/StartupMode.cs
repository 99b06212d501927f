/*
 * Enumerates seven startup modes; Application has value zero, so an unset StartupMode reads as
 * Application.
 */
namespace Valledor.Connect;

internal enum StartupMode
{
    Application,
    Recover,
    RecoverSilent,
    Watchdog,
    CheckHostsSilent,
    RegisterRecoveryTask,
    UnregisterRecoveryTask
}
