/*
 * Admission checks for payload-key requests: each check validates its own arguments, then runs the
 * shared Verify step, then compares the verified proof's payload fields with the request and the
 * caller's expected values. Any failed check throws PayloadKeyDeniedException, so a call that
 * returns has passed every comparison. VerifyConsumerBinding needs two proofs, and the consumer
 * proof must point back at the invocation proof's body digest. PayloadKeyAdmission holds the
 * verified proofs together with the revisions and digests taken from them, reads the actor and
 * workload principals back out of the payloads, and lists the proofs in a fixed order.
 */
namespace TorroZo.PayloadKeyBoundary;

internal static class PayloadKeyAdmissionChecks
{
    internal static void VerifyConsumerBinding(
        SignedProof invocationProof, SignedProof consumerProof, PhaseRequest request,
        IPayloadKeyTrustRegistry registry, DateTimeOffset now)
    {
        // Invocation fields are read by position: 0 is an id-sized capability, 1 the workload and
        // 2 the operation, both principals, and 3 a digest-sized value that is not kept here.
        var invocation = Verify(invocationProof, PayloadKeyProofKind.Invocation, PayloadKeyProofPayload.Invocation, request, registry, now);
        var invocationFields = invocation.Payload.Items;
        var capability = PkbValueReader.Bytes(invocationFields, 0, Protocol.IdSize);
        PkbValueReader.Principal(invocationFields, 1, out var workload);
        PkbValueReader.Principal(invocationFields, 2, out var operation);
        PkbValueReader.Bytes(invocationFields, 3, Protocol.DigestSize);
        // The binding hashes the issuer and fields 0 to 3 in canonical CBOR, so it must equal
        // request.InvocationBinding byte for byte. Field 4 is not hashed and is checked only as a
        // time below.
        var hash = PkbSignatures.Digest(PkbCanonicalCbor.EncodeArray(
            PkbCanonicalCbor.EncodeText(invocation.Issuer), PkbCanonicalCbor.Encode(invocationFields[0]),
            PkbCanonicalCbor.Encode(invocationFields[1]), PkbCanonicalCbor.Encode(invocationFields[2]),
            PkbCanonicalCbor.Encode(invocationFields[3])));
        // Field 4 must lie strictly after now, so a time equal to now is denied.
        if (Protocol.Time(invocationFields[4]) <= now || !hash.SequenceEqual(request.InvocationBinding!))
            throw new PayloadKeyDeniedException();

        // The consumer proof must repeat the capability, workload and operation, and its field 4
        // must equal the invocation body digest. Field 3 is read as text but never compared.
        var consumer = Verify(consumerProof, PayloadKeyProofKind.Consumer, PayloadKeyProofPayload.Consumer, request, registry, now);
        var consumerFields = consumer.Payload.Items;
        PkbValueReader.Principal(consumerFields, 1, out var consumerWorkload);
        PkbValueReader.Principal(consumerFields, 2, out var consumerOperation);
        PkbValueReader.Text(consumerFields, 3);
        if (!capability.SequenceEqual(PkbValueReader.Bytes(consumerFields, 0, Protocol.IdSize)) || workload != consumerWorkload ||
            operation != consumerOperation || !invocation.BodyDigest.SequenceEqual(PkbValueReader.Bytes(consumerFields, 4, Protocol.DigestSize)))
            throw new PayloadKeyDeniedException();
    }

