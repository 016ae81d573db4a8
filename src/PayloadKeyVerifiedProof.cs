/*
 * Checks a signed proof and exposes its fields: the body is canonical CBOR holding a 19-item
 * array, read through PkbValueReader, whose helpers reject any value of the wrong kind or size.
 * VerifyCore requires each common field to agree with the PhaseRequest and finds a trust rule in
 * the registry from the proof's own values. It then checks the rule's algorithm and window, the
 * role tied to the payload schema, the P-256 signature, the time fields and finally the payload's
 * item count from PayloadKeyProofPayload. Every failed check throws PayloadKeyDeniedException with
 * no detail. Verify demands a matching invocation binding in field 13 and in the request;
 * VerifyInitialInvocation accepts the unbound first invocation, from which DeriveInvocationBinding
 * computes a binding digest.
 */
namespace TorroZo.PayloadKeyBoundary;

public sealed record PkbPrincipal(string AuthorityNamespace, string ImmutableSubjectId)
{
    /// <summary>
    /// Recomputed on each read as the digest of the CBOR array [AuthorityNamespace,
    /// ImmutableSubjectId], so it is a fixed-size digest, not the encoding itself.
    /// </summary>
    public byte[] Canonical => PkbSignatures.Digest(PkbCanonicalCbor.EncodeArray(
        PkbCanonicalCbor.EncodeText(AuthorityNamespace), PkbCanonicalCbor.EncodeText(ImmutableSubjectId)));

    /// <summary>
    /// Accepts only a two-item array of texts that pass ValidateText, namespace first; any other
    /// shape throws a denial.
    /// </summary>
    internal static PkbPrincipal FromCanonicalInternal(PkbCanonicalCbor.Value value)
    {
        var items = PkbValueReader.Array(value, 2);
        PkbValueReader.Text(items, 0, out var authorityNamespace);
        PkbValueReader.Text(items, 1, out var immutableSubjectId);
        return new PkbPrincipal(authorityNamespace, immutableSubjectId);
    }
    /// <summary>
    /// Compares against the digest from Canonical, so the argument must already be a principal
    /// digest; passing the raw CBOR encoding never matches.
    /// </summary>
    public bool Matches(ReadOnlySpan<byte> canonicalPrincipal) => Canonical.AsSpan().SequenceEqual(canonicalPrincipal);
}
/// <summary>
/// Holds the fields of a proof that passed VerifyCore; the constructor is private, so the verify
/// methods here are the only way to get an instance.
/// </summary>
internal sealed class PayloadKeyVerifiedProof
{
    /// <summary>
    /// Body layout by index: 0 this tag, 1 kind, 2 phase, 3 issuer, 4 key id, 5 audience, 6 store
    /// id, 7 operation id, 8 phase nonce, 9 evidence id, 10 issued-at, 11 fresh-until, 12
    /// valid-until, 13 invocation binding or null, 14 action, 15 scope, 16 targets, 17 arguments
    /// digest, 18 kind-specific payload.
    /// </summary>
    internal const string ProtocolTag = "TorroZo.PKB2.CV1.1"; internal const int CommonFieldCount = 19;
    private PayloadKeyVerifiedProof(SignedProof proof, PayloadKeyProofKind kind, PayloadKeyProofPayload schema, string issuer, string keyId, string audience, string storeId, byte[] operationId, byte[] phaseNonce, byte[] evidenceId, byte[] invocationBinding, PayloadKeyAction action, PayloadKeyScope scope, PayloadKeyTargets targets, byte[] argsDigest, PayloadKeyPhase phase, PkbCanonicalCbor.Value payload, TimeSpan maxAge, TimeSpan maxClockUncertainty)
    { MaxAge = maxAge; MaxClockUncertainty = maxClockUncertainty; Proof = proof; Kind = kind; Schema = schema; Issuer = issuer; KeyId = keyId; Audience = audience; StoreId = storeId; OperationId = operationId; PhaseNonce = phaseNonce; EvidenceId = evidenceId; InvocationBinding = invocationBinding; Action = action; Scope = scope; Targets = targets; ArgsDigest = argsDigest; Phase = phase; Payload = payload; }
    public SignedProof Proof { get; }
    public PayloadKeyProofKind Kind { get; }
    public PayloadKeyProofPayload Schema { get; }
    public string Issuer { get; }
    public string KeyId { get; }
    public string Audience { get; }
    public string StoreId { get; }
    public byte[] OperationId { get; }
    public byte[] PhaseNonce { get; }
    public byte[] EvidenceId { get; }
    public byte[] InvocationBinding { get; }
    public PayloadKeyAction Action { get; }
    public PayloadKeyScope Scope { get; }
    public PayloadKeyTargets Targets { get; }
    public byte[] ArgsDigest { get; }
    public PayloadKeyPhase Phase { get; }
    public PkbCanonicalCbor.Value Payload { get; }
    /// <summary>
    /// Digest of the exact signed body bytes, recomputed on every read.
    /// </summary>
    public byte[] BodyDigest => PkbSignatures.Digest(Proof.CanonicalBody);
    /// <summary>
    /// Both limits come from the matched trust rule, not from the proof.
    /// </summary>
    internal TimeSpan MaxAge { get; }
    internal TimeSpan MaxClockUncertainty { get; }

