/*
 * Declares the asynchronous contract of a payload-key boundary, disposed through IAsyncDisposable.
 * It covers resolving a current key, wrapping and unwrapping a DEK, status, per-object reference
 * tracking, a two-step rewrap, revocation and restoration, and every call accepts a
 * CancellationToken.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorroZo.PayloadKeyBoundary;

public interface IPayloadKeyBoundary : IAsyncDisposable
{
    Task<KeyReference> ProvisionOrResolveCurrentAsync(
        PayloadKeyScope scope, CancellationToken ct);
    Task<WrappedDek> WrapAsync(
        PayloadKeyScope scope, KeyReference key,
        ReadOnlyMemory<byte> dek, CancellationToken ct);
    Task<ReadOnlyMemory<byte>> UnwrapAsync(
        PayloadKeyScope scope, KeyReference key,
        WrappedDek wrapped, CancellationToken ct);
    Task<KeyStatus> GetStatusAsync(
        PayloadKeyScope scope, KeyReference key, CancellationToken ct);
    Task RegisterReferenceAsync(
        PayloadKeyScope scope, KeyReference key,
        string objectRef, CancellationToken ct);
    Task ReleaseReferenceAsync(
        PayloadKeyScope scope, KeyReference key,
        string objectRef, CancellationToken ct);
    /// <summary>
    /// The returned long is the id that CompleteRewapAsync later takes with a scope, so Begin must
    /// succeed before Complete can be called for it.
    /// </summary>
    Task<long> BeginRewrapAsync(
        PayloadKeyScope scope, KeyReference source, KeyReference target,
        string objectVersion, string operationId, CancellationToken ct);
    Task CompleteRewrapAsync(
        PayloadKeyScope scope, long rewrapId, CancellationToken ct);
    Task RevokeAsync(
        PayloadKeyScope scope, KeyReference key,
        string reason, string actorRef, CancellationToken ct);
    /// <summary>
    /// This is the only member taking no scope or key, so whatever it restores must come from the
    /// authorization.
    /// </summary>
    Task RestoreAsync(
        RestorationAuthorization authorization, CancellationToken ct);
}
