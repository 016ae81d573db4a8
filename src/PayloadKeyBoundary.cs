/*
 * Wraps and unwraps payload data keys for one allow-listed consumer and manages the lifecycle of
 * the key-encryption keys behind them. CreateAsync derives a wrap key and an integrity key from a
 * master secret held in an environment variable, then opens the MongoDB store, the Redis tombstone
 * cache and the audit sink, and checks the audit and transition-history chains before it marks the
 * instance initialized. If any of these steps fails, production throws; other tiers instead get an
 * instance whose initialized flag stays false, so every key operation denies. Each key operation
 * links the caller's token to a deadline, pings the store, reads the authoritative lifecycle
 * record, checks the Redis tombstones where needed, does its store or crypto step, and appends an
 * allowed or denied audit entry. The listed backend and crypto exceptions are converted into
 * PayloadKeyDeniedException.
 */
namespace TorroZo.PayloadKeyBoundary;

using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

/// <summary>
/// <c>PKB-WRAP-1</c> in-process envelope-protection boundary. The consumer holds
/// components, NEVER process-local authority: slot state lives in the distributed store,
/// revocation tombstones live in the shared Redis namespace, every wrap nonce is durably
/// registered before the wrapped key is handed out, and rewrap requires distinct source and
/// target keys plus an object version.
/// Fail-closed: any backend/nonce/audit anomaly denies.
/// </summary>
public sealed class PayloadKeyBoundary : IPayloadKeyBoundary, IAsyncDisposable
{
    // Minimum deny-tombstone retention. A restore must happen while the tombstone is still
    // in place; 30 days is the baseline.
    private readonly TimeSpan _restoreDenyRetention = TimeSpan.FromDays(30);

    /// <summary>
    /// Supplies the production flag, the allow-list, the connection settings and the per-operation
    /// deadline that EnsureOperationalAsync applies again on every call.
    /// </summary>
    private readonly PayloadKeyBoundaryOptions _options;
    /// <summary>
    /// Holds a MongoBoundaryStore for an initialized boundary or a DenyAllStore for a deny-all
    /// boundary; every key operation gets it back from EnsureOperationalAsync.
    /// </summary>
    private readonly BoundaryStoreBase _store;
    /// <summary>
    /// Redis tombstones keyed by scope, key id and version. Wrap and unwrap refuse when a tombstone
    /// is present, revoke sets one, and restore removes one.
    /// </summary>
    private readonly RedisDenyCache _denyCache;
    private readonly IPayloadKeyAuditSink _auditSink;
    /// <summary>
    /// True only when CreateAsync built the audit sink itself, so DisposeAsync never disposes a
    /// sink that the caller passed in.
    /// </summary>
    private readonly bool _auditSinkOwned;
    private readonly ILogger _logger;
    /// <summary>
    /// Subkey derived from the master secret and handed to the Mongo store. It is zeroed if store
    /// construction fails and on dispose; deny-all instances hold an empty array.
    /// </summary>
    private readonly byte[] _kekWrapKey;
    /// <summary>
    /// Second subkey, handed to both the Mongo store and the Mongo audit sink, with the same
    /// zeroing rules as the wrap key.
    /// </summary>
    private readonly byte[] _integrityKey;
    /// <summary>
    /// Set only at the very end of a successful CreateAsync; while it is false,
    /// EnsureOperationalAsync denies, which is what makes the deny-all instances inert.
    /// </summary>
    private bool _initialized;
    private bool _disposed;

    /// <summary>
    /// Only stores references; CreateAsync and CreateDenyAll are the sole callers, so an instance
    /// cannot exist without passing through one of them.
    /// </summary>
    private PayloadKeyBoundary(PayloadKeyBoundaryOptions options, BoundaryStoreBase store,
        RedisDenyCache denyCache, IPayloadKeyAuditSink auditSink, bool auditSinkOwned,
        ILogger logger, byte[] kekWrapKey, byte[] integrityKey)
    {
        _options = options;
        _store = store;
        _denyCache = denyCache;
        _auditSink = auditSink;
        _auditSinkOwned = auditSinkOwned;
        _logger = logger;
        _kekWrapKey = kekWrapKey;
        _integrityKey = integrityKey;
    }

