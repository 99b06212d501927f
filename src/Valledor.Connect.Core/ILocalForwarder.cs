/*
 * An internal contract for a forwarder that starts synchronously and is released through
 * asynchronous disposal.
 */
namespace Valledor.Connect.Core;

internal interface ILocalForwarder : IAsyncDisposable {
    void Start();
}
