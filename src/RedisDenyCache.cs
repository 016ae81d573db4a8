using System;
using System.Linq;
using StackExchange.Redis;

namespace TorroZo.PayloadKeyBoundary;

/// <summary>
/// Redis deny flag as a strict FAST PATH only. A Redis deny entry alone denies,
/// but ABSENCE in Redis is advisory: reads still consult the durable Mongo
/// rows of keyrefs / KEK lifecycle (Section 18 + Section 36 RISK-009).
/// </summary>
internal sealed class RedisDenyCache : IDisposable
{
    private readonly string _keyPrefix;
    private string _storeId = string.Empty;
    private readonly ConfigurationOptions _options;
    private ConnectionMultiplexer? _multiplexer;
    private readonly bool _configured;

    /// <summary>
    /// An unconfigured cache is constructible without a connection string.
    /// Every operation no-ops.
    /// </summary>
    public static RedisDenyCache CreateUnconfigured(string keyPrefix) =>
        new(unconfiguredInstance: true, connectionString: null, keyPrefix: keyPrefix, storeId: string.Empty);

    internal enum DenyRemovalOutcome
    {
        /// <summary>The authoritative deny key existed and was removed.</summary>
        Removed,

        /// <summary>The authoritative deny key was already absent in Redis.</summary>
        Absent,
    }

    /// <summary>
    /// Classifies the <c>KeyDelete</c> result so reconciliation can distinguish
    /// a real removal from an idempotent absent delete.
    /// </summary>
    internal static DenyRemovalOutcome ClassifyRemoval(bool deleted)
    {
        return deleted
            ? DenyRemovalOutcome.Removed
            : DenyRemovalOutcome.Absent;
    }

    public RedisDenyCache(string connectionString, string keyPrefix, string storeId)
    {
        // A null prefix falls back to "pkb:deny".
        _keyPrefix = keyPrefix ?? "pkb:deny";
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            // Unconfigured fast path: deny/revoke state still lives on the
            // durable Mongo keyref / KEK-lifecycle rows (Section 18), so
            // operations no-op rather than requiring a server.
            _configured = false;
            _options = new ConfigurationOptions();
            return;
        }

        _configured = true;

        // The store id is part of every key, so stores that share one Redis server keep separate
        // deny flags.
        _storeId = storeId ?? string.Empty;
        _options = ConfigurationOptions.Parse(connectionString);

        // Hard cap so a Redis outage fails this fast path quickly.
        _options.ConnectTimeout = 1000;
        _options.SyncTimeout = 1000;
        // With AbortOnConnectFail false, Connect returns even when the server is down, and the
        // failure shows up on the first command as a mapped exception.
        _options.AbortOnConnectFail = false;
    }

    /// <summary>
    /// Unconfigured-instance constructor used by the
    /// <see cref="CreateUnconfigured"/> factory.
    /// </summary>
    private RedisDenyCache(bool unconfiguredInstance, string? connectionString, string? keyPrefix, string storeId)
        : this(connectionString!, keyPrefix!, storeId)
    {
    }

    private IDatabase Database()
    {
        // The connection opens lazily on first use, under a lock so that concurrent first calls
        // open one multiplexer only.
        lock (_options)
        {
            _multiplexer ??= ConnectionMultiplexer.Connect(_options);
        }
        return _multiplexer.GetDatabase();
    }

    private string KeyOf(string scopeKey, string keyId, long keyVersion)
    {
        // A 0x1F separator sets off the prefix and store id; the scope, key id and version are
        // separated by '|'.
        return $"{_keyPrefix}\x1f{_storeId}\x1f{scopeKey}|{keyId}|{keyVersion}";
    }

    public bool IsDenied(string scopeKey, string keyId, long keyVersion)
    {
        if (!_configured)
        {
            // False here means only that no fast-path deny exists; callers must still check the
            // durable rows.
            return false;  // unconfigured fast path, durable rows decide
        }

        try
        {
            return Database().KeyExists(KeyOf(scopeKey, keyId, keyVersion));
        }
        catch (Exception ex)
        {
            // Any Redis failure is surfaced as RedisUnavailableException
            // rather than leaking the raw StackExchange.Redis exception.
            throw MapFailure(ex);
        }
    }

    public bool TrySetDeny(string scopeKey, string keyId, long keyVersion, TimeSpan retention)
    {
        if (!_configured)
        {
            return true;  // unconfigured fast path, no Redis to write to
        }

        try
        {
            // The retention is set as the key's expiry, so the deny flag disappears once it
            // elapses.
            return Database().StringSet(
                KeyOf(scopeKey, keyId, keyVersion),
                "1",
                retention);
        }
        catch (Exception ex)
        {
            throw MapFailure(ex);
        }
    }

    public DenyRemovalOutcome RemoveDeny(string scopeKey, string keyId, long keyVersion)
    {
        if (!_configured)
        {
            return DenyRemovalOutcome.Absent;  // unconfigured fast path
        }

        try
        {
            bool deleted = Database().KeyDelete(KeyOf(scopeKey, keyId, keyVersion));
            // Deleting a key that is already absent is treated as success, so retried removals are
            // idempotent.
            return ClassifyRemoval(deleted);
        }
        catch (Exception ex)
        {
            throw MapFailure(ex);
        }
    }

    public void Dispose()
    {
        _multiplexer?.Dispose();
        _multiplexer = null;
    }

    /// <summary>
    /// Wraps any exception that crossed the multiplexer boundary into
    /// <see cref="RedisUnavailableException"/>, so a Redis failure does not
    /// leak out as a raw <c>StackExchange.Redis</c> exception.
    /// </summary>
    internal static Exception MapFailure(Exception ex)
    {
        // The original exception is dropped, so its details never reach the caller.
        return new RedisUnavailableException();
    }

    internal sealed class RedisUnavailableException : Exception
    {
        public RedisUnavailableException()
            : base("redis deny fast path unavailable")
        {
        }
    }
}
