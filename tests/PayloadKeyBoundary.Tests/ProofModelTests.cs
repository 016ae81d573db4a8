/*
 * Unit tests for the proof and trust model that need no running servers. They cover trust-registry
 * lookup by proof kind, issuer, key, audience, store, scope and action, and verification of a
 * signed invocation proof against its freshness window. They also check validation and canonical
 * CBOR round-trips of target shapes, principal digest matching, and the mapping from proof kind to
 * issuer role. Shared helpers build one scope, a rule whose validity covers all time, and a trust
 * entry; tests vary these with `with` expressions.
 */
using System.Security.Cryptography;

namespace TorroZo.PayloadKeyBoundary.Tests;

public class ProofModelTests
{
    private static readonly PayloadKeyScope Scope = new("tenant-a", "billing", "invoices", "live", "eu-west");
    /// <summary>
    /// This differs from Scope only in tenant, so a lookup with it shows that one differing scope
    /// field is enough to miss an entry.
    /// </summary>
    private static readonly PayloadKeyScope OtherScope = Scope with { TenantId = "tenant-b" };

    /// <summary>
    /// Validity runs from MinValue to MaxValue so time never excludes the rule. The one-byte key is
    /// replaced with a real public key wherever a signature is actually verified.
    /// </summary>
    private static TrustRule Rule() => new("ES256", new byte[] { 1 }, DateTimeOffset.MinValue,
        DateTimeOffset.MaxValue, TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(2));

    /// <summary>
    /// Every entry built here is a Consumer entry for issuer-1/key-1, audience pkb and store
    /// store-1, covering only Scope and only the Wrap action.
    /// </summary>
    private static PayloadKeyTrustEntry Entry(TrustRule rule) => new(PayloadKeyProofKind.Consumer, "issuer-1",
        "key-1", rule, "pkb", "store-1", [Scope], [PayloadKeyAction.Wrap]);

    [Fact]
    public void TrustRegistry_FirstMatchingEntryWins_AndAScopeOrActionOutsideItGivesNull()
    {
        // Both entries match the same lookup, so Assert.Same on the first rule proves the registry
        // returns the earliest entry in list order rather than any other match.
        TrustRule first = Rule();
        var registry = new ConfiguredPayloadKeyTrustRegistry([Entry(first), Entry(Rule())]);

        Assert.Same(first, registry.Find(PayloadKeyProofKind.Consumer, "issuer-1", "key-1", "pkb", "store-1",
            Scope, PayloadKeyAction.Wrap));
        // A different tenant or a different action yields null rather than an exception, unlike
        // the missing-input cases in the next test.
        Assert.Null(registry.Find(PayloadKeyProofKind.Consumer, "issuer-1", "key-1", "pkb", "store-1",
            OtherScope, PayloadKeyAction.Wrap));
        Assert.Null(registry.Find(PayloadKeyProofKind.Consumer, "issuer-1", "key-1", "pkb", "store-1",
            Scope, PayloadKeyAction.Unwrap));
    }

    /// <summary>
    /// Each of the first four rows blanks one identifier with an empty string, and the last row
    /// passes a null scope; every row must throw rather than return null.
    /// </summary>
    [Theory]
    [InlineData("", "key-1", "pkb", "store-1", true)]
    [InlineData("issuer-1", "", "pkb", "store-1", true)]
    [InlineData("issuer-1", "key-1", "", "store-1", true)]
    [InlineData("issuer-1", "key-1", "pkb", "", true)]
    [InlineData("issuer-1", "key-1", "pkb", "store-1", false)]
    public void TrustRegistry_AMissingIdentifierOrScopeIsDenied(string issuer, string keyId, string audience,
        string storeId, bool withScope)
    {
        var registry = new ConfiguredPayloadKeyTrustRegistry([Entry(Rule())]);
        // null! only silences the nullable warning, so the registry's own null-scope check is what
        // gets exercised.
        Assert.Throws<PayloadKeyDeniedException>(() => registry.Find(PayloadKeyProofKind.Consumer, issuer, keyId,
            audience, storeId, withScope ? Scope : null!, PayloadKeyAction.Wrap));
    }

