/*
 * Public records for an ordered reply: a SignedProof receipt paired with metadata giving command
 * tag, revisions, order index, fence epoch, state digest and outcome.
 */
namespace TorroZo.PayloadKeyBoundary;

public sealed record OrderedReply(SignedProof Receipt, OrderedReceiptMetadata Metadata);

public sealed record OrderedReceiptMetadata(
    string CommandTag,
    byte[] PendingId,
    long JournalRevision,
    long OrderIndex,
    long AuthorityRevision,
    long FenceEpoch,
    long StateRevision,
    byte[] StateDigest,
    PayloadKeyDomainOutcome Outcome,
    byte[] ResultId,
    byte[] CommandDigest);
