/*
 * Declares cancellable asynchronous operations that flush a DNS cache and verify it.
 */
namespace Valledor.Connect.Core;

public interface IDnsCache {
    Task FlushAsync(CancellationToken cancellationToken);
    Task VerifyAsync(CancellationToken cancellationToken);
}