    [Fact]
    public void InvocationProof_IsAcceptedWhileFresh_AndDeniedPastItsFreshUntil()
    {
        using ECDsa signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Every time in the signed body is an offset from issuedAt, so the checks at issuedAt plus
        // 1 s and plus 45 s need no real clock.
        DateTimeOffset issuedAt = DateTimeOffset.UtcNow;
        byte[] operationId = RandomNumberGenerator.GetBytes(32), phaseNonce = RandomNumberGenerator.GetBytes(32),
            argsDigest = RandomNumberGenerator.GetBytes(32);
        // This is the request the proof must match: phase, audience, store, operation id, phase
        // nonce, action, scope, discovery targets and args digest.
        var request = new PhaseRequest(PayloadKeyPhase.AtomicValidation, "pkb", "store-1", operationId, phaseNonce, null,
            PayloadKeyAction.Wrap, Scope, PayloadKeyTargets.Discovery(), argsDigest, null, null, null);
        static byte[] Text(string text) => PkbCanonicalCbor.EncodeText(text);
        byte[] Time(TimeSpan after) => PkbCanonicalCbor.EncodeInteger((issuedAt + after).ToUnixTimeMilliseconds());
        // The three times are 0 s, 30 s and 1 min after issuedAt. Denial at 45 s, between the last
        // two, shows that the 30 s value acts as the fresh-until limit.
        byte[] body = PkbCanonicalCbor.EncodeArray(Text(PayloadKeyVerifiedProof.ProtocolTag), Text("Invocation"),
            Text("AtomicValidation"), Text("issuer-1"), Text("key-1"), Text("pkb"), Text("store-1"),
            PkbCanonicalCbor.EncodeBytes(operationId), PkbCanonicalCbor.EncodeBytes(phaseNonce),
            PkbCanonicalCbor.EncodeBytes(RandomNumberGenerator.GetBytes(32)), Time(TimeSpan.Zero),
            Time(TimeSpan.FromSeconds(30)), Time(TimeSpan.FromMinutes(1)), PkbCanonicalCbor.EncodeNull(), Text("Wrap"),
            PkbCanonicalCbor.EncodeArray(Text("tenant-a"), Text("billing"), Text("invoices"), Text("live"), Text("eu-west")),
            PayloadKeyTargets.Discovery().ToCanonical(), PkbCanonicalCbor.EncodeBytes(argsDigest),
            PkbCanonicalCbor.EncodeArray(Text("a"), Text("b"), Text("c"), Text("d"), Text("e")));
        // The signature covers the exact encoded body bytes, so changing any field after signing
        // would break verification.
        var proof = new SignedProof(body, signer.SignData(body, HashAlgorithmName.SHA256));
        // The entry gets the signer's real SPKI and kind Invocation, while the rule keeps ES256,
        // which matches this P-256 key signing with SHA-256.
        var registry = new ConfiguredPayloadKeyTrustRegistry([Entry(Rule() with
            { PublicKeySpki = signer.ExportSubjectPublicKeyInfo() }) with { Kind = PayloadKeyProofKind.Invocation }]);

        // At 1 s the proof is issued and still fresh, so verification succeeds and reports the
        // signed issuer.
        PayloadKeyVerifiedProof verified = PayloadKeyVerifiedProof.VerifyInitialInvocation(proof, request, registry,
            issuedAt.AddSeconds(1));

        Assert.Equal("issuer-1", verified.Issuer);
        // At 45 s the proof is past its 30 s mark but before the 1 min one, so the denial comes
        // from freshness.
        Assert.Throws<PayloadKeyDeniedException>(() => PayloadKeyVerifiedProof.VerifyInitialInvocation(proof, request,
            registry, issuedAt.AddSeconds(45)));
    }

    [Fact]
    public void TargetFactories_RefuseMalformedShapes()
    {
        // Each call breaks one rule in turn: a negative slot revision, a blank key id, version
        // zero, an empty exact list, a blank exact id, and a zero exact version. For refuses
        // version 0, while version 7 passes in the round-trip test.
        Assert.Throws<PayloadKeyDeniedException>(() => PayloadKeyTargets.Absent(-1, "kek-1", 1));
        Assert.Throws<PayloadKeyDeniedException>(() => PayloadKeyTargets.Absent(0, " ", 1));
        Assert.Throws<PayloadKeyDeniedException>(() => PayloadKeyTargets.Absent(0, "kek-1", 0));
        Assert.Throws<PayloadKeyDeniedException>(() => PayloadKeyTargets.ExactTargets());
        Assert.Throws<PayloadKeyDeniedException>(() => PayloadKeyTargets.ExactTargets((" ", 1)));
        Assert.Throws<PayloadKeyDeniedException>(() => PayloadKeyTargets.ExactTargets(("kek-1", 0)));
        Assert.Throws<PayloadKeyDeniedException>(
            () => PayloadKeyTargets.For(new KeyReference("kek-1", 0, PkbWrap1.ProfileId, KeyLifecycleState.Active)));
    }

    /// <summary>
    /// These names drive the switch below, and any name that is not listed falls through to the For
    /// case.
    /// </summary>
    public static TheoryData<string> Shapes => new() { "Discovery", "Absent", "Exact", "For" };