    internal static void VerifyCheckpointSnapshot(
        SignedProof proof, PhaseRequest request, long expectedAuthorityRevision,
        IPayloadKeyTrustRegistry registry, DateTimeOffset now)
    {
        // The request is checked before any proof work: the state revision must be present and
        // non-negative, the expected digest must be digest-sized, and the authority revision must
        // not be negative.
        if (request?.StateRevision is not { } stateRevision || stateRevision < 0 ||
            request.ExpectedDigest?.Length != Protocol.DigestSize || expectedAuthorityRevision < 0)
            throw new PayloadKeyDeniedException();

        var verified = Verify(proof, PayloadKeyProofKind.Checkpoint, PayloadKeyProofPayload.Checkpoint, request, registry, now);
        var fields = verified.Payload.Items;
        var checkpointTime = Protocol.Time(fields[1]);
        // The checkpoint time must not be in the future, and the time left before MaxAge must
        // still cover MaxClockUncertainty. For example, with MaxAge 60s and a checkpoint 45s old,
        // 15s remain, so an uncertainty of 20s is denied and one of 10s passes.
        if (PkbValueReader.Integer(fields[0]) <= 0 || checkpointTime > now || now - checkpointTime > verified.MaxAge ||
            verified.MaxClockUncertainty > verified.MaxAge - (now - checkpointTime) ||
            PkbValueReader.Integer(fields[2]) != expectedAuthorityRevision || PkbValueReader.Integer(fields[3]) != stateRevision ||
            !PkbValueReader.Bytes(fields, 4, Protocol.DigestSize).SequenceEqual(request.ExpectedDigest))
            throw new PayloadKeyDeniedException();
    }

    internal static void VerifyAuditContinuity(
        SignedProof proof, PhaseRequest request, AuditAnchor expected, string expectedFloor,
        PkbPrincipal expectedAppender, IPayloadKeyTrustRegistry registry, DateTimeOffset now)
    {
        // A null anchor or appender, a negative sequence, a hash that is not digest-sized, or an
        // empty floor is denied before verification.
        if (expected is null || expected.Sequence < 0 || expected.EntryHash?.Length != Protocol.DigestSize ||
            string.IsNullOrEmpty(expectedFloor) || expectedAppender is null)
            throw new PayloadKeyDeniedException();

        var verified = Verify(proof, PayloadKeyProofKind.Continuity, PayloadKeyProofPayload.Continuity, request, registry, now);
        var fields = verified.Payload.Items;
        var anchor = PkbValueReader.Anchor(fields[0]);
        PkbValueReader.Principal(fields, 2, out var appender);
        // The anchor must match on stream, sequence and entry hash. The floor text in field 1 is
        // compared with ordinal string equality.
        if (anchor.StreamId != expected.StreamId || anchor.Sequence != expected.Sequence ||
            !anchor.EntryHash.SequenceEqual(expected.EntryHash!) ||
            PkbValueReader.Text(fields, 1) != expectedFloor || appender != expectedAppender)
            throw new PayloadKeyDeniedException();
    }

    internal static void VerifyPendingFenceBinding(
        SignedProof proof, PhaseRequest request, long expectedEpoch, long expectedAuthorityRevision,
        PkbPrincipal expectedWriter, IPayloadKeyTrustRegistry registry, DateTimeOffset now)
    {
        // The epoch must be strictly positive, while the authority revision may be zero.
        if (request?.PendingId?.Length != Protocol.IdSize || expectedEpoch <= 0 || expectedAuthorityRevision < 0 || expectedWriter is null)
            throw new PayloadKeyDeniedException();
        var verified = Verify(proof, PayloadKeyProofKind.WriterFence, PayloadKeyProofPayload.WriterFence, request, registry, now);
        var fields = verified.Payload.Items;
        PkbValueReader.Principal(fields, 0, out var writer);
        // Only fields 0, 2, 4, 5 and 6 are compared here, and the fence time in field 6 must be
        // after now.
        if (writer != expectedWriter || PkbValueReader.Integer(fields[2]) != expectedEpoch ||
            !PkbValueReader.Bytes(fields, 4, Protocol.IdSize).SequenceEqual(request.PendingId) ||
            PkbValueReader.Integer(fields[5]) != expectedAuthorityRevision || Protocol.Time(fields[6]) <= now)
            throw new PayloadKeyDeniedException();
    }

