/*
 * Settings object with defaults for the payload key boundary: the environment variable name for
 * the master secret, allowed consumer names, tier, Mongo and Redis connection data, the deny-key
 * prefix and a five-second operation deadline.
 */
namespace TorroZo.PayloadKeyBoundary;

public sealed class PayloadKeyBoundaryOptions
{
  public const string SectionName = "TorroZo.PayloadKeyBoundary";
  public string MasterSecretEnvVar { get; set; } = "TORROZO_PAYLOAD_KEY_MASTER_SECRET";
  public string ConsumerIdentity { get; set; } = string.Empty;
  /// <summary>
  /// Uses an ordinal comparer, so membership is case-sensitive: "orion" does not match "Orion".
  /// </summary>
  public HashSet<string> AllowedConsumers { get; set; } = new(StringComparer.Ordinal) { "Orion" };
  public string EnvironmentTier { get; set; } = "NonProduction";
  /// <summary>
  /// Compares case-insensitively, so "production" also counts; the default "NonProduction" and any
  /// other value give false.
  /// </summary>
  public bool IsProduction => string.Equals(EnvironmentTier, "Production", StringComparison.OrdinalIgnoreCase);
  public string MongoDatabase { get; set; } = string.Empty;
  public string MongoConnectionString { get; set; } = string.Empty;
  public string RedisConnectionString { get; set; } = string.Empty;
  public string RedisDenyKeyPrefix { get; set; } = "pkb:deny";
  public string StoreId { get; set; } = string.Empty;
  public TimeSpan OperationDeadline { get; set; } = TimeSpan.FromSeconds(5);
}
