/*
 * Declares asynchronous name routing operations that check readiness, apply, verify ownership and
 * recover, with an optional expected owner ID. It also exposes an ownership ID, a journal path,
 * and whether a journal or the hosts file is used.
 */
namespace Valledor.Connect.Core;

public interface INameRouting {
    string OwnershipId { get; }
    string JournalPath { get; }
    bool HasJournal { get; }
    bool UsesHosts { get; }
    Task CheckReadyAsync(CancellationToken cancellationToken = default);
    Task ApplyAsync(CancellationToken cancellationToken = default);
    Task VerifyOwnershipAsync(CancellationToken cancellationToken = default);
    Task RecoverAsync(string? expectedOwnerId = null, CancellationToken cancellationToken = default);
}
