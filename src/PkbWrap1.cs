using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TorroZo.PayloadKeyBoundary;

/// <summary>
/// PKB-WRAP-1, the only permitted kek_algorithm of the v1 reference build
/// (Section 36, Rule E). AES-256-GCM authenticated wrap with a 12-byte random
/// nonce from the system CSPRNG and a 16-byte tag, over an AAD made of
/// canonical, length-prefixed scope fields (length-prefixed so delimiter
/// ambiguity cannot arise).
/// </summary>
public static class PkbWrap1
{
    /// <summary>The only kek_algorithm the v1 reference build ships (Section 36).</summary>
    public const string ProfileId = "PKB-WRAP-1";

    /// <summary>wrap_nonce length sufficient for AES-GCM (PKB Rule C-14).</summary>
    public const int NonceSizeBytes = 12;

    /// <summary>AES-GCM authentication-tag length (PKB Rule C-15).</summary>
    public const int TagSizeBytes = 16;

    /// <summary>A KEK is a full 32-byte AES-256 key.</summary>
    public const int KeySizeBytes = 32;

    /// <summary>
    /// Smallest DEK accepted for wrap and unwrap; shorter material is denied.
    /// </summary>
    public const int MinDekSizeBytes = 16;

    /// <summary>
    /// Prevents a hostile caller from wrapping unboundedly large payloads as
    /// DEK material. 128 bytes covers AES-128/192/256 with headroom.
    /// </summary>
    public const int MaxDekSizeBytes = 128;

    /// <summary>Pinned HMAC label for the KEK derivation.</summary>
    public const string KekDerivationLabel = "TorroZo-PKB-KEK-v1";

    /// <summary>Pinned HMAC label for the integrity-secret derivation.</summary>
    public const string IntegrityDerivationLabel = "TorroZo-PKB-Integrity-v1";

    // "PKB" + format version: ties the AAD to this canonical encoder, so a
    // future re-encoding can never silently verify under the same tag.
    private const byte AadMagic0 = (byte)'P';
    /// <summary>
    /// The AAD starts with four bytes, 'P' 'K' 'B' 0x01, before the profile id and scope fields.
    /// </summary>
    private const byte AadMagic1 = (byte)'K';
    private const byte AadMagic2 = (byte)'B';
    private const byte AadVersion = 0x01;