    /// <summary>
    /// General entry point: the request must carry an invocation binding, and the proof's field 13
    /// must equal it.
    /// </summary>
    public static PayloadKeyVerifiedProof Verify(SignedProof proof, PayloadKeyProofKind expectedKind, PayloadKeyProofPayload schema, PhaseRequest request, IPayloadKeyTrustRegistry registry, DateTimeOffset now)
        => VerifyCore(proof, expectedKind, schema, request, registry, now, requireInvocationBinding: true);
    /// <summary>
    /// Only for an invocation proof in the AtomicValidation phase whose request has no binding yet;
    /// VerifyCore then also requires the proof's field 13 to be null.
    /// </summary>
    internal static PayloadKeyVerifiedProof VerifyInitialInvocation(SignedProof proof, PhaseRequest request, IPayloadKeyTrustRegistry registry, DateTimeOffset now)
    {
        if (request is null || request.Phase != PayloadKeyPhase.AtomicValidation || request.InvocationBinding is not null)
            throw new PayloadKeyDeniedException();
        return VerifyCore(proof, PayloadKeyProofKind.Invocation, PayloadKeyProofPayload.Invocation, request, registry, now, requireInvocationBinding: false);
    }
    internal byte[] DeriveInvocationBinding()
    {
        if (Kind != PayloadKeyProofKind.Invocation) throw new PayloadKeyDeniedException();
        // The invocation payload must have exactly its schema's five items. Items 0 to 3 are
        // shape-checked (32-byte id, two principals, 32-byte digest) before reuse, and item 4 is
        // left out of the binding.
        var items = PkbValueReader.Array(Payload, PayloadKeyProofPayload.Invocation.FieldCount);
        // bind the exact signed invocation body rather than semantic invocation fields
        _ = PkbValueReader.Bytes(items, 0, Protocol.IdSize); PkbValueReader.Principal(items, 1, out _); PkbValueReader.Principal(items, 2, out _); _ = PkbValueReader.Bytes(items, 3, Protocol.DigestSize);
        // The issuer text leads the array, so identical invocation fields signed by another issuer
        // give a different binding.
        return PkbSignatures.Digest(PkbCanonicalCbor.EncodeArray(PkbCanonicalCbor.EncodeText(Issuer), PkbCanonicalCbor.Encode(items[0]), PkbCanonicalCbor.Encode(items[1]), PkbCanonicalCbor.Encode(items[2]), PkbCanonicalCbor.Encode(items[3])));
    }
    /// <summary>
    /// Item 0 of the invocation payload, which must be exactly Protocol.IdSize bytes.
    /// </summary>
    internal byte[] RequireInvocationId()
    {
        if (Kind != PayloadKeyProofKind.Invocation) throw new PayloadKeyDeniedException();
        return PkbValueReader.Bytes(PkbValueReader.Array(Payload, PayloadKeyProofPayload.Invocation.FieldCount), 0, Protocol.IdSize);
    }
    private static PayloadKeyVerifiedProof VerifyCore(SignedProof proof, PayloadKeyProofKind expectedKind, PayloadKeyProofPayload schema, PhaseRequest request, IPayloadKeyTrustRegistry registry, DateTimeOffset now, bool requireInvocationBinding)
    {
        // A null registry is the one failure here reported as ArgumentNullException instead of a
        // denial.
        ArgumentNullException.ThrowIfNull(registry);
        // Empty body or signature bytes are denied before any parsing.
        if (proof.CanonicalBody.Length == 0 || proof.Signature.Length == 0) throw new PayloadKeyDeniedException();
        // The parsed body must be an array of exactly CommonFieldCount items before any field is
        // read.
        var fields = PkbValueReader.Array(PkbCanonicalCbor.Parse(proof.CanonicalBody), CommonFieldCount);
        PkbValueReader.Text(fields, 0, out var tag); if (!String.Equals(tag, ProtocolTag, StringComparison.Ordinal)) throw new PayloadKeyDeniedException();
        PkbValueReader.Text(fields, 1, out var kindText); PkbValueReader.Text(fields, 2, out var phaseText);
        // Each enum text must parse, name a defined member and equal that member's own name, so
        // numeric text such as "1" parses but fails the name comparison. The kind must also be the
        // expected one, and the phase must be the request's.
        if (!Enum.TryParse(kindText, out PayloadKeyProofKind kind) || !Enum.IsDefined(kind) || !String.Equals(kindText, kind.ToString(), StringComparison.Ordinal) || kind != expectedKind || !Enum.TryParse(phaseText, out PayloadKeyPhase phase) || !Enum.IsDefined(phase) || !String.Equals(phaseText, phase.ToString(), StringComparison.Ordinal) || phase != request.Phase) throw new PayloadKeyDeniedException();
        PkbValueReader.Text(fields, 3, out var issuer); PkbValueReader.Text(fields, 4, out var keyId); PkbValueReader.Text(fields, 5, out var audience); PkbValueReader.Text(fields, 6, out var storeId); PkbValueReader.Text(fields, 14, out var actionText);
        if (!Enum.TryParse(actionText, out PayloadKeyAction action) || !Enum.IsDefined(action) || !String.Equals(actionText, action.ToString(), StringComparison.Ordinal) || action != request.Action) throw new PayloadKeyDeniedException();
        var operationId = PkbValueReader.Bytes(fields, 7, Protocol.IdSize); var phaseNonce = PkbValueReader.Bytes(fields, 8, Protocol.IdSize); var evidenceId = PkbValueReader.Bytes(fields, 9, Protocol.IdSize);
        // Operation id and phase nonce must equal the request's byte for byte, tying the proof to
        // this one phase of this operation.
        if (!operationId.AsSpan().SequenceEqual(request.OperationId) || !phaseNonce.AsSpan().SequenceEqual(request.PhaseNonce)) throw new PayloadKeyDeniedException();
        if (!String.Equals(audience, request.Audience, StringComparison.Ordinal) || !String.Equals(storeId, request.StoreId, StringComparison.Ordinal)) throw new PayloadKeyDeniedException();
        var proofScope = PkbValueReader.Scope(fields, 15);
        if (!proofScope.Equals(request.Scope)) throw new PayloadKeyDeniedException();
        // Targets are compared by re-encoding both sides to canonical bytes, so only equal
        // canonical forms pass.
        var proofTargets = PayloadKeyTargets.FromCanonical(fields[16]);
        if (!proofTargets.ToCanonical().AsSpan().SequenceEqual(request.Targets.ToCanonical())) throw new PayloadKeyDeniedException();
        var argsDigest = PkbValueReader.Bytes(fields, 17, Protocol.DigestSize); if (!argsDigest.AsSpan().SequenceEqual(request.ArgsDigest)) throw new PayloadKeyDeniedException();
        byte[]? invocationBinding = null;
        // Field 13 is either a 32-byte digest or CBOR null; any other kind is denied.
        if (fields[13].Kind == PkbCanonicalCbor.ValueKind.ByteString) invocationBinding = PkbValueReader.Bytes(fields, 13, Protocol.DigestSize);
        else if (fields[13].Kind != PkbCanonicalCbor.ValueKind.Null) throw new PayloadKeyDeniedException();
        // Three outcomes. A request without a binding is denied when one is required or when the
        // proof carries one anyway; a request with a binding needs the proof to carry an equal
        // one.
        if (request.InvocationBinding is null) { if (requireInvocationBinding || invocationBinding is not null) throw new PayloadKeyDeniedException(); }
        else if (invocationBinding is null || !invocationBinding.AsSpan().SequenceEqual(request.InvocationBinding)) throw new PayloadKeyDeniedException();
        // The rule is looked up with values read from the proof, most of which have just been
        // matched to the request; no rule means denial.
        var rule = registry.Find(kind, issuer, keyId, audience, storeId, proofScope, action);
        if (rule is null) throw new PayloadKeyDeniedException();
        // The schema is chosen by the caller, so its role must be the role of the proof's kind: a
        // Grant proof checked with the Consumer schema compares IndependentGrantAuthority with
        // ScopeAuthorizer and is denied. Continuity and AuditAck share ExternalAuditAuthority, so
        // between those two only the item count at the end tells the schemas apart.
        if (!String.Equals(PkbSignatures.PinnedAlgorithm, rule.Algorithm, StringComparison.Ordinal) || !String.Equals(PayloadKeyIssuerRole.ForKind(kind), schema.Role, StringComparison.Ordinal)) throw new PayloadKeyDeniedException();
        // The rule's validity window is inclusive at both ends.
        if (now < rule.NotBefore || now > rule.ExpiresAt) throw new PayloadKeyDeniedException();
        // The signature covers the raw body bytes, so a change to any field, even one already
        // compared, fails here.
        VerifySignature(proof, rule.PublicKeySpki);
        VerifyTimes(fields, now, rule.MaxAge, rule.MaxClockUncertainty);
        // Only the payload's kind and item count are checked; its items are read later by
        // kind-specific code such as DeriveInvocationBinding.
        schema.ValidateStructure(fields[18]);
        return new PayloadKeyVerifiedProof(proof, kind, schema, issuer, keyId, audience, storeId, operationId, phaseNonce, evidenceId, invocationBinding, action, proofScope, proofTargets, argsDigest, phase, fields[18], rule.MaxAge, rule.MaxClockUncertainty);
    }
    /// <summary>
    /// The key must be a DER SubjectPublicKeyInfo consumed to its last byte, on curve P-256.
    /// VerifyData with SHA-256 expects the fixed-size IEEE P1363 signature (64 bytes for P-256),
    /// and any CryptographicException becomes a denial.
    /// </summary>
    private static void VerifySignature(SignedProof proof, ReadOnlyMemory<byte> publicKeySpki)
    {
        using var key = System.Security.Cryptography.ECDsa.Create();
        try { key.ImportSubjectPublicKeyInfo(publicKeySpki.Span, out var read); if (read != publicKeySpki.Length || key.ExportParameters(false).Curve.Oid.Value != System.Security.Cryptography.ECCurve.NamedCurves.nistP256.Oid.Value) throw new PayloadKeyDeniedException(); if (!key.VerifyData(proof.CanonicalBody.Span, proof.Signature.Span, System.Security.Cryptography.HashAlgorithmName.SHA256)) throw new PayloadKeyDeniedException(); }
        catch (System.Security.Cryptography.CryptographicException) { throw new PayloadKeyDeniedException(); }
    }
    /// <summary>
    /// Requires a positive maxAge and a non-negative uncertainty. Issued-at may be at most the
    /// uncertainty ahead of now; now must not be after fresh-until and must be strictly before
    /// valid-until; issued-at must not be after valid-until; and the age must be at most maxAge.
    /// With maxAge 5 minutes, uncertainty 30 seconds and now 12:00:00, issued-at 12:00:20 passes,
    /// 12:00:40 is too far ahead and 11:54:59 is too old. Fresh-until is compared only with now.
    /// </summary>
    private static void VerifyTimes(PkbCanonicalCbor.Value[] fields, DateTimeOffset now, TimeSpan maxAge, TimeSpan maxClockUncertainty)
    {
        var issuedAt = Protocol.Time(fields[10]); var freshUntil = Protocol.Time(fields[11]); var validUntil = Protocol.Time(fields[12]);
        if (maxAge <= TimeSpan.Zero || maxClockUncertainty < TimeSpan.Zero || issuedAt - now > maxClockUncertainty || now > freshUntil || now >= validUntil || issuedAt > validUntil || now - issuedAt > maxAge) throw new PayloadKeyDeniedException();
    }
    /// <summary>
    /// Reads a payload item as a millisecond timestamp for callers; no window check is made here.
    /// </summary>
    internal static DateTimeOffset RequireApprovalExpiry(PkbCanonicalCbor.Value[] payload, int index)
        => Protocol.Time(payload[index]);
}

