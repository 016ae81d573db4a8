/*
 * Declares two mutable records: WrapNonceRecord ties a wrap operation id to a key id and version,
 * and KeyReferenceRecord links an object reference to a scoped key version with an Active flag and
 * registration time.
 */
using System;

namespace TorroZo.PayloadKeyBoundary;

internal sealed class WrapNonceRecord
{
    public string Id { get; set; } = string.Empty;
    public string KeyId { get; set; } = string.Empty;
    public long KeyVersion { get; set; }
    public string WrapOperationId { get; set; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; set; }
}

internal sealed class KeyReferenceRecord
{
    public string Id { get; set; } = string.Empty;
    public string ScopeKey { get; set; } = string.Empty;
    public string KeyId { get; set; } = string.Empty;
    public long KeyVersion { get; set; }
    public bool Active { get; set; }
    public string ObjectRef { get; set; } = string.Empty;
    public DateTimeOffset RegisteredAtUtc { get; set; }
    /// <summary>
    /// Nullable, so a reference can exist without a release time.
    /// </summary>
    public DateTimeOffset? ReleasedAtUtc { get; set; }
    public long RecordVersion { get; set; }
}
