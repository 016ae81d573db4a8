/*
 * Tracks one rewrap operation in a scope, moving from a source key id and version to a target key
 * id and version, for a given object version and operation id.
 */
using System;

namespace TorroZo.PayloadKeyBoundary;

internal sealed class RewrapOperationRecord
{
    public string Id { get; set; } = string.Empty;
    public string ScopeKey { get; set; } = string.Empty;
    public long RewrapId { get; set; }
    public string SourceKeyId { get; set; } = string.Empty;
    public long SourceKeyVersion { get; set; }
    public string TargetKeyId { get; set; } = string.Empty;
    public long TargetKeyVersion { get; set; }
    public string ObjectVersion { get; set; } = string.Empty;
    public string OperationId { get; set; } = string.Empty;
    /// <summary>
    /// New operations start in the Pending state.
    /// </summary>
    public string State { get; set; } = "Pending";
    public DateTimeOffset StartedAtUtc { get; set; }
    /// <summary>
    /// Nullable, unlike StartedAtUtc, so an unfinished operation has no completion time.
    /// </summary>
    public DateTimeOffset? CompletedAtUtc { get; set; }
}