    /// <summary>
    /// Constructs and startup-verifies the boundary. Production: missing/invalid master secret,
    /// a rejected consumer identity, an unverifiable distributed store, or a failed audit-chain
    /// or history verification THROW (no in-memory fallback). Non-production initializes in an
    /// explicit deny-all state instead: every operation denies.
    /// </summary>
    public static async Task<PayloadKeyBoundary> CreateAsync(PayloadKeyBoundaryOptions options,
        ILoggerFactory? loggerFactory = null, IPayloadKeyAuditSink? auditSinkOverride = null,
        CancellationToken ct = default)
    {
        // Null options throw ArgumentNullException here in every tier, before the production or
        // non-production handling applies.
        ArgumentNullException.ThrowIfNull(options);
        ILogger logger = (loggerFactory ?? NullLoggerFactory.Instance).CreateLogger("TorroZo.PayloadKeyBoundary");

        byte[] masterSecret;
        try
        {
            // The options name the variable; the secret itself is never taken from the options
            // object.
            string? secretText = Environment.GetEnvironmentVariable(options.MasterSecretEnvVar);
            if (string.IsNullOrWhiteSpace(secretText))
            {
                throw new PayloadKeyInitializationException(
                    $"master secret env var '{options.MasterSecretEnvVar}' is not set");
            }
            // DecodeSecret never throws, so the catch below only sees the "not set" exception
            // thrown just above.
            masterSecret = DecodeSecret(secretText);
        }
        catch (PayloadKeyInitializationException ex) when (!options.IsProduction)
        {
            // In production the filter is false, so a missing secret propagates as
            // PayloadKeyInitializationException instead of falling back to deny-all.
            logger.LogWarning("payload-key boundary initializing in NON-PRODUCTION deny-all state (master secret unavailable)");
            return CreateDenyAll(options, logger, auditSinkOverride);
        }
        // Whether the secret arrived as Base64 or as raw text, it must supply at least
        // KeySizeBytes bytes; a shorter secret is zeroed before the boundary throws or degrades.
        if (masterSecret.Length < PkbWrap1.KeySizeBytes)
        {
            CryptographicOperations.ZeroMemory(masterSecret);
            if (options.IsProduction)
            {
                throw new PayloadKeyInitializationException("master secret rejected (integrity)");
            }
            logger.LogWarning("payload-key boundary initializing in NON-PRODUCTION deny-all state (master secret integrity)");
            return CreateDenyAll(options, logger, auditSinkOverride);
        }
        // The consumer identity must be non-blank and appear in AllowedConsumers; the secret is
        // wiped on refusal, because no key has been derived from it yet.
        if (string.IsNullOrWhiteSpace(options.ConsumerIdentity)
            || !options.AllowedConsumers.Contains(options.ConsumerIdentity))
        {
            CryptographicOperations.ZeroMemory(masterSecret);
            if (options.IsProduction)
            {
                throw new PayloadKeyInitializationException("consumer identity rejected");
            }
            logger.LogWarning("payload-key boundary initializing in NON-PRODUCTION deny-all state (consumer '{Consumer}' not allow-listed)",
                options.ConsumerIdentity);
            return CreateDenyAll(options, logger, auditSinkOverride);
        }

        // Two subkeys come from one secret under different labels, so the wrap key and the
        // integrity key are never the same bytes; the secret is zeroed as soon as both exist.
        byte[] kekWrapKey = PkbWrap1.DeriveSubkey(masterSecret, PkbWrap1.KekDerivationLabel);
        byte[] integrityKey = PkbWrap1.DeriveSubkey(masterSecret, PkbWrap1.IntegrityDerivationLabel);
        CryptographicOperations.ZeroMemory(masterSecret);

        MongoBoundaryStore store;
        try
        {
            // Only PayloadKeyInitializationException from the store constructor is handled here:
            // the derived keys are wiped, then production rethrows and other tiers fall back to
            // deny-all.
            store = new MongoBoundaryStore(options.MongoConnectionString, options.MongoDatabase,
                integrityKey, kekWrapKey, logger);
        }
        catch (PayloadKeyInitializationException)
        {
            CryptographicOperations.ZeroMemory(kekWrapKey);
            CryptographicOperations.ZeroMemory(integrityKey);
            if (options.IsProduction)
            {
                throw;
            }
            return CreateDenyAll(options, logger, auditSinkOverride);
        }
        // Tombstones are namespaced by the configured prefix plus the resolved store id, so
        // boundaries that point at different stores do not share deny entries.
        RedisDenyCache denyCache = new(options.RedisConnectionString, options.RedisDenyKeyPrefix,
            ResolveStoreId(options));
        // A caller-supplied sink is never owned, so it survives DisposeAsync and can be passed on
        // to the deny-all fallback below.
        bool auditSinkOwned = auditSinkOverride is null;
        IPayloadKeyAuditSink auditSink = auditSinkOverride
            ?? new MongoAuditSink(options.MongoConnectionString, options.MongoDatabase, integrityKey, logger);

        // The instance is built before verification so that a failure can be cleaned up through
        // DisposeAsync, which zeroes the keys and releases the owned sink and the deny cache.
        PayloadKeyBoundary boundary = new(options, store, denyCache, auditSink, auditSinkOwned,
            logger, kekWrapKey, integrityKey);
        try
        {
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One deadline covers all four startup checks together; when it expires,
            // OperationCanceledException is caught below like any other startup failure.
            deadline.CancelAfter(options.OperationDeadline);
            await store.PingAsync(deadline.Token);
            await store.InitializeCollectionsAsync(deadline.Token);
            // Checks run in order: connectivity, collection setup, audit chain, history chain. A
            // false result from either chain check becomes an initialization exception.
            if (!await auditSink.VerifyChainAsync(deadline.Token))
            {
                throw new PayloadKeyInitializationException("audit chain verification failed");
            }
            // Transition-history chain verification (fail-closed).
            if (!await store.VerifyHistoryChainAsync(deadline.Token))
            {
                throw new PayloadKeyInitializationException("transition history verification failed");
            }
        }
        catch (Exception ex) when (ex is PayloadKeyInitializationException or TimeoutException
            or MongoDB.Driver.MongoException or OperationCanceledException)
        {
            // Disposal happens before the tier decision, so the half-built instance's keys are
            // zeroed in both tiers.
            await boundary.DisposeAsync();
            if (options.IsProduction)
            {
                // In production, a PayloadKeyInitializationException keeps its message; driver,
                // timeout and cancellation faults are replaced by a generic startup-failure
                // message.
                throw ex is PayloadKeyInitializationException pki
                    ? pki
                    : new PayloadKeyInitializationException("boundary startup verification failed");
            }
            logger.LogWarning("payload-key boundary initializing in NON-PRODUCTION deny-all state (backend verification: {Reason})",
                ex.GetType().Name);
            // The override sink was not disposed above because it was not owned, so it can serve
            // the deny-all instance.
            return CreateDenyAll(options, logger, auditSinkOverride);
        }

        // Reached only after every check has passed; from here on, EnsureOperationalAsync stops
        // denying because of initialization.
        boundary._initialized = true;
        logger.LogInformation("payload-key boundary initialized (consumer={Consumer} tier={Tier} profile={Profile})",
            options.ConsumerIdentity, options.EnvironmentTier, PkbWrap1.ProfileId);
        return boundary;
    }

