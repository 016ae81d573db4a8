/*
 * Persisted counter record pairing a string Id with a long Seq value.
 */
namespace TorroZo.PayloadKeyBoundary;

internal sealed class CounterRecord
{
    public string Id { get; set; } = string.Empty;
    public long Seq { get; set; }
}
