/*
 * Enumerates three enrollment stages with values 0 to 2; Tcp, at zero, is the default.
 */
namespace Valledor.Connect;

internal enum EnrollmentStage
{
    Tcp,
    Tls,
    Response
}
