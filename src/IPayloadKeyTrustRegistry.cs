namespace TorroZo.PayloadKeyBoundary;

/// <summary>
/// Residual verifier trust registry query surface (PKB Section 9.8). One
/// documented query, <see cref="Find"/>.
/// </summary>
public interface IPayloadKeyTrustRegistry
{
    /// <summary>
    /// Looks up the residual trust authority for one requester proof
    /// (PKB Section 9.8). Returns null for any unknown or unauthorized input.
    /// </summary>
    TrustRule? Find(
        PayloadKeyProofKind kind,
        string issuer,
        string keyId,
        string audience,
        string storeId,
        PayloadKeyScope scope,
        PayloadKeyAction action);
}