    /// <summary>
    /// Builds the wrap AAD from the canonical scope fields in length-prefixed
    /// order: tenant, application, namespace, mode, physical-region, key-id,
    /// key-version, wrap-operation-id (PKB Section 9.16 trusted inputs).
    /// </summary>
    public static byte[] BuildAad(
        PayloadKeyScope scope,
        string keyId,
        long keyVersion,
        string wrapOperationId)
    {
        ArgumentNullException.ThrowIfNull(scope);

        // Empty identifiers are denied so that every wrap is bound to a specific key and
        // operation.
        if (string.IsNullOrEmpty(keyId) || string.IsNullOrEmpty(wrapOperationId))
        {
            throw new PayloadKeyDeniedException();
        }

        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(AadMagic0);
            writer.Write(AadMagic1);
            writer.Write(AadMagic2);
            writer.Write(AadVersion);
            // The field order is fixed; changing it or adding a field changes every AAD and makes
            // existing wraps fail to unwrap.
            WriteLengthPrefixed(writer, ProfileId);
            WriteLengthPrefixed(writer, scope.TenantId);
            WriteLengthPrefixed(writer, scope.ApplicationId);
            WriteLengthPrefixed(writer, scope.Namespace);
            WriteLengthPrefixed(writer, scope.Mode);
            WriteLengthPrefixed(writer, scope.PhysicalRegion);
            WriteLengthPrefixed(writer, keyId);

            // BinaryWriter writes little-endian, so the value is reversed on little-endian hosts
            // to store keyVersion big-endian; key version 1 becomes 00 00 00 00 00 00 00 01.
            writer.Write(BitConverter.IsLittleEndian
                ? System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(keyVersion)
                : keyVersion);
            WriteLengthPrefixed(writer, wrapOperationId);
            writer.Flush();
            return stream.ToArray();
        }
    }

    private static void WriteLengthPrefixed(BinaryWriter writer, string value)
    {
        // A null value makes GetBytes throw ArgumentNullException rather than a denial.
        byte[] utf8 = Encoding.UTF8.GetBytes(value);
        if (utf8.Length > int.MaxValue / 2)
        {
            throw new PayloadKeyDeniedException();
        }

        // BinaryWriter writes little-endian, so the reversed length is big-endian.
        writer.Write(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(utf8.Length));
        writer.Write(utf8);
    }

    /// <summary>
    /// Wraps a DEK under a KEK with AES-256-GCM. The 12-byte nonce comes from
    /// the system CSPRNG (Rule C-14), or from the caller when supplied.
    /// Returns (ciphertext, nonce, tag); callers must zero the plaintext DEK
    /// copy once wrapped.
    /// </summary>
    /// <exception cref="PayloadKeyDeniedException">
    /// Invalid key, DEK size, AAD, or nonce; the exception's public reason is
    /// the generic denial (PKB Sections 9.12 and 39).
    /// </exception>
    public static (byte[] Ciphertext, byte[] Nonce, byte[] Tag) Wrap(
        ReadOnlyMemory<byte> kek,
        ReadOnlyMemory<byte> dek,
        byte[] aad,
        byte[]? nonce = null)
    {
        if (kek.Length != KeySizeBytes)
        {
            throw new PayloadKeyDeniedException();
        }

        // Bounded DEK sizes are checked before invoking AES-GCM.
        if (dek.Length < MinDekSizeBytes || dek.Length > MaxDekSizeBytes)
        {
            throw new PayloadKeyDeniedException();
        }

        // Rule C-14: an empty/missing AAD would let an existing wrap be
        // transplanted across scopes, so the AAD is validated here rather than
        // left to the underlying library's messaging.
        if (aad is null || aad.Length == 0)
        {
            throw new PayloadKeyDeniedException();
        }

        // A caller-supplied nonce is used as given; only its length is checked here, so reuse
        // under the same KEK is up to the caller.
        byte[] nonceBytes = nonce ?? RandomNumberGenerator.GetBytes(NonceSizeBytes);
        if (nonceBytes.Length != NonceSizeBytes)
        {
            throw new PayloadKeyDeniedException();
        }

        // GCM output is the same length as its input, so the ciphertext is exactly the DEK length
        // and the tag is kept apart.
        var ciphertext = new byte[dek.Length];
        var tagBytes = new byte[TagSizeBytes];
        using (var gcm = new AesGcm(kek.Span, TagSizeBytes))
        {
            gcm.Encrypt(
                nonceBytes,
                dek.Span,
                ciphertext,
                tagBytes,
                aad);
            return (ciphertext, nonceBytes, tagBytes);
        }
    }

    /// <summary>
    /// Unwraps a DEK, validating the 32-byte KEK, the 12-byte nonce, the
    /// 16-byte tag, and an explicit non-empty AAD (Rule C-14). A forged,
    /// transplanted, tampered, or wrong-AAD wrap fails AES-GCM tag
    /// verification.
    /// </summary>
    public static byte[] Unwrap(
        ReadOnlyMemory<byte> kek,
        ReadOnlyMemory<byte> ciphertext,
        ReadOnlyMemory<byte> nonce,
        ReadOnlyMemory<byte> tag,
        byte[] aad)
    {
        if (kek.Length != KeySizeBytes
            || nonce.Length != NonceSizeBytes
            || tag.Length != TagSizeBytes)
        {
            throw new PayloadKeyDeniedException();
        }

        if (aad is null || aad.Length == 0)
        {
            throw new PayloadKeyDeniedException();
        }

        // Same DEK-size bounds as Wrap, checked before invoking AES-GCM.
        if (ciphertext.Length < MinDekSizeBytes || ciphertext.Length > MaxDekSizeBytes)
        {
            throw new PayloadKeyDeniedException();
        }

        var plaintext = new byte[ciphertext.Length];
        using (var gcm = new AesGcm(kek.Span, TagSizeBytes))
        {
            // A tag or AAD mismatch throws AuthenticationTagMismatchException from AesGcm, not a
            // PayloadKeyDeniedException.
            gcm.Decrypt(
                nonce.Span,
                ciphertext.Span,
                tag.Span,
                plaintext,
                aad);
            return plaintext;
        }
    }

    /// <summary>
    /// Derives a 32-byte subkey from the master secret over HMAC-SHA256
    /// (PKB Section 9.1): an extract step keyed by the label, then one
    /// expand block.
    /// </summary>
    public static byte[] DeriveSubkey(ReadOnlyMemory<byte> masterSecret, string label)
    {
        // A master secret shorter than 32 bytes is a startup failure, not a per-request denial.
        if (masterSecret.Length < KeySizeBytes)
        {
            throw new PayloadKeyInitializationException("master secret rejected");
        }

        // Extract keyed by the label, then expand one block: 32 bytes is
        // exactly the SHA-256 output, so one HMAC block suffices.
        byte[] prk = HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(label),
            masterSecret.Span);

        var subkey = new byte[KeySizeBytes];
        using var hmac = new HMACSHA256(prk);
        // The single expand block is HMAC(prk, 0x01), with an empty info field.
        byte[] block = hmac.ComputeHash([0x01]);
        Array.Copy(block, subkey, KeySizeBytes);
        // The intermediate key is zeroed; the caller owns the returned subkey and must zero it.
        CryptographicOperations.ZeroMemory(prk);
        return subkey;
    }
}
