/*
 * Declares four enumerations for phases, target kinds, proof kinds and domain outcomes, each
 * member pinned to an explicit integer starting at zero.
 */
namespace TorroZo.PayloadKeyBoundary;

public enum PayloadKeyPhase
{
    /// <summary>
    /// An unassigned PayloadKeyPhase defaults to 0, which reads as Discover.
    /// </summary>
    Discover = 0,
    Admit = 1,
    Read = 2,
    Commit = 3,
    Audit = 4,
    Release = 5,
    Recover = 6,
    AtomicValidation = 7
}

public enum PayloadKeyTargetsKind
{
    /// <summary>
    /// An unassigned PayloadKeyTargetsKind defaults to 0, which reads as Discovery.
    /// </summary>
    Discovery = 0,
    Absent = 1,
    Exact = 2
}

public enum PayloadKeyProofKind
{
    Invocation = 0,
    Consumer = 1,
    Grant = 2,
    Delegation = 3,
    CurrentStatus = 4,
    Checkpoint = 5,
    WriterFence = 6,
    Deletion = 7,
    Continuity = 8,
    AuditAck = 9,
    OrderedReceipt = 10,
    ReleaseDecision = 11,
    RecoveryDecision = 12
}

public enum PayloadKeyDomainOutcome
{
    Prepared = 0,
    ReadAccepted = 1,
    Committed = 2,
    NotApplied = 3,
    Acked = 4,
    Closed = 5,
    RecoveryFenced = 6,
    ReconciledClosed = 7
}
