/*
 * Describes which payload keys a phase request targets and encodes these values as canonical CBOR
 * arrays. PayloadKeyTargets holds one of three shapes: Discovery, Absent or Exact. Each shape is
 * built through a validating factory. FromCanonical decodes by routing through those same
 * factories, so decoded values must pass the same checks as values built in code. PhaseRequest
 * checks enum values and byte lengths, then encodes its fields in a fixed order with the Targets
 * encoding nested inside. Every check shown here signals failure by throwing
 * PayloadKeyDeniedException.
 */
namespace TorroZo.PayloadKeyBoundary;

public sealed record PayloadKeyTargets
{
    /// <summary>
    /// The constructor is private, so instances come from the factories below. Fields that a kind
    /// does not use are left at zero, null or an empty array.
    /// </summary>
    private PayloadKeyTargets(PayloadKeyTargetsKind kind, long slotRevision, string? candidateKeyId,
        long candidateVersion, (string KeyId, long Version)[] exact)
    {
        Kind = kind;
        SlotRevision = slotRevision;
        CandidateKeyId = candidateKeyId;
        CandidateVersion = candidateVersion;
        Exact = exact;
    }

    public PayloadKeyTargetsKind Kind { get; }

    public long SlotRevision { get; }

    public string? CandidateKeyId { get; }

    public long CandidateVersion { get; }

    public IReadOnlyList<(string KeyId, long Version)> Exact { get; }

    /// <summary>Discovery-only shape.</summary>
    public static PayloadKeyTargets Discovery() => new(PayloadKeyTargetsKind.Discovery,
        0L, null, 0L, []);

    /// <summary>Absent-state shape.</summary>
    public static PayloadKeyTargets Absent(long slotRevision, string candidateKeyId, long candidateVersion) =>
        !(slotRevision >= 0L && !string.IsNullOrWhiteSpace(candidateKeyId) && candidateVersion > 0L)
            ? throw new PayloadKeyDeniedException()
            : new(PayloadKeyTargetsKind.Absent, slotRevision, candidateKeyId, candidateVersion, []);

    /// <summary>Exact-state shape.</summary>
    public static PayloadKeyTargets ExactTargets(params (string KeyId, long Version)[] targets) =>
        targets is not { Length: > 0 } ||
        targets.Any(t => string.IsNullOrWhiteSpace(t.KeyId) || t.Version <= 0L)
            ? throw new PayloadKeyDeniedException()
            : new(PayloadKeyTargetsKind.Exact, 0L, null, 0L, targets);

    /// <summary>Wraps a single KeyReference as Exact targets.</summary>
    public static PayloadKeyTargets For(KeyReference key) => ExactTargets((key.KeyId, key.KeyVersion));

    /// <summary>
    /// The kind name is encoded as the first element, followed by that kind's fields. For example,
    /// Absent(3, "k", 2) encodes as ["Absent", 3, "k", 2], and one exact target ("k", 1) encodes as
    /// ["Exact", [["k", 1]]]. The default arm denies kind values that are not among the three
    /// members.
    /// </summary>
    internal byte[] ToCanonical() => Kind switch
    {
        PayloadKeyTargetsKind.Discovery => PkbCanonicalCbor.EncodeArray(
            PkbCanonicalCbor.EncodeText("Discovery")),
        PayloadKeyTargetsKind.Absent => PkbCanonicalCbor.EncodeArray(
            PkbCanonicalCbor.EncodeText("Absent"),
            PkbCanonicalCbor.EncodeInteger(SlotRevision),
            PkbCanonicalCbor.EncodeText(CandidateKeyId!),
            PkbCanonicalCbor.EncodeInteger(CandidateVersion)),
        PayloadKeyTargetsKind.Exact => PkbCanonicalCbor.EncodeArray(
            PkbCanonicalCbor.EncodeText("Exact"),
            PkbCanonicalCbor.EncodeArray(Exact.Select(t => PkbCanonicalCbor.EncodeArray(
                PkbCanonicalCbor.EncodeText(t.KeyId), PkbCanonicalCbor.EncodeInteger(t.Version))).ToArray())),
        _ => throw new PayloadKeyDeniedException(),
    };

