/*
 * Mutable grant record for a scope and fingerprint targeting one key version, naming requestor,
 * approver, reason, incident or change reference, expiry time and a Consumed flag.
 */
using System;

namespace TorroZo.PayloadKeyBoundary;

internal sealed class RestorationGrantRecord
{
    public string Id { get; set; } = string.Empty;
    public string ScopeKey { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
    public long TargetKeyVersion { get; set; }
    public string RequestorActorRef { get; set; } = string.Empty;
    public string ApproverActorRef { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string IncidentOrChangeRef { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; set; }
    public bool Consumed { get; set; }
    /// <summary>
    /// Not nullable, so it holds default(DateTimeOffset) until something sets it.
    /// </summary>
    public DateTimeOffset ConsumedAtUtc { get; set; }
}
