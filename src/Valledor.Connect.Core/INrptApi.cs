/*
 * Declares asynchronous NRPT access that snapshots the rules, adds a rule from a request and
 * returns it, and removes an expected rule.
 */
namespace Valledor.Connect.Core;

public interface INrptApi {
    Task<NrptSnapshot> SnapshotAsync(CancellationToken cancellationToken = default);
    Task<NrptRule> AddAsync(NrptRuleRequest request, CancellationToken cancellationToken = default);
    Task RemoveAsync(NrptRule expected, CancellationToken cancellationToken = default);
}