    /// <summary>
    /// Each branch uses a list pattern of fixed length. An array with extra or missing elements
    /// matches no branch and reaches the final throw.
    /// </summary>
    internal static PayloadKeyTargets FromCanonical(PkbCanonicalCbor.Value value)
    {
        if (value.Kind != PkbCanonicalCbor.ValueKind.Array) { throw new PayloadKeyDeniedException(); }

        var items = value.Items;
        // Discovery matches only a one-element array whose single element is the text "Discovery".
        if (items is [{ Kind: PkbCanonicalCbor.ValueKind.TextString, Text: "Discovery" }])
        {
            return Discovery();
        }

        // Slot revision and candidate version must be CBOR integers; Absent then rejects a negative
        // revision, a version below 1 and a blank key id.
        if (items is
            [
                { Kind: PkbCanonicalCbor.ValueKind.TextString, Text: "Absent" },
                { Kind: PkbCanonicalCbor.ValueKind.Integer } slotRevisionValue,
                { Kind: PkbCanonicalCbor.ValueKind.TextString } candidateKeyIdValue,
                { Kind: PkbCanonicalCbor.ValueKind.Integer } candidateVersionValue,
            ])
        {
            // Absent validates the values itself. For example, ["Absent", -1, "k", 2] has the
            // right shape but is denied there.
            return Absent(slotRevisionValue.Integer, candidateKeyIdValue.Text,
                candidateVersionValue.Integer);
        }

        if (items is
            [
                { Kind: PkbCanonicalCbor.ValueKind.TextString, Text: "Exact" },
                { Kind: PkbCanonicalCbor.ValueKind.Array } targetArray,
            ])
        {
            var children = targetArray.Items;
            // An empty target list is denied before allocation. ExactTargets would also reject an
            // empty array.
            if (children.Length == 0) { throw new PayloadKeyDeniedException(); }
            var decodedTargets = new (string KeyId, long Version)[children.Length];
            for (var i = 0; i < children.Length; i++)
            {
                var child = children[i].Items;
                // Each target must be a two-element array of key id text and an integer version;
                // anything else, including extra elements, is denied.
                if (children[i].Kind != PkbCanonicalCbor.ValueKind.Array || child.Length != 2 ||
                    child[0].Kind != PkbCanonicalCbor.ValueKind.TextString ||
                    child[1].Kind != PkbCanonicalCbor.ValueKind.Integer)
                {
                    throw new PayloadKeyDeniedException();
                }

                // Text is non-null here because the element's kind was checked as TextString just
                // above.
                decodedTargets[i] = (child[0].Text!, child[1].Integer);
            }

            // ExactTargets checks values that passed the shape test. For example, ["Exact", [["k",
            // 0]]] is denied for its zero version, and a blank key id is denied as well.
            return ExactTargets(decodedTargets);
        }

        throw new PayloadKeyDeniedException();
    }
}

/// <summary>
/// These are the inputs to one protocol phase. ToCanonical turns them into a thirteen-element
/// array.
/// </summary>
public sealed record PhaseRequest(PayloadKeyPhase Phase, string Audience, string StoreId,
    byte[] OperationId, byte[] PhaseNonce, byte[]? InvocationBinding, PayloadKeyAction Action,
    PayloadKeyScope Scope, PayloadKeyTargets Targets, byte[] ArgsDigest, byte[]? PendingId,
    long? StateRevision, byte[]? ExpectedDigest)
{
    internal byte[] ToCanonical()
    {
        // Phase and Action are encoded by name through ToString. IsDefined rejects numeric casts
        // outside the declared members, which would otherwise encode as digit strings.
        if (!Enum.IsDefined(Phase)) { throw new PayloadKeyDeniedException(); }
        if (!Enum.IsDefined(Action)) { throw new PayloadKeyDeniedException(); }
        // A null OperationId, PhaseNonce or ArgsDigest makes the null-conditional comparison true,
        // so it is denied. InvocationBinding may be null only in the Discover phase and otherwise
        // must be digest-sized. The optional ids and digests may be null but, when present, must
        // have exact sizes. A negative StateRevision is rejected.
        if (Scope is null || Targets is null || OperationId?.Length != Protocol.IdSize || PhaseNonce?.Length != Protocol.IdSize ||
            ArgsDigest?.Length != Protocol.DigestSize || StateRevision is < 0L ||
            (InvocationBinding is null ? Phase != PayloadKeyPhase.Discover : InvocationBinding.Length != Protocol.DigestSize) ||
            PendingId is not null && PendingId.Length != Protocol.IdSize ||
            ExpectedDigest is not null && ExpectedDigest.Length != Protocol.DigestSize)
        {
            throw new PayloadKeyDeniedException();
        }

        // Absent optional fields are encoded as CBOR null in their slot rather than omitted. This
        // keeps every field at a fixed position in the array.
        return PkbCanonicalCbor.EncodeArray(
            PkbCanonicalCbor.EncodeText(Phase.ToString()),
            PkbCanonicalCbor.EncodeText(Audience),
            PkbCanonicalCbor.EncodeText(StoreId),
            PkbCanonicalCbor.EncodeBytes(OperationId),
            PkbCanonicalCbor.EncodeBytes(PhaseNonce),
            InvocationBinding is null ? PkbCanonicalCbor.EncodeNull() :
            PkbCanonicalCbor.EncodeBytes(InvocationBinding),
            PkbCanonicalCbor.EncodeText(Action.ToString()),
            PkbCanonicalCbor.EncodeArray(
                PkbCanonicalCbor.EncodeText(Scope.TenantId),
                PkbCanonicalCbor.EncodeText(Scope.ApplicationId),
                PkbCanonicalCbor.EncodeText(Scope.Namespace),
                PkbCanonicalCbor.EncodeText(Scope.Mode),
                PkbCanonicalCbor.EncodeText(Scope.PhysicalRegion)),
            Targets.ToCanonical(),
            PkbCanonicalCbor.EncodeBytes(ArgsDigest),
            PendingId is null ? PkbCanonicalCbor.EncodeNull() : PkbCanonicalCbor.EncodeBytes(PendingId),
            StateRevision is { } revision ? PkbCanonicalCbor.EncodeInteger(revision) :
            PkbCanonicalCbor.EncodeNull(),
            ExpectedDigest is null ? PkbCanonicalCbor.EncodeNull() :
            PkbCanonicalCbor.EncodeBytes(ExpectedDigest));
    }
}

/// <summary>
/// A plain positional record. Nothing in this record validates the stream id, the sequence or the
/// hash length.
/// </summary>
public sealed record AuditAnchor(string StreamId, long Sequence, byte[] EntryHash);