/// <summary>
/// Sizes in bytes of identifiers and digests.
/// </summary>
internal static class Protocol
{
    internal const int IdSize = 32; internal const int DigestSize = 32;
    /// <summary>
    /// The value must be a CBOR integer counting milliseconds since the Unix epoch; one outside
    /// DateTimeOffset's range becomes a denial instead of ArgumentOutOfRangeException.
    /// </summary>
    internal static DateTimeOffset Time(PkbCanonicalCbor.Value value)
    {
        var milliseconds = PkbValueReader.Integer(value);
        try { return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds); }
        catch (ArgumentOutOfRangeException) { throw new PayloadKeyDeniedException(); }
    }
}
/// <summary>
/// Typed reads from parsed CBOR: each helper checks the kind and, where given, the length or item
/// count, and throws a denial on any mismatch.
/// </summary>
internal static class PkbValueReader
{
    internal static PkbCanonicalCbor.Value[] Array(PkbCanonicalCbor.Value value, int expectedCount) { if (value.Kind != PkbCanonicalCbor.ValueKind.Array) throw new PayloadKeyDeniedException(); var items = value.Items; if (items.Length != expectedCount) throw new PayloadKeyDeniedException(); return items; }
    internal static PkbCanonicalCbor.Value[] ArrayAny(PkbCanonicalCbor.Value value) { if (value.Kind != PkbCanonicalCbor.ValueKind.Array) throw new PayloadKeyDeniedException(); return value.Items; }
    internal static long Integer(PkbCanonicalCbor.Value value) { if (value.Kind != PkbCanonicalCbor.ValueKind.Integer) throw new PayloadKeyDeniedException(); return value.Integer; }
    /// <summary>
    /// The byte string must have exactly size bytes, so 31 or 33 bytes for a 32-byte field are both
    /// denied.
    /// </summary>
    internal static byte[] Bytes(PkbCanonicalCbor.Value[] items, int index, int size) { if (items[index].Kind != PkbCanonicalCbor.ValueKind.ByteString || items[index].Bytes.Length != size) throw new PayloadKeyDeniedException(); return items[index].Bytes; }
    internal static void Bytes(PkbCanonicalCbor.Value value, int size, out byte[] bytes)
    {
        if (value.Kind != PkbCanonicalCbor.ValueKind.ByteString || value.Bytes.Length != size)
            throw new PayloadKeyDeniedException();
        bytes = value.Bytes;
    }
    /// <summary>
    /// Besides being a text string, the value must pass ValidateText.
    /// </summary>
    internal static void Text(PkbCanonicalCbor.Value[] items, int index, out string text) { if (items[index].Kind != PkbCanonicalCbor.ValueKind.TextString) throw new PayloadKeyDeniedException(); text = items[index].Text; ValidateText(text); }
    internal static string Text(PkbCanonicalCbor.Value[] items, int index) { Text(items, index, out var text); return text; }
    internal static void Null(PkbCanonicalCbor.Value value) { if (value.Kind != PkbCanonicalCbor.ValueKind.Null) throw new PayloadKeyDeniedException(); }
    internal static byte[] Bytes(PkbCanonicalCbor.Value arrayValue, int index, int size) => Bytes(arrayValue.Items, index, size);
    internal static void Text(PkbCanonicalCbor.Value arrayValue, int index, out string text) => Text(arrayValue.Items, index, out text);
    internal static void Principal(PkbCanonicalCbor.Value arrayValue, int index, out PkbPrincipal principal)
        => principal = PkbPrincipal.FromCanonicalInternal(arrayValue.Items[index]);
    internal static void Principal(PkbCanonicalCbor.Value[] items, int index, out PkbPrincipal principal)
        => principal = PkbPrincipal.FromCanonicalInternal(items[index]);
    internal static bool Boolean(PkbCanonicalCbor.Value value)
    { if (value.Kind != PkbCanonicalCbor.ValueKind.Boolean) throw new PayloadKeyDeniedException(); return value.Boolean; }
    internal static PkbCanonicalCbor.Value[] Items(PkbCanonicalCbor.Value value, int expectedCount)
        => Array(value, expectedCount);
    internal static PayloadKeyScope Scope(PkbCanonicalCbor.Value arrayValue, int index)
        => Scope(arrayValue.Items, index);
    /// <summary>
    /// Five texts in the order tenant, application, namespace, mode, region, matching
    /// PayloadKeyScope's constructor.
    /// </summary>
    internal static PayloadKeyScope Scope(PkbCanonicalCbor.Value[] items, int index)
    { var scope = Array(items[index], 5); Text(scope, 0, out var tenant); Text(scope, 1, out var application); Text(scope, 2, out var @namespace); Text(scope, 3, out var mode); Text(scope, 4, out var region); return new PayloadKeyScope(tenant, application, @namespace, mode, region); }
    /// <summary>
    /// Three items: stream id text, a non-negative integer sequence and a 32-byte digest.
    /// </summary>
    internal static AuditAnchor Anchor(PkbCanonicalCbor.Value value) { var items = Array(value, 3); var streamId = Text(items, 0); var sequence = Integer(items[1]); Bytes(items[2], Protocol.DigestSize, out var digest); if (sequence < 0) throw new PayloadKeyDeniedException(); return new AuditAnchor(streamId, sequence, digest); }
    /// <summary>
    /// Rejects empty text, any control character, and text not in Unicode normalization form C: "e"
    /// followed by a combining acute accent is denied, while the single precomposed é passes.
    /// </summary>
    internal static void ValidateText(string text) { if (String.IsNullOrEmpty(text)) throw new PayloadKeyDeniedException(); foreach (var character in text) { if (Char.IsControl(character)) throw new PayloadKeyDeniedException(); } if (!text.IsNormalized(System.Text.NormalizationForm.FormC)) throw new PayloadKeyDeniedException(); }
    /// <summary>
    /// Writes no byte order mark and has throwOnInvalidBytes set, so malformed UTF-8 raises
    /// DecoderFallbackException. Text lets that exception propagate, while RequireTextEncoding
    /// turns it into a denial.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, true);
    internal static string Text(System.ReadOnlySpan<byte> value) => StrictUtf8.GetString(value);
    internal static string RequireTextEncoding(System.ReadOnlySpan<byte> value) { try { return StrictUtf8.GetString(value); } catch (System.Text.DecoderFallbackException) { throw new PayloadKeyDeniedException(); } }
}
/// <summary>
/// One instance per proof kind, pairing the issuer role the schema stands for with the payload's
/// required item count.
/// </summary>
internal sealed class PayloadKeyProofPayload
{
    public static readonly PayloadKeyProofPayload Invocation = new(PayloadKeyIssuerRole.InvocationAuthenticator, 5);
    public static readonly PayloadKeyProofPayload Consumer = new(PayloadKeyIssuerRole.ScopeAuthorizer, 5);
    public static readonly PayloadKeyProofPayload Grant = new(PayloadKeyIssuerRole.IndependentGrantAuthority, 9);
    public static readonly PayloadKeyProofPayload Delegation = new(PayloadKeyIssuerRole.DelegationAuthority, 7);
    public static readonly PayloadKeyProofPayload CurrentStatus = new(PayloadKeyIssuerRole.OrderedStatusAuthority, 4);
    public static readonly PayloadKeyProofPayload Checkpoint = new(PayloadKeyIssuerRole.IndependentCheckpointAuthority, 5);
    public static readonly PayloadKeyProofPayload WriterFence = new(PayloadKeyIssuerRole.WriterAuthority, 7);
    public static readonly PayloadKeyProofPayload Deletion = new(PayloadKeyIssuerRole.AuthoritativeEnvelopeStore, 5);
    public static readonly PayloadKeyProofPayload Continuity = new(PayloadKeyIssuerRole.ExternalAuditAuthority, 3);
    public static readonly PayloadKeyProofPayload AuditAck = new(PayloadKeyIssuerRole.ExternalAuditAuthority, 8);
    public static readonly PayloadKeyProofPayload OrderedReceipt = new(PayloadKeyIssuerRole.ResourceAuthority, 11);
    public static readonly PayloadKeyProofPayload ReleaseDecision = new(PayloadKeyIssuerRole.ResourceAuthority, 10);
    public static readonly PayloadKeyProofPayload RecoveryDecision = new(PayloadKeyIssuerRole.RecoveryAuthority, 9);
    private PayloadKeyProofPayload(string role, int fieldCount) { Role = role; FieldCount = fieldCount; }
    public string Role { get; }
    public int FieldCount { get; }
    /// <summary>
    /// Any value outside the named kinds, such as a cast integer, is denied.
    /// </summary>
    internal static PayloadKeyProofPayload For(PayloadKeyProofKind kind) => kind switch
    {
        PayloadKeyProofKind.Invocation => Invocation,
        PayloadKeyProofKind.Consumer => Consumer,
        PayloadKeyProofKind.Grant => Grant,
        PayloadKeyProofKind.Delegation => Delegation,
        PayloadKeyProofKind.CurrentStatus => CurrentStatus,
        PayloadKeyProofKind.Checkpoint => Checkpoint,
        PayloadKeyProofKind.WriterFence => WriterFence,
        PayloadKeyProofKind.Deletion => Deletion,
        PayloadKeyProofKind.Continuity => Continuity,
        PayloadKeyProofKind.AuditAck => AuditAck,
        PayloadKeyProofKind.OrderedReceipt => OrderedReceipt,
        PayloadKeyProofKind.ReleaseDecision => ReleaseDecision,
        PayloadKeyProofKind.RecoveryDecision => RecoveryDecision,
        _ => throw new PayloadKeyDeniedException()
    };
    /// <summary>
    /// Only the payload's kind and length are checked here.
    /// </summary>
    public void ValidateStructure(PkbCanonicalCbor.Value payload) { if (payload.Kind != PkbCanonicalCbor.ValueKind.Array || payload.Items.Length != FieldCount) throw new PayloadKeyDeniedException(); }
}
/// <summary>
/// Maps each proof kind to the role string VerifyCore compares with the schema's Role; Continuity
/// and AuditAck map to one role, as do OrderedReceipt and ReleaseDecision.
/// </summary>
public static class PayloadKeyIssuerRole { public const string InvocationAuthenticator = "InvocationAuthenticator"; public const string ScopeAuthorizer = "ScopeAuthorizer"; public const string IndependentGrantAuthority = "IndependentGrantAuthority"; public const string DelegationAuthority = "DelegationAuthority"; public const string OrderedStatusAuthority = "OrderedStatusAuthority"; public const string IndependentCheckpointAuthority = "IndependentCheckpointAuthority"; public const string WriterAuthority = "WriterAuthority"; public const string AuthoritativeEnvelopeStore = "AuthoritativeEnvelopeStore"; public const string ExternalAuditAuthority = "ExternalAuditAuthority"; public const string ResourceAuthority = "ResourceAuthority"; public const string RecoveryAuthority = "RecoveryAuthority"; public static string ForKind(PayloadKeyProofKind kind) => kind switch { PayloadKeyProofKind.Invocation => InvocationAuthenticator, PayloadKeyProofKind.Consumer => ScopeAuthorizer, PayloadKeyProofKind.Grant => IndependentGrantAuthority, PayloadKeyProofKind.Delegation => DelegationAuthority, PayloadKeyProofKind.CurrentStatus => OrderedStatusAuthority, PayloadKeyProofKind.Checkpoint => IndependentCheckpointAuthority, PayloadKeyProofKind.WriterFence => WriterAuthority, PayloadKeyProofKind.Deletion => AuthoritativeEnvelopeStore, PayloadKeyProofKind.Continuity => ExternalAuditAuthority, PayloadKeyProofKind.AuditAck => ExternalAuditAuthority, PayloadKeyProofKind.OrderedReceipt => ResourceAuthority, PayloadKeyProofKind.ReleaseDecision => ResourceAuthority, PayloadKeyProofKind.RecoveryDecision => RecoveryAuthority, _ => throw new PayloadKeyDeniedException() }; }
/// <summary>
/// The canonical body exactly as signed, with its signature; VerifyCore denies either one being
/// empty.
/// </summary>
public readonly record struct SignedProof(ReadOnlyMemory<byte> CanonicalBody, ReadOnlyMemory<byte> Signature);