    /// <summary>
    /// Inert construction entry: it never accepts caller-supplied authority and always denies.
    /// </summary>
    public static Task<IPayloadKeyBoundary> CreateAsync(PayloadKeyBoundaryOptions options,
        IPayloadKeyInvocationSource invocation, IPayloadKeyContextProvider context,
        IPayloadKeyEvidenceProvider evidence, IPayloadKeyTrustRegistry trust,
        IPayloadKeyOrderedResource resource, IPayloadKeyAuditSink audit,
        CancellationToken ct = default)
        => Task.FromException<IPayloadKeyBoundary>(new PayloadKeyDeniedException());

    /// <summary>
    /// The instance returned here keeps _initialized false and holds empty key arrays, so every key
    /// operation throws PayloadKeyDeniedException in EnsureOperationalAsync before it touches the
    /// store or Redis.
    /// </summary>
    private static PayloadKeyBoundary CreateDenyAll(PayloadKeyBoundaryOptions options,
        ILogger logger, IPayloadKeyAuditSink? auditSinkOverride)
    {
        DenyAllStore store = new(logger);
        RedisDenyCache denyCache = RedisDenyCache.CreateUnconfigured(options.RedisDenyKeyPrefix);
        bool auditSinkOwned = auditSinkOverride is null;
        IPayloadKeyAuditSink auditSink = auditSinkOverride ?? new DenyAllAuditSink();
        return new PayloadKeyBoundary(options, store, denyCache, auditSink, auditSinkOwned,
            logger, [], []);
    }

