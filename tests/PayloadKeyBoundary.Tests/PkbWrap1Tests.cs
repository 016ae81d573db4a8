/*
 * Unit tests of the PkbWrap1 primitives without servers: wrap and unwrap of a DEK under a random
 * 32-byte KEK with AAD from BuildAad, the DEK size bounds, and labelled subkey derivation.
 */
using System.Security.Cryptography;

namespace TorroZo.PayloadKeyBoundary.Tests;

public class PkbWrap1Tests
{
    private static readonly PayloadKeyScope Scope = new("tenant-a", "billing", "invoices", "live", "eu-west");

    [Fact]
    public void WrapThenUnwrap_GivesTheDekBack_AndRefusesAnotherAadOrAChangedByte()
    {
        byte[] kek = RandomNumberGenerator.GetBytes(32);
        byte[] dek = RandomNumberGenerator.GetBytes(32);
        // The AAD covers scope, KEK id, version and operation id, so changing only the operation
        // id must make unwrap fail.
        byte[] aad = PkbWrap1.BuildAad(Scope, "kek-1", 1, "op-1");

        (byte[] ciphertext, byte[] nonce, byte[] tag) = PkbWrap1.Wrap(kek, dek, aad);

        Assert.Equal(dek, PkbWrap1.Unwrap(kek, ciphertext, nonce, tag, aad));
        byte[] otherAad = PkbWrap1.BuildAad(Scope, "kek-1", 1, "op-2");
        Assert.ThrowsAny<CryptographicException>(() => PkbWrap1.Unwrap(kek, ciphertext, nonce, tag, otherAad));
        // At this level a failed tag check surfaces as CryptographicException, not as a denial.
        ciphertext[0] ^= 0x01;
        Assert.ThrowsAny<CryptographicException>(() => PkbWrap1.Unwrap(kek, ciphertext, nonce, tag, aad));
    }

    /// <summary>
    /// 15 and 129 lie just outside the accepted 16 to 128 bytes.
    /// </summary>
    [Theory]
    [InlineData(15)]
    [InlineData(129)]
    public void Wrap_DeniesADekOutside16To128Bytes(int size)
    {
        byte[] aad = PkbWrap1.BuildAad(Scope, "kek-1", 1, "op-1");
        Assert.Throws<PayloadKeyDeniedException>(
            () => PkbWrap1.Wrap(RandomNumberGenerator.GetBytes(32), new byte[size], aad));
    }

    [Fact]
    public void DeriveSubkey_RefusesAShortSecret_AndGivesEachLabelItsOwnKey()
    {
        // A 31-byte secret is one byte under 32 and fails as initialization.
        Assert.Throws<PayloadKeyInitializationException>(
            () => PkbWrap1.DeriveSubkey(new byte[31], PkbWrap1.KekDerivationLabel));

        byte[] secret = RandomNumberGenerator.GetBytes(32);
        byte[] kekKey = PkbWrap1.DeriveSubkey(secret, PkbWrap1.KekDerivationLabel);
        byte[] integrityKey = PkbWrap1.DeriveSubkey(secret, PkbWrap1.IntegrityDerivationLabel);
        Assert.Equal(32, kekKey.Length);
        // Distinct labels give distinct keys, and repeating a label gives the same key.
        Assert.NotEqual(kekKey, integrityKey);
        Assert.Equal(kekKey, PkbWrap1.DeriveSubkey(secret, PkbWrap1.KekDerivationLabel));
    }
}
