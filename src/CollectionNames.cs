/*
 * Holds the Mongo collection names the boundary store reads and writes, all sharing the "pkb_"
 * prefix; changing a value points that code at a different collection, and rows already written
 * under the old name are not found there.
 */
namespace TorroZo.PayloadKeyBoundary;

/// <summary>
/// Canonical Mongo collection names of the payload-key boundary store.
/// </summary>
internal static class CollectionNames
{
    public const string KekLifecycle = "pkb_kek_lifecycle";
    public const string KekMaterial = "pkb_kek_material";
    public const string WrapNonces = "pkb_wrap_nonces";
    public const string KeyReferences = "pkb_key_references";
    public const string RewrapOperations = "pkb_rewrap_operations";
    public const string RestorationGrants = "pkb_restoration_grants";
    public const string TransitionHistory = "pkb_transition_history";
    public const string Audit = "pkb_audit";
    public const string Counters = "pkb_counters";
}
