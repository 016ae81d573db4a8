/*
 * Holds the pinned ES256 algorithm label and SHA-256 helpers; both Digest overloads hash the given
 * bytes and return a new 32-byte array.
 */
using System;
using System.Security.Cryptography;

namespace TorroZo.PayloadKeyBoundary;

internal static class PkbSignatures
{
    /// <summary>Pinned COSE algorithm label for PKB receipts.</summary>
    internal const string PinnedAlgorithm = "ES256";

    internal static byte[] Digest(ReadOnlySpan<byte> value) => SHA256.HashData(value);

    internal static byte[] Digest(ReadOnlyMemory<byte> value) => SHA256.HashData(value.Span);
}
