using System;

namespace TorroZo.PayloadKeyBoundary;

/// <summary>
/// Records a restoration grant once consumed, with the incident or change reference behind it.
/// </summary>
internal sealed class RestorationGrantRecord
{
    public string Id { get; set; } = string.Empty;
    public string ScopeKey { get; set; } = string.Empty;
    public long TargetKeyVersion { get; set; }
    public string IncidentOrChangeRef { get; set; } = string.Empty;
    public DateTimeOffset ConsumedAtUtc { get; set; }
}
