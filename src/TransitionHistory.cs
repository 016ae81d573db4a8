/*
 * Defines a history row per transition, ordered by Sequence, with PrevHashHex and EntryHashHex
 * strings plus nonce, tag and sealed payload bytes; TransitionPayload records from and to states,
 * actor, reason, previous hash and timestamp.
 */
using System;

namespace TorroZo.PayloadKeyBoundary;

internal sealed class TransitionHistoryRecord
{
    public string Id { get; set; } = string.Empty;
    public string ScopeKey { get; set; } = string.Empty;
    public string KeyId { get; set; } = string.Empty;
    public long KeyVersion { get; set; }
    public long Sequence { get; set; }
    public string PrevHashHex { get; set; } = string.Empty;
    public string EntryHashHex { get; set; } = string.Empty;
    public byte[] SealNonce { get; set; } = Array.Empty<byte>();
    public byte[] SealTag { get; set; } = Array.Empty<byte>();
    public byte[] SealedPayload { get; set; } = Array.Empty<byte>();
    public DateTimeOffset CreatedAtUtc { get; set; }
}

/// <summary>
/// PrevHashHex appears here as well as on the history record.
/// </summary>
internal sealed record TransitionPayload(
    string FromState,
    string ToState,
    string ActorRef,
    string Reason,
    string PrevHashHex,
    DateTimeOffset TimestampUtc);