    // Stable non-secret store identity: configured StoreId when declared, else a digest of the
    // configured MongoDB database name; "unset" when neither is available.
    private static string ResolveStoreId(PayloadKeyBoundaryOptions options)
    {
        // Example: with no StoreId and database "db", the result is the first 16 lowercase hex
        // characters (8 bytes) of the SHA-256 digest of "db"; with neither value, the literal
        // "unset" is used.
        if (!string.IsNullOrWhiteSpace(options.StoreId))
        {
            return options.StoreId;
        }
        string basis = options.MongoDatabase ?? string.Empty;
        return string.IsNullOrWhiteSpace(basis)
            ? "unset"
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis))).ToLowerInvariant()[..16];
    }

    /// <summary>
    /// Tries Base64 only when the text length is a multiple of 4 and at least 44, and uses the
    /// result only if it yields at least KeySizeBytes bytes. In every other case, including bad
    /// Base64, the raw UTF-8 bytes of the text are used. Example: a 44-character value ending in
    /// one '=' decodes to 32 bytes.
    /// </summary>
    private static byte[] DecodeSecret(string secretText)
    {
        if (secretText.Length % 4 == 0 && secretText.Length >= 44)
        {
            try
            {
                byte[] decoded = Convert.FromBase64String(secretText);
                if (decoded.Length >= PkbWrap1.KeySizeBytes)
                {
                    return decoded;
                }
            }
            catch (FormatException)
            {
            }
        }
        return Encoding.UTF8.GetBytes(secretText);
    }

    // The caller owns the deadline source and disposes it when its operation ends, so the
    // returned token keeps both the deadline and the link to the caller's token.
    private async Task<(BoundaryStoreBase Store, CancellationToken Token)> EnsureOperationalAsync(
        CancellationTokenSource deadline)
    {
        // Disposal is checked first and raises ObjectDisposedException, not a denial. Neither this
        // check nor the initialization check is audited, because both run before the callers' try
        // blocks.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_initialized)
        {
            throw new PayloadKeyDeniedException();
        }
        // The caller's linked source gets the per-operation deadline here, so the store call, the
        // crypto work and the audit appends of one operation share a single budget.
        deadline.CancelAfter(_options.OperationDeadline);
        try
        {
            // A store that is down denies the operation before any lifecycle read; every exception
            // from the ping, of any type, becomes PayloadKeyDeniedException.
            await _store.PingAsync(deadline.Token);
        }
        catch (PayloadKeyDeniedException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new PayloadKeyDeniedException();
        }
        // The token belongs to the caller's deadline source and stays valid only until that
        // caller's using block disposes it.
        return (_store, deadline.Token);
    }

    /// <summary>
    /// Returns the store's current key id and version for the scope and labels the reference Active
    /// with the current profile, without reading the lifecycle record back.
    /// </summary>
    public async Task<KeyReference> ProvisionOrResolveCurrentAsync(PayloadKeyScope scope, CancellationToken ct)
    {
        // Validation failures here, and the disposed, uninitialized or ping-failure denials on the
        // next line, are thrown before the try block, so they leave no audit entry.
        scope.Validate();
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        (BoundaryStoreBase store, CancellationToken token) = await EnsureOperationalAsync(deadline);
        try
        {
            (string keyId, long version) = await store.ProvisionOrResolveCurrentAsync(scope,
                DateTimeOffset.UtcNow, token);
            // If this allowed-audit append is refused, the catch below appends a denied "rejected"
            // entry and the caller gets no reference.
            await AuditAsync("provision-or-resolve", scope, keyId, version, "allowed", string.Empty, token);
            return new KeyReference(keyId, version, PkbWrap1.ProfileId, KeyLifecycleState.Active);
        }
        catch (PayloadKeyDeniedException)
        {
            await AuditAsync("provision-or-resolve", scope, string.Empty, 0, "denied", "rejected", token);
            throw;
        }
        catch (Exception ex) when (ex is MongoDB.Driver.MongoException or TimeoutException or OperationCanceledException)
        {
            await AuditAsync("provision-or-resolve", scope, string.Empty, 0, "denied", "backend", token);
            throw new PayloadKeyDeniedException();
        }
    }

    /// <summary>
    /// The order is: authoritative state, profile on both sides, Redis tombstone, then wrap, nonce
    /// registration, audit, and return. A failure at any step returns no wrapped key.
    /// </summary>
    public async Task<WrappedDek> WrapAsync(PayloadKeyScope scope, KeyReference key, ReadOnlyMemory<byte> dek,
        CancellationToken ct)
    {
        scope.Validate();
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        (BoundaryStoreBase store, CancellationToken token) = await EnsureOperationalAsync(deadline);
        string scopeKeyText = MongoBoundaryStore.ScopeKeyOf(scope);
        try
        {
            KekLifecycleRecord record = await store.GetAuthoritativeAsync(scopeKeyText, key.KeyId,
                key.KeyVersion, token);
            // Only Active keys wrap; Superseded, Retained, Revoked and all other stored states are
            // refused.
            if (record.State != nameof(KeyLifecycleState.Active))
            {
                throw new PayloadKeyDeniedException();
            }
            if (!string.Equals(key.ProfileId, PkbWrap1.ProfileId, StringComparison.Ordinal)
                || !string.Equals(record.ProfileId, PkbWrap1.ProfileId, StringComparison.Ordinal))
            {
                throw new PayloadKeyDeniedException();
            }
            // The tombstone is checked even when the stored state is Active. A Redis outage
            // surfaces as RedisUnavailableException and is audited as "backend".
            if (_denyCache.IsDenied(scopeKeyText, key.KeyId, key.KeyVersion))
            {
                throw new PayloadKeyDeniedException();
            }
            // A fresh operation id is minted per wrap; the wrap nonce is durably registered
            // before the wrapped key is returned, and the wrap fails closed when it cannot be.
            string wrapOperationId = Guid.NewGuid().ToString("N");
            // The new operation id is bound into the AAD, and UnwrapAsync rebuilds the AAD from
            // WrappedDek.WrapOperationId, so a wrapped key only opens with the exact id it was
            // wrapped under.
            byte[] aad = PkbWrap1.BuildAad(scope, key.KeyId, key.KeyVersion, wrapOperationId);
            byte[] kek = await store.LoadKekAsync(scopeKeyText, key.KeyId, key.KeyVersion, token);
            byte[] ciphertext;
            byte[] nonce;
            byte[] tag;
            try
            {
                (ciphertext, nonce, tag) = PkbWrap1.Wrap(kek, dek, aad);
            }
            finally
            {
                // The loaded key-encryption key is zeroed whether Wrap succeeds or throws.
                CryptographicOperations.ZeroMemory(kek);
            }
            // The nonce is registered as lowercase hex and is stored together with the key version
            // and operation id; an exception from registration stops the wrapped key from being
            // returned.
            string nonceKey = Convert.ToHexString(nonce).ToLowerInvariant();
            await store.RegisterWrapNonceAsync(nonceKey, key.KeyId, key.KeyVersion, wrapOperationId,
                DateTimeOffset.UtcNow, token);
            await AuditAsync("wrap", scope, key.KeyId, key.KeyVersion, "allowed", string.Empty, token);
            // Layout is body followed by tag; UnwrapAsync relies on this, taking the last
            // TagSizeBytes bytes as the tag and the rest as the body.
            byte[] combinedCiphertext = new byte[ciphertext.Length + tag.Length];
            ciphertext.CopyTo(combinedCiphertext, 0);
            tag.CopyTo(combinedCiphertext, ciphertext.Length);
            CryptographicOperations.ZeroMemory(ciphertext);
            return new WrappedDek(combinedCiphertext, key.KeyId, key.KeyVersion,
                PkbWrap1.ProfileId, nonce, wrapOperationId);
        }
        catch (PayloadKeyDeniedException)
        {
            await AuditAsync("wrap", scope, key.KeyId, key.KeyVersion, "denied", "rejected", token);
            throw;
        }
        catch (Exception ex) when (ex is CryptographicException or MongoDB.Driver.MongoException
            or TimeoutException or OperationCanceledException or RedisDenyCache.RedisUnavailableException)
        {
            await AuditAsync("wrap", scope, key.KeyId, key.KeyVersion, "denied", "backend", token);
            throw new PayloadKeyDeniedException();
        }
    }

    /// <summary>
    /// The checks run in the same order as WrapAsync, with extra checks that the wrapped blob's
    /// profile, key id and version match the reference being used.
    /// </summary>
    public async Task<ReadOnlyMemory<byte>> UnwrapAsync(PayloadKeyScope scope, KeyReference key,
        WrappedDek wrapped, CancellationToken ct)
    {
        scope.Validate();
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        (BoundaryStoreBase store, CancellationToken token) = await EnsureOperationalAsync(deadline);
        string scopeKeyText = MongoBoundaryStore.ScopeKeyOf(scope);
        try
        {
            KekLifecycleRecord record = await store.GetAuthoritativeAsync(scopeKeyText, key.KeyId,
                key.KeyVersion, token);
            if (record.State != nameof(KeyLifecycleState.Active))
            {
                throw new PayloadKeyDeniedException();
            }
            if (!string.Equals(key.ProfileId, PkbWrap1.ProfileId, StringComparison.Ordinal)
                || !string.Equals(record.ProfileId, PkbWrap1.ProfileId, StringComparison.Ordinal)
                || !string.Equals(wrapped.ProfileId, PkbWrap1.ProfileId, StringComparison.Ordinal))
            {
                throw new PayloadKeyDeniedException();
            }
            // This prevents a blob wrapped under one key version from being presented with a
            // different reference. The AAD would reject it too, but this check denies before the
            // key-encryption key is loaded.
            if (!string.Equals(wrapped.KeyId, key.KeyId, StringComparison.Ordinal)
                || wrapped.KeyVersion != key.KeyVersion)
            {
                throw new PayloadKeyDeniedException();
            }
            if (_denyCache.IsDenied(scopeKeyText, key.KeyId, key.KeyVersion))
            {
                throw new PayloadKeyDeniedException();
            }
            byte[] aad = PkbWrap1.BuildAad(scope, key.KeyId, key.KeyVersion, wrapped.WrapOperationId);
            byte[] kek = await store.LoadKekAsync(scopeKeyText, key.KeyId, key.KeyVersion, token);
            byte[] plaintext;
            try
            {
                byte[] combinedCiphertext = wrapped.Ciphertext.ToArray();
                // A blob shorter than the tag is refused. Example: with a 16-byte tag, a 48-byte
                // blob splits into a 32-byte body and a 16-byte tag, and a 16-byte blob gives an
                // empty body.
                if (combinedCiphertext.Length < PkbWrap1.TagSizeBytes)
                {
                    throw new PayloadKeyDeniedException();
                }
                byte[] tag = combinedCiphertext[^PkbWrap1.TagSizeBytes..];
                byte[] bodyCiphertext = combinedCiphertext[..^PkbWrap1.TagSizeBytes];
                // An AAD, tag or nonce mismatch raises CryptographicException, which the catch
                // below audits as "backend" and turns into a denial.
                plaintext = PkbWrap1.Unwrap(kek, bodyCiphertext, wrapped.Nonce, tag, aad);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(kek);
            }
            await AuditAsync("unwrap", scope, key.KeyId, key.KeyVersion, "allowed", string.Empty, token);
            // The plaintext array is returned directly and is not zeroed here, so the caller owns
            // wiping it.
            return plaintext;
        }
        catch (PayloadKeyDeniedException)
        {
            await AuditAsync("unwrap", scope, key.KeyId, key.KeyVersion, "denied", "rejected", token);
            throw;
        }
        catch (Exception ex) when (ex is CryptographicException or MongoDB.Driver.MongoException
            or TimeoutException or OperationCanceledException or RedisDenyCache.RedisUnavailableException)
        {
            await AuditAsync("unwrap", scope, key.KeyId, key.KeyVersion, "denied", "backend", token);
            throw new PayloadKeyDeniedException();
        }
    }

    /// <summary>
    /// Reports the stored state for the key and consults no tombstone. Revoked, Superseded and
    /// Retained are reported, while Destroyed, Quarantined and unparseable states deny.
    /// </summary>
    public async Task<KeyStatus> GetStatusAsync(PayloadKeyScope scope, KeyReference key, CancellationToken ct)
    {
        scope.Validate();
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        (BoundaryStoreBase store, CancellationToken token) = await EnsureOperationalAsync(deadline);
        string scopeKeyText = MongoBoundaryStore.ScopeKeyOf(scope);
        try
        {
            KekLifecycleRecord record = await store.GetAuthoritativeAsync(scopeKeyText, key.KeyId,
                key.KeyVersion, token);
            if (!Enum.TryParse<KeyLifecycleState>(record.State, out KeyLifecycleState state))
            {
                throw new PayloadKeyDeniedException();
            }
            if (state is KeyLifecycleState.Destroyed or KeyLifecycleState.Quarantined)
            {
                throw new PayloadKeyDeniedException();
            }
            await AuditAsync("get-status", scope, key.KeyId, key.KeyVersion, "allowed", string.Empty, token);
            // The version comes from the stored record, not from the caller's reference.
            return new KeyStatus(state, record.KeyVersion, null);
        }
        catch (PayloadKeyDeniedException)
        {
            await AuditAsync("get-status", scope, key.KeyId, key.KeyVersion, "denied", "rejected", token);
            throw;
        }
        catch (Exception ex) when (ex is MongoDB.Driver.MongoException or TimeoutException or OperationCanceledException)
        {
            await AuditAsync("get-status", scope, key.KeyId, key.KeyVersion, "denied", "backend", token);
            throw new PayloadKeyDeniedException();
        }
    }

    /// <summary>
    /// Links an object to a key version in the store. Revoked and Destroyed keys refuse new
    /// references; every other stored state, including Quarantined, accepts them.
    /// </summary>
    public async Task RegisterReferenceAsync(PayloadKeyScope scope, KeyReference key, string objectRef,
        CancellationToken ct)
    {
        scope.Validate();
        // A blank object reference is refused before the deadline and store ping, so no audit
        // entry is written for it.
        if (string.IsNullOrWhiteSpace(objectRef))
        {
            throw new PayloadKeyDeniedException();
        }
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        (BoundaryStoreBase store, CancellationToken token) = await EnsureOperationalAsync(deadline);
        string scopeKeyText = MongoBoundaryStore.ScopeKeyOf(scope);
        try
        {
            KekLifecycleRecord record = await store.GetAuthoritativeAsync(scopeKeyText, key.KeyId, key.KeyVersion, token);
            if (record.State is nameof(KeyLifecycleState.Revoked) or nameof(KeyLifecycleState.Destroyed))
            {
                throw new PayloadKeyDeniedException();
            }
            await store.RegisterReferenceAsync(scopeKeyText, key.KeyId, key.KeyVersion, objectRef, token);
            await AuditAsync("register-reference", scope, key.KeyId, key.KeyVersion, "allowed", string.Empty, token);
        }
        catch (PayloadKeyDeniedException)
        {
            await AuditAsync("register-reference", scope, key.KeyId, key.KeyVersion, "denied", "rejected", token);
            throw;
        }
        catch (Exception ex) when (ex is MongoDB.Driver.MongoException or TimeoutException or OperationCanceledException)
        {
            await AuditAsync("register-reference", scope, key.KeyId, key.KeyVersion, "denied", "backend", token);
            throw new PayloadKeyDeniedException();
        }
    }

    /// <summary>
    /// Unlike registration, release reads no lifecycle state, so references can still be dropped
    /// from revoked or destroyed keys; any refusal comes from the store call.
    /// </summary>
    public async Task ReleaseReferenceAsync(PayloadKeyScope scope, KeyReference key, string objectRef,
        CancellationToken ct)
    {
        scope.Validate();
        if (string.IsNullOrWhiteSpace(objectRef))
        {
            throw new PayloadKeyDeniedException();
        }
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        (BoundaryStoreBase store, CancellationToken token) = await EnsureOperationalAsync(deadline);
        string scopeKeyText = MongoBoundaryStore.ScopeKeyOf(scope);
        try
        {
            await store.ReleaseReferenceAsync(scopeKeyText, key.KeyId, key.KeyVersion, objectRef, token);
            await AuditAsync("release-reference", scope, key.KeyId, key.KeyVersion, "allowed", string.Empty, token);
        }
        catch (PayloadKeyDeniedException)
        {
            await AuditAsync("release-reference", scope, key.KeyId, key.KeyVersion, "denied", "rejected", token);
            throw;
        }
        catch (Exception ex) when (ex is MongoDB.Driver.MongoException or TimeoutException or OperationCanceledException)
        {
            await AuditAsync("release-reference", scope, key.KeyId, key.KeyVersion, "denied", "backend", token);
            throw new PayloadKeyDeniedException();
        }
    }

    /// <summary>
    /// Records a rewrap of one object version from a source key to a target key and returns the
    /// store's rewrap id, which CompleteRewrapAsync takes later.
    /// </summary>
    public async Task<long> BeginRewrapAsync(PayloadKeyScope scope, KeyReference source, KeyReference target,
        string objectVersion, string operationId, CancellationToken ct)
    {
        scope.Validate();
        // Blank inputs and identical keys are refused before the store is contacted and are not
        // audited.
        if (string.IsNullOrWhiteSpace(objectVersion) || string.IsNullOrWhiteSpace(operationId))
        {
            throw new PayloadKeyDeniedException();
        }
        // Source and target KEK must differ.
        if (source.KeyId == target.KeyId && source.KeyVersion == target.KeyVersion)
        {
            throw new PayloadKeyDeniedException();
        }
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        (BoundaryStoreBase store, CancellationToken token) = await EnsureOperationalAsync(deadline);
        string scopeKeyText = MongoBoundaryStore.ScopeKeyOf(scope);
        try
        {
            KekLifecycleRecord sourceRecord = await store.GetAuthoritativeAsync(scopeKeyText, source.KeyId,
                source.KeyVersion, token);
            KekLifecycleRecord targetRecord = await store.GetAuthoritativeAsync(scopeKeyText, target.KeyId,
                target.KeyVersion, token);
            // Revoked or destroyed sources are not rewrapped; the target must be active.
            if (sourceRecord.State is nameof(KeyLifecycleState.Revoked) or nameof(KeyLifecycleState.Destroyed)
                || targetRecord.State != nameof(KeyLifecycleState.Active))
            {
                throw new PayloadKeyDeniedException();
            }
            RewrapOperationRecord operation = await store.BeginRewrapAsync(scopeKeyText, source.KeyId,
                source.KeyVersion, target.KeyId, target.KeyVersion, objectVersion, operationId, token);
            // The audit entry names only the source key; the target appears only in the store's
            // rewrap record.
            await AuditAsync("begin-rewrap", scope, source.KeyId, source.KeyVersion, "allowed", string.Empty, token);
            return operation.RewrapId;
        }
        catch (PayloadKeyDeniedException)
        {
            await AuditAsync("begin-rewrap", scope, source.KeyId, source.KeyVersion, "denied", "rejected", token);
            throw;
        }
        catch (Exception ex) when (ex is MongoDB.Driver.MongoException or TimeoutException or OperationCanceledException)
        {
            await AuditAsync("begin-rewrap", scope, source.KeyId, source.KeyVersion, "denied", "backend", token);
            throw new PayloadKeyDeniedException();
        }
    }

    /// <summary>
    /// Checks nothing here beyond scope validation; the store resolves the rewrap id within the
    /// scope and decides whether it can complete.
    /// </summary>
    public async Task CompleteRewrapAsync(PayloadKeyScope scope, long rewrapId, CancellationToken ct)
    {
        scope.Validate();
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        (BoundaryStoreBase store, CancellationToken token) = await EnsureOperationalAsync(deadline);
        string scopeKeyText = MongoBoundaryStore.ScopeKeyOf(scope);
        try
        {
            await store.CompleteRewrapAsync(scopeKeyText, rewrapId, token);
            // No key id or version is at hand, so the entry carries an empty id and version 0.
            await AuditAsync("complete-rewrap", scope, string.Empty, 0, "allowed", string.Empty, token);
        }
        catch (PayloadKeyDeniedException)
        {
            await AuditAsync("complete-rewrap", scope, string.Empty, 0, "denied", "rejected", token);
            throw;
        }
        catch (Exception ex) when (ex is MongoDB.Driver.MongoException or TimeoutException or OperationCanceledException)
        {
            await AuditAsync("complete-rewrap", scope, string.Empty, 0, "denied", "backend", token);
            throw new PayloadKeyDeniedException();
        }
    }

    /// <summary>
    /// Moves the key to Revoked in the store first, then sets a Redis tombstone with the 30-day
    /// retention. Wrap and unwrap refuse as soon as either one is seen.
    /// </summary>
    public async Task RevokeAsync(PayloadKeyScope scope, KeyReference key, string reason, string actorRef,
        CancellationToken ct)
    {
        scope.Validate();
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        (BoundaryStoreBase store, CancellationToken token) = await EnsureOperationalAsync(deadline);
        string scopeKeyText = MongoBoundaryStore.ScopeKeyOf(scope);
        // The local helper sets this flag before it appends, so the outer catch never writes a
        // second denial entry for a refusal already audited as "input", "state" or "propagation".
        bool denialAudited = false;
        async Task AuditDenial(string auditReason)
        {
            denialAudited = true;
            await AuditAsync("revoke", scope, key.KeyId, key.KeyVersion, "denied", auditReason, token);
        }
        try
        {
            // Input checks sit inside the try here, unlike the other operations, so a blank reason
            // or actor is audited as "input".
            if (string.IsNullOrWhiteSpace(reason) || string.IsNullOrWhiteSpace(actorRef))
            {
                await AuditDenial("input");
                throw new PayloadKeyDeniedException();
            }
            KekLifecycleRecord record = await store.GetAuthoritativeAsync(scopeKeyText, key.KeyId, key.KeyVersion, token);
            if (record.State is nameof(KeyLifecycleState.Revoked) or nameof(KeyLifecycleState.Destroyed))
            {
                await AuditDenial("state");
                throw new PayloadKeyDeniedException();
            }
            // Only Active, Superseded, Retained and Provisioning can be revoked; Quarantined or
            // any other value is audited as "state".
            if (record.State is not (nameof(KeyLifecycleState.Active) or nameof(KeyLifecycleState.Superseded)
                or nameof(KeyLifecycleState.Retained) or nameof(KeyLifecycleState.Provisioning)))
            {
                await AuditDenial("state");
                throw new PayloadKeyDeniedException();
            }
            // The transition passes the state it expects to leave, read just above, which lets the
            // store match the move against the current record.
            await store.TransitionAsync(scopeKeyText, key.KeyId, key.KeyVersion,
                ParseLifecycleStateOrDeny(record.State), KeyLifecycleState.Revoked, actorRef, reason,
                DateTimeOffset.UtcNow, token);
            // The store transition has already committed at this point, so a false result still
            // leaves the key Revoked in the store; the caller only sees a denial audited as
            // "propagation".
            if (!_denyCache.TrySetDeny(scopeKeyText, key.KeyId, key.KeyVersion, _restoreDenyRetention))
            {
                // Lost tombstone after a committed authoritative transition: fail closed.
                await AuditDenial("propagation");
                throw new PayloadKeyDeniedException();
            }
            await AuditAsync("revoke", scope, key.KeyId, key.KeyVersion, "allowed", string.Empty, token);
        }
        catch (PayloadKeyDeniedException)
        {
            if (!denialAudited)
            {
                await AuditDenial("rejected");
            }
            throw;
        }
        catch (Exception ex) when (ex is MongoDB.Driver.MongoException or TimeoutException
            or OperationCanceledException or RedisDenyCache.RedisUnavailableException)
        {
            await AuditDenial("backend");
            throw new PayloadKeyDeniedException();
        }
    }

    /// <summary>
    /// Moves a Revoked or Retained key version back to Active under a two-person authorization,
    /// then removes its Redis tombstone.
    /// </summary>
    public async Task RestoreAsync(RestorationAuthorization authorization, CancellationToken ct)
    {
        // Validation of the authorization happens before the deadline and is not audited.
        authorization.Validate();
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        (BoundaryStoreBase store, CancellationToken token) = await EnsureOperationalAsync(deadline);
        PayloadKeyScope scope = authorization.TargetScope;
        string scopeKeyText = MongoBoundaryStore.ScopeKeyOf(scope);
        try
        {
            // Maker-checker: requestor and approver must be distinct actors.
            if (string.Equals(authorization.RequestorActorRef, authorization.ApproverActorRef,
                StringComparison.Ordinal))
            {
                throw new PayloadKeyDeniedException();
            }
            // The authorization is short-lived, and the store consumes the grant so it
            // cannot be replayed.
            if (authorization.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                throw new PayloadKeyDeniedException();
            }
            // The grant call comes before the key lookup and the state check, so a restore refused
            // on state has still passed through the grant step.
            await store.ConsumeRestorationGrantAsync(authorization, scopeKeyText, token);
            // Only a Revoked or Retained key version is restorable; the key id resolves
            // through the lifecycle records of the scope.
            KekLifecycleRecord? snapshotRecord = await store.GetAuthoritativeAsync(scopeKeyText,
                await ResolveRestoreKeyIdAsync(store, scopeKeyText, authorization, token),
                authorization.TargetKeyVersion, token);
            if (snapshotRecord.State is not (nameof(KeyLifecycleState.Revoked) or nameof(KeyLifecycleState.Retained)))
            {
                throw new PayloadKeyDeniedException();
            }
            string snapshotKeyId = snapshotRecord.KeyId;
            // The restore reason combines the literal "restore:" with the incident or change
            // reference, and the requestor is recorded as the actor.
            await store.TransitionAsync(scopeKeyText, snapshotKeyId, authorization.TargetKeyVersion,
                ParseLifecycleStateOrDeny(snapshotRecord.State), KeyLifecycleState.Active,
                authorization.RequestorActorRef,
                $"restore:{authorization.IncidentOrChangeRef}", DateTimeOffset.UtcNow, token);
            // Remove the tombstone only after the transition. If the removal fails, a
            // compensating transition back to Revoked keeps Active from persisting while
            // the tombstone is still in place.
            try
            {
                _denyCache.RemoveDeny(scopeKeyText, snapshotKeyId, authorization.TargetKeyVersion);
            }
            catch (RedisDenyCache.RedisUnavailableException)
            {
                // The rollback starts from Active, the state just written; the rethrown Redis
                // exception then reaches the outer catch, is audited as "backend" and is returned
                // as a denial.
                await store.TransitionAsync(scopeKeyText, snapshotKeyId, authorization.TargetKeyVersion,
                    KeyLifecycleState.Active, KeyLifecycleState.Revoked,
                    "system:restore-convergence", "deny-entry-removal-unverified",
                    DateTimeOffset.UtcNow, token);
                throw;
            }
            // On success the incident or change reference is stored as the audit reason; denied
            // entries below carry an empty key id because the id may not have been resolved.
            await AuditAsync("restore", scope, snapshotKeyId, authorization.TargetKeyVersion,
                "allowed", authorization.IncidentOrChangeRef, token);
        }
        catch (PayloadKeyDeniedException)
        {
            await AuditAsync("restore", scope, string.Empty, authorization.TargetKeyVersion,
                "denied", "rejected", token);
            throw;
        }
        catch (Exception ex) when (ex is MongoDB.Driver.MongoException or TimeoutException
            or OperationCanceledException or RedisDenyCache.RedisUnavailableException)
        {
            await AuditAsync("restore", scope, string.Empty, authorization.TargetKeyVersion,
                "denied", "backend", token);
            throw new PayloadKeyDeniedException();
        }
    }

    /// <summary>
    /// Converts a stored state string to the enum and denies on unknown text instead of throwing a
    /// parse error.
    /// </summary>
    private static KeyLifecycleState ParseLifecycleStateOrDeny(string state)
    {
        if (!Enum.TryParse<KeyLifecycleState>(state, out KeyLifecycleState parsed))
        {
            throw new PayloadKeyDeniedException();
        }
        return parsed;
    }

    /// <summary>
    /// Builds a MongoDB filter on scope key and target version and takes the key id of the record
    /// the store returns; no match denies.
    /// </summary>
    private static async Task<string> ResolveRestoreKeyIdAsync(BoundaryStoreBase store, string scopeKey,
        RestorationAuthorization authorization, CancellationToken token)
    {
        MongoDB.Driver.FilterDefinition<KekLifecycleRecord> filter = MongoDB.Driver.Builders<KekLifecycleRecord>.Filter.And(
            MongoDB.Driver.Builders<KekLifecycleRecord>.Filter.Eq(x => x.ScopeKey, scopeKey),
            MongoDB.Driver.Builders<KekLifecycleRecord>.Filter.Eq(x => x.KeyVersion, authorization.TargetKeyVersion));
        KekLifecycleRecord? record = await store.FindLifecycleAsync(filter, token);
        return record?.KeyId ?? throw new PayloadKeyDeniedException();
    }

    /// <summary>
    /// Appends one record stamped with a fresh id and the current time. A denial from the sink is
    /// rethrown as a new PayloadKeyDeniedException, and other sink exceptions pass through
    /// unchanged.
    /// </summary>
    private async Task AuditAsync(string operation, PayloadKeyScope scope, string keyId, long keyVersion,
        string result, string reason, CancellationToken token)
    {
        try
        {
            await _auditSink.AppendAsync(new PayloadKeyAuditRecord(operation, scope, keyId, keyVersion, result,
                reason, ActorRefFor(operation), string.Empty, Guid.NewGuid().ToString("N"),
                DateTimeOffset.UtcNow), token);
        }
        catch (PayloadKeyDeniedException)
        {
            throw new PayloadKeyDeniedException();
        }
    }

    /// <summary>
    /// Example: consumer "billing" and operation "wrap" give "boundary:billing:wrap".
    /// </summary>
    private string ActorRefFor(string operation)
        => $"boundary:{_options.ConsumerIdentity}:{operation}";

    /// <summary>
    /// Test surface: provisions a new key version for the scope, so the old version stays
    /// available for rewrap tests. Not exposed on the public interface.
    /// </summary>
    internal async Task<KeyReference> ProvisionNewVersionForTestingAsync(PayloadKeyScope scope, CancellationToken ct)
    {
        scope.Validate();
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        (BoundaryStoreBase store, CancellationToken token) = await EnsureOperationalAsync(deadline);
        if (store is not MongoBoundaryStore mongoStore)
        {
            throw new PayloadKeyDeniedException();
        }
        string scopeKeyText = MongoBoundaryStore.ScopeKeyOf(scope);
        try
        {
            (string keyId, long version) = await mongoStore.ProvisionNewVersionAsync(scopeKeyText,
                DateTimeOffset.UtcNow, token);
            await AuditAsync("provision-new-version", scope, keyId, version, "allowed", string.Empty, token);
            return new KeyReference(keyId, version, PkbWrap1.ProfileId, KeyLifecycleState.Active);
        }
        catch (PayloadKeyDeniedException)
        {
            await AuditAsync("provision-new-version", scope, string.Empty, 0, "denied", "rejected", token);
            throw;
        }
        catch (Exception ex) when (ex is MongoDB.Driver.MongoException or TimeoutException or OperationCanceledException)
        {
            await AuditAsync("provision-new-version", scope, string.Empty, 0, "denied", "backend", token);
            throw new PayloadKeyDeniedException();
        }
    }

    /// <summary>
    /// Safe to call more than once, because the flag makes later calls return at once; after the
    /// first call, every key operation throws ObjectDisposedException.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Both subkeys are zeroed in place, so a store or sink that holds these same arrays also
        // sees zeroes afterwards.
        CryptographicOperations.ZeroMemory(_kekWrapKey);
        CryptographicOperations.ZeroMemory(_integrityKey);
        // The audit sink is disposed only when the boundary created it.
        if (_auditSinkOwned)
        {
            await _auditSink.DisposeAsync();
        }
        // The deny cache is always disposed, since the boundary always creates it itself.
        _denyCache.Dispose();
    }
}
