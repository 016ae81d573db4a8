/*
 * Immutable records describing key scopes, key references, wrapped data keys, key status and
 * restoration approvals, plus the boundary's two exception types. Validation failures throw
 * PayloadKeyDeniedException, whose message is the same fixed text whichever check failed.
 */
namespace TorroZo.PayloadKeyBoundary;

public sealed record PayloadKeyScope(
  string TenantId,
  string ApplicationId,
  string Namespace,
  string Mode,
  string PhysicalRegion)
{
  /// <summary>
  /// All five fields are required; a null, empty or whitespace-only value in any of them throws.
  /// </summary>
  public void Validate()
  {
    if (string.IsNullOrWhiteSpace(TenantId)
        || string.IsNullOrWhiteSpace(ApplicationId)
        || string.IsNullOrWhiteSpace(Namespace)
        || string.IsNullOrWhiteSpace(Mode)
        || string.IsNullOrWhiteSpace(PhysicalRegion))
    {
      throw new PayloadKeyDeniedException();
    }
  }
}

public sealed record KeyReference(
  string KeyId,
  long KeyVersion,
  string ProfileId,
  KeyLifecycleState Status);

public sealed record WrappedDek(
  ReadOnlyMemory<byte> Ciphertext,
  string KeyId,
  long KeyVersion,
  string ProfileId,
  ReadOnlyMemory<byte> Nonce,
  string WrapOperationId);

public sealed record KeyStatus(
  KeyLifecycleState State,
  long CurrentVersion,
  DateTimeOffset? RetentionUntil);

public sealed record RestorationAuthorization(
  string IncidentOrChangeRef,
  string RequestorActorRef,
  string ApproverActorRef,
  PayloadKeyScope TargetScope,
  long TargetKeyVersion,
  string Reason,
  DateTimeOffset ExpiresAt)
{
  /// <summary>
  /// Needs non-blank text fields, a non-null scope and a version of at least 1. ExpiresAt only has
  /// to differ from default, since the current time is not consulted here.
  /// </summary>
  public void Validate()
  {
    if (string.IsNullOrWhiteSpace(IncidentOrChangeRef)
        || string.IsNullOrWhiteSpace(RequestorActorRef)
        || string.IsNullOrWhiteSpace(ApproverActorRef)
        || string.IsNullOrWhiteSpace(Reason)
        || TargetScope == null
        || TargetKeyVersion <= 0
        || ExpiresAt == default)
    {
      throw new PayloadKeyDeniedException();
    }
  }
}

public class PayloadKeyDeniedException : Exception
{
  /// <summary>
  /// Every instance carries this one message, so the failing check is not revealed.
  /// </summary>
  public const string UniformMessage = "denied";

  public PayloadKeyDeniedException() : base(UniformMessage) { }
}

public class PayloadKeyInitializationException : Exception
{
  public PayloadKeyInitializationException(string message) : base(message) { }
}
