/*
 * Declares the seams the boundary works through: an async-disposable audit sink that appends
 * records and verifies its chain as true or false, and an ordered resource that executes commands
 * or releases one by passing a signed decision to a callback. It also defines the key lifecycle,
 * action and command enums.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorroZo.PayloadKeyBoundary;

public delegate void GuardedReturn<in T>(SignedProof releaseDecision);

public interface IPayloadKeyAuditSink : IAsyncDisposable
{
    Task AppendAsync(PayloadKeyAuditRecord record, CancellationToken ct);
    Task<bool> VerifyChainAsync(CancellationToken ct);
}

public interface IPayloadKeyOrderedResource
{
    Task<OrderedReply> ExecuteAsync(OrderedCommand command, CancellationToken ct);
    Task ReleaseAsync<T>(
        OrderedCommand command,
        GuardedReturn<T> handoff,
        CancellationToken ct);
}

public enum KeyLifecycleState
{
    Provisioning, Active, Superseded, Retained, Revoked, Destroyed, Quarantined
}

/// <summary>Operation identifiers from PKB Section 9.9.</summary>
public enum PayloadKeyAction
{
    DiscoverCurrent,
    Provision,
    Resolve,
    Wrap,
    Unwrap,
    Status,
    Register,
    ReleaseReference,
    BeginRewrap,
    CompleteRewrap,
    Revoke,
    Restore,
    Recover,
    DiscoverRewrap,
    DiscoverRestore,
}

/// <summary>
/// Frozen 8-command ordered contract from PKB Section 9.13.1 / Appendix B.
/// </summary>
public enum PayloadKeyCommandTag
{
    /// <summary>
    /// The values 0 to 7 are explicit, so reordering members leaves each tag's integer unchanged,
    /// but editing a value changes it.
    /// </summary>
    Discover = 0,
    Reserve = 1,
    Read = 2,
    Commit = 3,
    RecordAck = 4,
    Release = 5,
    FenceForRecovery = 6,
    FinishRecovery = 7,
}
