/*
 * Keeps configured trust entries and finds the rule for a proof kind, issuer, key id, audience,
 * store, scope and action. It also builds a command digest from its tag, request, expected journal
 * revision, signed proofs and arguments. A lookup with a missing identifier or scope throws
 * instead of returning null. Proofs in a digest must be in strictly ascending ordinal order of
 * kind name.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace TorroZo.PayloadKeyBoundary;

public sealed record TrustRule(
    string Algorithm,
    ReadOnlyMemory<byte> PublicKeySpki,
    DateTimeOffset NotBefore,
    DateTimeOffset ExpiresAt,
    TimeSpan MaxAge,
    TimeSpan MaxClockUncertainty);

public sealed record PayloadKeyTrustEntry(
    PayloadKeyProofKind Kind,
    string Issuer,
    string KeyId,
    TrustRule Rule,
    string Audience,
    string StoreId,
    IReadOnlyCollection<PayloadKeyScope> AuthorizedScopes,
    IReadOnlyCollection<PayloadKeyAction> AllowedActions);

public sealed class ConfiguredPayloadKeyTrustRegistry : IPayloadKeyTrustRegistry
{
    private readonly ImmutableArray<PayloadKeyTrustEntry> _entries;

    public ConfiguredPayloadKeyTrustRegistry(IEnumerable<PayloadKeyTrustEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // ToArray copies the caller's sequence, so later changes to it don't reach the registry,
        // and AsImmutableArray wraps that private array without a second copy.
        _entries = ImmutableCollectionsMarshal.AsImmutableArray(entries.ToArray());
    }

    /// <summary>
    /// With no entries, every well-formed query falls through the loop and gets null.
    /// </summary>
    public static ConfiguredPayloadKeyTrustRegistry Empty { get; } = new([]);

    public TrustRule? Find(
        PayloadKeyProofKind kind,
        string issuer,
        string keyId,
        string audience,
        string storeId,
        PayloadKeyScope scope,
        PayloadKeyAction action)
    {
        if (string.IsNullOrEmpty(issuer) ||
            string.IsNullOrEmpty(keyId) ||
            string.IsNullOrEmpty(audience) ||
            string.IsNullOrEmpty(storeId) ||
            scope is null)
            throw new PayloadKeyDeniedException();

        // Entries are tried in configured order and the first one matching all seven criteria
        // wins. The string checks are ordinal and case-sensitive, so "Key1" does not match "key1".
        foreach (var entry in _entries)
        {
            var selected = entry.Kind == kind &&
                string.Equals(entry.Issuer, issuer, StringComparison.Ordinal) &&
                string.Equals(entry.KeyId, keyId, StringComparison.Ordinal) &&
                string.Equals(entry.Audience, audience, StringComparison.Ordinal) &&
                string.Equals(entry.StoreId, storeId, StringComparison.Ordinal) &&
                entry.AuthorizedScopes.Contains(scope) &&
                entry.AllowedActions.Contains(action);
            if (selected) return entry.Rule;
        }

        return null;
    }
}

public sealed record ContextProofs(
    SignedProof Consumer,
    SignedProof? Grant,
    SignedProof? Delegation);

public sealed record OrderedCommand(
    PayloadKeyCommandTag Tag,
    PhaseRequest Request,
    long? ExpectedJournalRevision,
    IReadOnlyList<SignedProof> Proofs,
    IReadOnlyList<byte[]> Arguments)
{
    internal byte[] ComputeDigest()
    {
        // The pattern `is < 0` is false for null, so an absent revision passes and is encoded as
        // CBOR null. A revision of -1 is denied.
        if (!Enum.IsDefined(Tag) ||
            Request is null ||
            ExpectedJournalRevision is < 0 ||
            Proofs is null ||
            Arguments is null)
            throw new PayloadKeyDeniedException();
        var aggregateProofs = new List<byte[]>();
        // Comparing each kind name with the previous one, and denying anything equal or smaller,
        // rejects duplicates and out-of-order proofs. For example, "A" then "B" passes, while "B"
        // then "A", or "A" twice, throws.
        string? previous = null;
        foreach (var proof in Proofs)
        {
            var body = proof.CanonicalBody.ToArray();
            var values = PkbValueReader.Array(PkbCanonicalCbor.Parse(body), PayloadKeyVerifiedProof.CommonFieldCount);
            var kindName = PkbValueReader.Text(values, 1);
            // The round-trip check against ToString rejects numeric spellings such as "1" that
            // TryParse would accept, so only the exact declared name passes.
            if (PkbValueReader.Text(values, 0) != PayloadKeyVerifiedProof.ProtocolTag ||
                !Enum.TryParse<PayloadKeyProofKind>(kindName, out var proofKind) ||
                !Enum.IsDefined(proofKind) ||
                kindName != proofKind.ToString() ||
                proof.Signature.IsEmpty ||
                (previous is not null && string.CompareOrdinal(previous, kindName) >= 0))
                throw new PayloadKeyDeniedException();
            previous = kindName;
            // Each proof contributes a two-element array of its body bytes and its signature
            // bytes.
            aggregateProofs.Add(PkbCanonicalCbor.EncodeArray(
                PkbCanonicalCbor.EncodeBytes(body),
                PkbCanonicalCbor.EncodeBytes(proof.Signature.Span)));
        }
        // Each argument is parsed and re-encoded before hashing, and a null argument is denied.
        var encodedArguments = Arguments.Select(static argument =>
            argument is null
                ? throw new PayloadKeyDeniedException()
                : PkbCanonicalCbor.Encode(
                    PkbCanonicalCbor.Parse(argument))).ToArray();
        var document = PkbCanonicalCbor.Parse(
            PkbCanonicalCbor.EncodeArray(
                PkbCanonicalCbor.EncodeText(Tag.ToString()),
                Request.ToCanonical(),
                ExpectedJournalRevision.HasValue
                    ? PkbCanonicalCbor.EncodeInteger(ExpectedJournalRevision.Value)
                    : PkbCanonicalCbor.EncodeNull(),
                PkbCanonicalCbor.EncodeArray(aggregateProofs.ToArray()),
                PkbCanonicalCbor.EncodeArray(encodedArguments)));
        PkbValueReader.Array(document, 5);
        return PkbSignatures.Digest(PkbCanonicalCbor.Encode(document));
    }
}