    private static PayloadKeyVerifiedProof Verify(
        SignedProof proof, PayloadKeyProofKind kind, PayloadKeyProofPayload schema,
        PhaseRequest request, IPayloadKeyTrustRegistry registry, DateTimeOffset now)
    {
        // These prerequisites are shared by every check: the request needs targets and a
        // digest-sized invocation binding, and a registry must be given.
        if (request?.Targets is null || request.InvocationBinding?.Length != Protocol.DigestSize || registry is null)
            throw new PayloadKeyDeniedException();
        return PayloadKeyVerifiedProof.Verify(
            new SignedProof(proof.CanonicalBody.ToArray(), proof.Signature.ToArray()), kind, schema, request, registry, now);
    }
}

internal sealed record PayloadKeyAdmissionInputs(
    SignedProof Invocation, ContextProofs Consumer, PayloadKeyEvidenceSet Evidence);

internal sealed record PayloadKeyEvidenceSet(
    SignedProof Status, SignedProof Checkpoint, SignedProof? WriterFence);

/// <summary>
/// PayloadKeyAdmission carries each verified proof with the values taken from them. Grant,
/// Delegation, Checkpoint and WriterFence may be absent.
/// </summary>
internal sealed record PayloadKeyAdmission(
    PayloadKeyVerifiedProof Invocation, PayloadKeyVerifiedProof Consumer, PayloadKeyVerifiedProof? Grant,
    PayloadKeyVerifiedProof? Delegation, PayloadKeyVerifiedProof Status, PayloadKeyVerifiedProof? Checkpoint,
    PayloadKeyVerifiedProof? WriterFence, byte[] InvocationBinding, long WriterFenceEpoch,
    long AuthorityRevision, long CheckpointSequence, long StateRevision, byte[] StateDigest,
    long? WriterLeaseExpiryUnixMs)
{
    internal bool HasPrivilegedGrant => Grant is not null;

    /// <summary>
    /// The actor comes from consumer field 2, the same slot VerifyConsumerBinding compares as the
    /// operation.
    /// </summary>
    internal PkbPrincipal RequireActor()
    {
        var fields = PkbValueReader.Array(Consumer.Payload, PayloadKeyProofPayload.Consumer.FieldCount);
        PkbValueReader.Principal(fields, 2, out var actor);
        return actor;
    }

    /// <summary>
    /// The workload comes from invocation field 1, matching the slot read in VerifyConsumerBinding.
    /// </summary>
    internal PkbPrincipal RequireWorkload()
    {
        var fields = PkbValueReader.Array(Invocation.Payload, PayloadKeyProofPayload.Invocation.FieldCount);
        PkbValueReader.Principal(fields, 1, out var workload);
        return workload;
    }

    /// <summary>
    /// Each get rebuilds the list and parses every canonical body again. The proofs are ordered by
    /// text field 1 of their common header using ordinal comparison, so the order does not depend
    /// on culture, and OrderBy keeps proofs with equal keys in the order they were added.
    /// </summary>
    internal IReadOnlyList<SignedProof> SortedProofs
    {
        get
        {
            var proofs = new List<SignedProof> { Invocation.Proof, Consumer.Proof };
            if (Grant is not null)
                proofs.Add(Grant.Proof);
            if (Delegation is not null)
                proofs.Add(Delegation.Proof);
            if (Status is not null)
                proofs.Add(Status.Proof);
            if (Checkpoint is not null)
                proofs.Add(Checkpoint.Proof);
            if (WriterFence is not null)
                proofs.Add(WriterFence.Proof);
            return proofs
                .OrderBy(proof =>
                {
                    var value = PkbCanonicalCbor.Parse(proof.CanonicalBody);
                    var fields = PkbValueReader.Array(value, PayloadKeyVerifiedProof.CommonFieldCount);
                    return PkbValueReader.Text(fields, 1);
                }, StringComparer.Ordinal)
                .ToArray();
        }
    }
}