    [Theory]
    [MemberData(nameof(Shapes))]
    public void Targets_CanonicalFormDecodesBackToTheSameShape(string shape)
    {
        PayloadKeyTargets targets = shape switch
        {
            "Discovery" => PayloadKeyTargets.Discovery(),
            "Absent" => PayloadKeyTargets.Absent(0, "kek-1", 3),
            "Exact" => PayloadKeyTargets.ExactTargets(("kek-1", 1), ("kek-2", 300)),
            _ => PayloadKeyTargets.For(new KeyReference("kek-1", 7, PkbWrap1.ProfileId, KeyLifecycleState.Active)),
        };

        // The targets are encoded, parsed and decoded again, then every exposed field is compared,
        // including those a shape does not use.
        PayloadKeyTargets decoded = PayloadKeyTargets.FromCanonical(PkbCanonicalCbor.Parse(targets.ToCanonical()));

        Assert.Equal(targets.Kind, decoded.Kind);
        Assert.Equal(targets.SlotRevision, decoded.SlotRevision);
        Assert.Equal(targets.CandidateKeyId, decoded.CandidateKeyId);
        Assert.Equal(targets.CandidateVersion, decoded.CandidateVersion);
        Assert.Equal(targets.Exact, decoded.Exact);
    }

    [Fact]
    public void Targets_NonCanonicalOrNegativeBodiesAreDenied()
    {
        // This is a four-element Absent array with slot revision 0 and key id kek-1 that still
        // lacks its version.
        byte[] absentHead = [0x84, .. PkbCanonicalCbor.EncodeText("Absent"), 0x00, .. PkbCanonicalCbor.EncodeText("kek-1")];
        // It appends version 3 in a two-byte integer form where canonical CBOR requires the
        // shortest form.
        byte[] overlongInteger = [.. absentHead, 0x18, 0x03];
        // This is a valid Discovery body with one extra byte after it.
        byte[] trailingBytes = [.. PayloadKeyTargets.Discovery().ToCanonical(), 0x00];
        // This is an indefinite-length array, which canonical form forbids even when its content
        // is valid.
        byte[] indefiniteLength = [0x9F, .. PkbCanonicalCbor.EncodeText("Discovery"), 0xFF];
        // It has the same layout as a valid Absent body but with slot revision -1.
        byte[] negativeSlotRevision = [0x84, .. PkbCanonicalCbor.EncodeText("Absent"), 0x20,
            .. PkbCanonicalCbor.EncodeText("kek-1"), 0x03];

        // Either Parse or FromCanonical may throw; the test only requires that the pair of calls
        // denies the body.
        foreach (byte[] body in new[] { overlongInteger, trailingBytes, indefiniteLength, negativeSlotRevision })
        {
            Assert.Throws<PayloadKeyDeniedException>(
                () => PayloadKeyTargets.FromCanonical(PkbCanonicalCbor.Parse(body)));
        }
    }

    [Fact]
    public void Principal_MatchesItsOwnCanonicalDigestOnly()
    {
        var principal = new PkbPrincipal("spiffe://torrozo", "workload-7");
        var other = new PkbPrincipal("spiffe://torrozo", "workload-8");

        Assert.True(principal.Matches(principal.Canonical));
        // workload-8 differs from principal only in its last component and must not match
        // principal's digest.
        Assert.False(principal.Matches(other.Canonical));
    }

    /// <summary>
    /// Continuity and AuditAck map to the external audit role, while OrderedReceipt and
    /// ReleaseDecision map to the resource role.
    /// </summary>
    [Theory]
    [InlineData(PayloadKeyProofKind.Invocation, PayloadKeyIssuerRole.InvocationAuthenticator)]
    [InlineData(PayloadKeyProofKind.Continuity, PayloadKeyIssuerRole.ExternalAuditAuthority)]
    [InlineData(PayloadKeyProofKind.AuditAck, PayloadKeyIssuerRole.ExternalAuditAuthority)]
    [InlineData(PayloadKeyProofKind.OrderedReceipt, PayloadKeyIssuerRole.ResourceAuthority)]
    [InlineData(PayloadKeyProofKind.ReleaseDecision, PayloadKeyIssuerRole.ResourceAuthority)]
    public void IssuerRole_ForKind_GivesTheRoleThatKindShares(PayloadKeyProofKind kind, string role)
        => Assert.Equal(role, PayloadKeyIssuerRole.ForKind(kind));

    /// <summary>
    /// The value 99 is outside the enum's defined members, so the mapping must throw rather than
    /// return some role.
    /// </summary>
    [Fact]
    public void IssuerRole_ForAnUndefinedKind_IsDenied()
        => Assert.Throws<PayloadKeyDeniedException>(() => PayloadKeyIssuerRole.ForKind((PayloadKeyProofKind)99));
}
