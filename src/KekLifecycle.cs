/*
 * Declares a lifecycle record keyed by scope, key id and version, with ProfileId, State, nonce,
 * tag and sealed payload byte fields, plus a LifecyclePayload record of state, key version,
 * creation time and an optional retention time.
 */
using System;

namespace TorroZo.PayloadKeyBoundary;

internal sealed class KekLifecycleRecord
{
    public string Id { get; set; } = string.Empty;
    public string ScopeKey { get; set; } = string.Empty;
    public string KeyId { get; set; } = string.Empty;
    public long KeyVersion { get; set; }
    public string ProfileId { get; set; } = PkbWrap1.ProfileId;
    /// <summary>
    /// New records start in the Provisioning state.
    /// </summary>
    public string State { get; set; } = "Provisioning";
    public byte[] SealNonce { get; set; } = Array.Empty<byte>();
    public byte[] SealTag { get; set; } = Array.Empty<byte>();
    public byte[] SealedPayload { get; set; } = Array.Empty<byte>();
    public long RecordVersion { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
}

internal sealed record LifecyclePayload(string State, long KeyVersion, DateTimeOffset CreatedAtUtc, DateTimeOffset? RetentionUntilUtc);
