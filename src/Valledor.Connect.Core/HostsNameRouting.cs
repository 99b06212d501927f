/*
 * Exposes a HostsFileManager through INameRouting by passing each member straight to the manager,
 * with UsesHosts fixed at true.
 */
namespace Valledor.Connect.Core;

internal sealed class HostsNameRouting(HostsFileManager manager) : INameRouting
{
    public string OwnershipId => manager.OwnershipId;
    public string JournalPath => manager.JournalPath;
    public bool HasJournal => manager.HasJournal;
    public bool UsesHosts => true;

    public Task CheckReadyAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The readiness check runs synchronously: cancellation is checked once, and an access
        // problem is raised directly by ThrowIfUnavailable rather than through a faulted task.
        manager.CheckAccess().ThrowIfUnavailable();
        return Task.CompletedTask;
    }

    public Task ApplyAsync(CancellationToken cancellationToken = default)
        => manager.ApplyAsync(cancellationToken);

    public Task VerifyOwnershipAsync(CancellationToken cancellationToken = default)
        => manager.VerifyOwnershipAsync(cancellationToken);

    public Task RecoverAsync(string? expectedOwnerId = null, CancellationToken cancellationToken = default)
        => manager.RecoverAsync(expectedOwnerId, cancellationToken);
}
