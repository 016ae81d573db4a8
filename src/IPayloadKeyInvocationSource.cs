using System.Threading;
using System.Threading.Tasks;

namespace TorroZo.PayloadKeyBoundary;

/// <summary>
/// Trusted invocation-proof source seam (PKB Sections 21 / 18 / 29).
/// </summary>
public interface IPayloadKeyInvocationSource
{
    /// <summary>
    /// Trusted invocation-proof source (PKB Section 9.9 level 3). Resolves the
    /// current-invocation proof for a live request, or null when none is
    /// available.
    /// </summary>
    Task<SignedProof?> BindCurrentAsync(PhaseRequest request, CancellationToken ct);
}

/// <summary>
/// A null result means no evidence of that kind exists for the request.
/// </summary>
public interface IPayloadKeyEvidenceProvider
{
    Task<SignedProof?> GetAsync(PayloadKeyProofKind kind, PhaseRequest request, CancellationToken ct);
}

/// <summary>
/// Request-context proof provider (PKB Section 9.9 + Section 16 restore context).
/// </summary>
public interface IPayloadKeyContextProvider
{
    /// <summary>
    /// The invocation proof may be null when BindCurrentAsync found none.
    /// </summary>
    Task<ContextProofs> GetContextAsync(PhaseRequest request, SignedProof? invocation, CancellationToken ct);
}
