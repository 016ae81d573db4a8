/*
 * Supplies a key store and an audit sink that hold no state and refuse key work. DenyAllStore
 * answers most store operations with a task faulted by PayloadKeyDeniedException, so nothing is
 * provisioned, loaded, transitioned or referenced. Its history-chain check reports true and its
 * lifecycle search returns null. DenyAllAuditSink accepts and discards each PayloadKeyAuditRecord,
 * reports its chain as valid and has nothing to release on disposal.
 */
namespace TorroZo.PayloadKeyBoundary;

using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MongoDB.Driver;

/// <summary>
/// Keeps no fields of its own, so every call is independent and call order does not matter.
/// </summary>
internal sealed class DenyAllStore : BoundaryStoreBase
{
    public DenyAllStore(ILogger logger) : base(logger) { }
    /// <summary>
    /// Task.FromException returns an already faulted task instead of throwing, so the denial
    /// surfaces when the caller awaits the result, not at the call itself.
    /// </summary>
    public override Task PingAsync(CancellationToken ct) => Task.FromException(new PayloadKeyDeniedException());
    /// <summary>
    /// Always true, since there is no stored history to contradict.
    /// </summary>
    public override Task<bool> VerifyHistoryChainAsync(CancellationToken ct) => Task.FromResult(true);
    public override Task<(string KeyId, long KeyVersion)> ProvisionOrResolveCurrentAsync(
        PayloadKeyScope scope, DateTimeOffset nowUtc, CancellationToken ct)
        => Task.FromException<(string, long)>(new PayloadKeyDeniedException());
    public override Task<KekLifecycleRecord?> GetAuthoritativeAsync(string scopeKey, string keyId, long keyVersion, CancellationToken ct)
        => Task.FromException<KekLifecycleRecord?>(new PayloadKeyDeniedException());
    /// <summary>
    /// Unlike its neighbours this lookup does not fault; it completes with null, reporting no
    /// matching record for any filter.
    /// </summary>
    public override Task<KekLifecycleRecord?> FindLifecycleAsync(FilterDefinition<KekLifecycleRecord> filter, CancellationToken ct) =>
        Task.FromResult<KekLifecycleRecord?>(null);
    public override Task<byte[]> LoadKekAsync(string scopeKey, string keyId, long keyVersion, CancellationToken ct)
        => Task.FromException<byte[]>(new PayloadKeyDeniedException());
    public override Task TransitionAsync(string scopeKey, string keyId, long keyVersion, KeyLifecycleState fromState,
        KeyLifecycleState toState, string actorRef, string reason, DateTimeOffset nowUtc, CancellationToken ct)
        => Task.FromException(new PayloadKeyDeniedException());
    public override Task RegisterWrapNonceAsync(string nonceHex, string keyId, long keyVersion, string wrapOperationId, DateTimeOffset nowUtc, CancellationToken ct)
        => Task.FromException(new PayloadKeyDeniedException());
    public override Task<RewrapOperationRecord> BeginRewrapAsync(string scopeKey, string sourceKeyId, long sourceVersion,
        string targetKeyId, long targetVersion, string objectVersion, string operationId, CancellationToken ct)
        => Task.FromException<RewrapOperationRecord>(new PayloadKeyDeniedException());
    public override Task CompleteRewrapAsync(string scopeKey, long rewrapId, CancellationToken ct) => Task.FromException(new PayloadKeyDeniedException());
    public override Task RegisterReferenceAsync(string scopeKey, string keyId, long keyVersion, string objectRef, CancellationToken ct)
        => Task.FromException(new PayloadKeyDeniedException());
    public override Task ReleaseReferenceAsync(string scopeKey, string keyId, long keyVersion, string objectRef, CancellationToken ct)
        => Task.FromException(new PayloadKeyDeniedException());
    public override Task ConsumeRestorationGrantAsync(RestorationAuthorization authorization, string scopeKey, CancellationToken ct)
        => Task.FromException(new PayloadKeyDeniedException());
}

/// <summary>
/// Nothing is written anywhere, so VerifyChainAsync can report true without checking anything.
/// </summary>
internal sealed class DenyAllAuditSink : IPayloadKeyAuditSink, IAsyncDisposable
{
    /// <summary>
    /// Completes immediately and drops the record, including a null one.
    /// </summary>
    public Task AppendAsync(PayloadKeyAuditRecord record, CancellationToken ct) => Task.CompletedTask;
    public Task<bool> VerifyChainAsync(CancellationToken ct) => Task.FromResult(true);
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>
/// As a positional record it compares by value across all ten fields, so two audit entries are
/// equal only when every field matches.
/// </summary>
public sealed record PayloadKeyAuditRecord(
    string Operation,
    PayloadKeyScope Scope,
    string KeyId,
    long KeyVersion,
    string Result,
    string Reason,
    string ActorRef,
    string ApprovalOrChangeRef,
    string CorrelationId,
    DateTimeOffset TimestampUtc);
