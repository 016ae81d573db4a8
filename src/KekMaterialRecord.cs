/*
 * Row holding a WrappedKek byte blob for a scope, key id and version, together with its WrapNonce,
 * WrapTag, MasterEpoch and creation time; the byte fields default to empty arrays.
 */
using System;

namespace TorroZo.PayloadKeyBoundary;

internal sealed class KekMaterialRecord
{
    public string Id { get; set; } = string.Empty;
    public string ScopeKey { get; set; } = string.Empty;
    public string KeyId { get; set; } = string.Empty;
    public long KeyVersion { get; set; }
    public int MasterEpoch { get; set; }
    public byte[] WrapNonce { get; set; } = Array.Empty<byte>();
    public byte[] WrapTag { get; set; } = Array.Empty<byte>();
    public byte[] WrappedKek { get; set; } = Array.Empty<byte>();
    public DateTimeOffset CreatedAtUtc { get; set; }
}
