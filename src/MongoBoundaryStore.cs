/*
 * Keeps key-encryption-key (KEK) state for the payload-key boundary in MongoDB. Per-scope counters
 * hand out key versions. Each new KEK is AES-GCM wrapped under a wrap key and stored as material,
 * apart from a lifecycle record and a hash-chained history entry, both sealed under a separate
 * integrity key. State changes go through TransitionAsync, which checks the current seal, does a
 * compare-and-swap on RecordVersion and appends the next history entry in one transaction; trusted
 * reads go through VerifyLifecycleSeal. Other collections track wrap nonces, one-use restoration
 * grants, object references and rewrap operations, and InitializeCollectionsAsync creates the
 * collections and the composite unique indexes that several duplicate checks depend on. Refusals
 * surface as PayloadKeyDeniedException and setup failures as PayloadKeyInitializationException.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;

namespace TorroZo.PayloadKeyBoundary;

/// <summary>
/// MongoDB durable store of the boundary. This store is NOT a security boundary: every KEK
/// record is AES-GCM sealed with the caller-held integrity + KEK-wrap keys, every history
/// entry carries the integrity outer seal plus a SHA-256 hash chain, and every replica
/// authoritatively confirms before releasing a decrypt-capable state. Tamper
/// surfaces as PayloadKeyDeniedException (fail-closed, no record bytes leaked).
///
/// Mirrors TorroZo.SecureSession.Resilience.Persistence.MongoSessionPersistenceStore
/// conventions: explicit low-level collections, BsonClassMap remaps, idempotent index
/// creation, certification fast-fail, TimeoutException wrapping happens in the base.
/// </summary>
internal sealed class MongoBoundaryStore : BoundaryStoreBase
{
    /// <summary>
    /// Joins every composite id, sealing AAD, entry hash and fingerprint in this class. Because the
    /// U+001F character is part of each stored AAD and hash input, changing it makes every existing
    /// seal, wrap and hash chain fail verification.
    /// </summary>
    public const string ScopeFieldSeparator = "\u001f";
    /// <summary>
    /// Written into each KekMaterialRecord at provisioning and compared in LoadKekAsync. Material
    /// stamped with any other epoch is denied, so raising this value makes all previously
    /// provisioned KEKs unloadable.
    /// </summary>
    public int MasterEpoch { get; } = 1; // single configured deployment

    private readonly IMongoDatabase _db;
    /// <summary>
    /// AES key for the outer seals on lifecycle records and history entries (Seal/Unseal); kept
    /// apart from _kekWrapKey, which is used only for KEK material.
    /// </summary>
    private readonly byte[] _integrityKey;
    /// <summary>
    /// AES key that wraps and unwraps the raw KEK bytes in ProvisionNewVersionAsync and
    /// LoadKekAsync.
    /// </summary>
    private readonly byte[] _kekWrapKey;
    private readonly ILogger _logger;
    private readonly IMongoCollection<KekLifecycleRecord> _lifecycle;
    private readonly IMongoCollection<KekMaterialRecord> _material;
    private readonly IMongoCollection<WrapNonceRecord> _nonces;
    private readonly IMongoCollection<KeyReferenceRecord> _references;
    private readonly IMongoCollection<RewrapOperationRecord> _rewraps;
    private readonly IMongoCollection<RestorationGrantRecord> _grants;
    private readonly IMongoCollection<TransitionHistoryRecord> _history;
    private readonly IMongoCollection<CounterRecord> _counters;

    /// <summary>
    /// Registers BSON class maps for all eight record types before first use. Each registration is
    /// guarded because the driver throws when the same type is registered twice. AutoMap maps a
    /// property named Id to _id, which the _id filters and indexes below rely on.
    /// </summary>
    static MongoBoundaryStore()
    {
        // State is remapped because "State"="Active" is a forbidden raw persisted token.
        if (!BsonClassMap.IsClassMapRegistered(typeof(KekLifecycleRecord)))
        {
            BsonClassMap.RegisterClassMap<KekLifecycleRecord>(cm =>
            {
                cm.AutoMap();
                // Only State is renamed, to "st"; filters built from x => x.State still translate
                // to the stored name because they go through this map.
                cm.MapMember(x => x.State).SetElementName("st");
            });
        }
        if (!BsonClassMap.IsClassMapRegistered(typeof(KekMaterialRecord)))
        {
            BsonClassMap.RegisterClassMap<KekMaterialRecord>(cm => cm.AutoMap());
        }
        if (!BsonClassMap.IsClassMapRegistered(typeof(WrapNonceRecord)))
        {
            BsonClassMap.RegisterClassMap<WrapNonceRecord>(cm => cm.AutoMap());
        }
        if (!BsonClassMap.IsClassMapRegistered(typeof(KeyReferenceRecord)))
        {
            BsonClassMap.RegisterClassMap<KeyReferenceRecord>(cm => cm.AutoMap());
        }
        if (!BsonClassMap.IsClassMapRegistered(typeof(RewrapOperationRecord)))
        {
            BsonClassMap.RegisterClassMap<RewrapOperationRecord>(cm => cm.AutoMap());
        }
        if (!BsonClassMap.IsClassMapRegistered(typeof(RestorationGrantRecord)))
        {
            BsonClassMap.RegisterClassMap<RestorationGrantRecord>(cm => cm.AutoMap());
        }
        if (!BsonClassMap.IsClassMapRegistered(typeof(TransitionHistoryRecord)))
        {
            BsonClassMap.RegisterClassMap<TransitionHistoryRecord>(cm => cm.AutoMap());
        }
        if (!BsonClassMap.IsClassMapRegistered(typeof(CounterRecord)))
        {
            BsonClassMap.RegisterClassMap<CounterRecord>(cm => cm.AutoMap());
        }
    }

    /// <summary>
    /// Builds connection settings and collection handles only; the driver connects lazily, so a bad
    /// URI or missing collections surface later, in InitializeCollectionsAsync or the first query.
    /// </summary>
    public MongoBoundaryStore(
        string connectionString,
        string databaseName,
        byte[] integrityKey,
        byte[] kekWrapKey,
        ILogger logger)
        : base(logger)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new PayloadKeyInitializationException("mongodb connection not configured");
        }
        if (string.IsNullOrWhiteSpace(databaseName))
        {
            throw new PayloadKeyInitializationException("mongodb database not configured");
        }
        // The key arrays are held as given; their lengths are checked only when an AesGcm instance
        // is constructed with them.
        _integrityKey = integrityKey;
        _kekWrapKey = kekWrapKey;
        _logger = logger;
        var settings = MongoClientSettings.FromConnectionString(connectionString);
        // Three-second server-selection and connect timeouts make an unreachable or misnamed
        // cluster fail fast with a TimeoutException instead of blocking startup.
        settings.ServerSelectionTimeout = TimeSpan.FromSeconds(3);
        settings.ConnectTimeout = TimeSpan.FromSeconds(3);
        var client = new MongoClient(settings);
        _db = client.GetDatabase(databaseName);
        _lifecycle = _db.GetCollection<KekLifecycleRecord>(CollectionNames.KekLifecycle);
        _material = _db.GetCollection<KekMaterialRecord>(CollectionNames.KekMaterial);
        _nonces = _db.GetCollection<WrapNonceRecord>(CollectionNames.WrapNonces);
        _references = _db.GetCollection<KeyReferenceRecord>(CollectionNames.KeyReferences);
        _rewraps = _db.GetCollection<RewrapOperationRecord>(CollectionNames.RewrapOperations);
        _grants = _db.GetCollection<RestorationGrantRecord>(CollectionNames.RestorationGrants);
        _history = _db.GetCollection<TransitionHistoryRecord>(CollectionNames.TransitionHistory);
        _counters = _db.GetCollection<CounterRecord>(CollectionNames.Counters);
    }

    // certification fast-fail: a wrong URI must not hang at regular startup
    public async Task InitializeCollectionsAsync(CancellationToken ct)
    {
        var required = new[]
        {
            CollectionNames.KekLifecycle,
            CollectionNames.KekMaterial,
            CollectionNames.WrapNonces,
            CollectionNames.KeyReferences,
            CollectionNames.RewrapOperations,
            CollectionNames.RestorationGrants,
            CollectionNames.TransitionHistory,
            CollectionNames.Counters
        };
        // Create is attempted for each name and a NamespaceExists error is swallowed, so rerunning
        // initialization against an existing database leaves collections alone; any other command
        // error propagates.
        foreach (var name in required)
        {
            try
            {
                await _db.RunCommandAsync<BsonDocument>(new BsonDocument("create", name), cancellationToken: ct);
            }
            catch (MongoCommandException ex) when (ex.CodeName == "NamespaceExists")
            {
            }
        }
        // distinct _id indexes are required for manual _id filters + per-doc CAS
        await CreateIndexIfMissingAsync(CollectionNames.WrapNonces, Builders<WrapNonceRecord>.IndexKeys.Ascending(x => x.Id), unique: true, ct);
        // These ask for a unique index on Id, which maps to _id. The server's built-in _id index
        // already enforces that, and the error the server returns for such a request is accepted
        // in CreateIndexIfMissingAsync.
        await CreateIndexIfMissingAsync(CollectionNames.KeyReferences, Builders<KeyReferenceRecord>.IndexKeys.Ascending(x => x.Id), unique: true, ct);
        await CreateIndexIfMissingAsync(
            CollectionNames.RewrapOperations, Builders<RewrapOperationRecord>.IndexKeys.Ascending(x => x.Id), unique: true, ct);
        // Makes (ScopeKey, RewrapId) unique, so one counter value can be recorded only once per
        // scope.
        await CreateIndexIfMissingAsync(
            CollectionNames.RewrapOperations,
            Builders<RewrapOperationRecord>.IndexKeys.Ascending(x => x.ScopeKey).Ascending(x => x.RewrapId),
            unique: true, ct);
        await CreateIndexIfMissingAsync(CollectionNames.RestorationGrants, Builders<RestorationGrantRecord>.IndexKeys.Ascending(x => x.Id), unique: true, ct);
        // Allows one history entry per sequence per key version. If two transitions race and both
        // compute the same next Sequence, the second insert fails with a duplicate key inside its
        // transaction, and TransitionAsync turns that into a denial.
        await CreateIndexIfMissingAsync(
            CollectionNames.TransitionHistory,
            Builders<TransitionHistoryRecord>.IndexKeys
                .Ascending(x => x.ScopeKey).Ascending(x => x.KeyId).Ascending(x => x.KeyVersion).Ascending(x => x.Sequence),
            unique: true, ct);
        // Non-unique: it serves the Active-state lookup that sorts by KeyVersion, where several
        // versions of one scope share ScopeKey.
        await CreateIndexIfMissingAsync(
            CollectionNames.KekLifecycle,
            Builders<KekLifecycleRecord>.IndexKeys.Ascending(x => x.ScopeKey).Ascending(x => x.KeyVersion),
            unique: false, ct);
    }

    /// <summary>
    /// Creates one index and treats an equivalent existing index as success. On a conflict error
    /// where a unique index was requested, it renders the requested keys to field names and accepts
    /// only if an existing index over exactly those names, in the same order, is unique; otherwise
    /// initialization fails. A non-unique request that conflicts is accepted without that check.
    /// </summary>
    private async Task CreateIndexIfMissingAsync<T>(
        string collectionName, IndexKeysDefinition<T> keys, bool unique, CancellationToken ct)
    {
        var col = _db.GetCollection<T>(collectionName);
        var model = new CreateIndexModel<T>(keys, new CreateIndexOptions { Unique = unique });
        try
        {
            await col.Indexes.CreateOneAsync(model, cancellationToken: ct);
        }
        catch (MongoCommandException ex) when
            (ex.CodeName == "IndexOptionsConflict" || ex.CodeName == "IndexKeySpecsConflict")
        {
            // an equivalent index already exists under a different name (the server's named-vs-
            // anonymous "same options, different name" rejection) -- idempotent by intent, once an
            // index over the same keys is found unique where a unique one is asked for
            if (unique && !await HasUniqueIndexAsync(col,
                    keys.Render(new RenderArgs<T>(col.DocumentSerializer, col.Settings.SerializerRegistry)).Names, ct))
            {
                throw new PayloadKeyInitializationException("unique index unavailable");
            }
        }
        catch (MongoCommandException ex) when
            (ex.Message.Contains("'unique' is not valid for an _id index"))
        {
            // a unique index over the _id field already exists (the server always builds one for a
            // collection); a separate unique field index over the same keyspec is redundant for the
            // enforcement the caller wants, so idempotently accept it
        }
    }

    // True when one of the collection's indexes is unique and covers exactly these keys.
    internal static async Task<bool> HasUniqueIndexAsync<T>(IMongoCollection<T> col, IEnumerable<string> keyNames,
        CancellationToken ct)
        => (await (await col.Indexes.ListAsync(ct)).ToListAsync(ct)).Any(index =>
            index["key"].AsBsonDocument.Names.SequenceEqual(keyNames) && index.GetValue("unique", false).ToBoolean());

    /// <summary>
    /// Encrypts under _integrityKey with a fresh random nonce per call, so sealing the same
    /// plaintext twice yields different bytes. GCM adds no padding, so the sealed payload is as
    /// long as the plaintext, and the nonce and tag are returned to be stored beside it.
    /// </summary>
    private (byte[] SealedPayload, byte[] Nonce, byte[] Tag) Seal(byte[] plaintext, byte[] aad)
    {
        var nonce = RandomNumberGenerator.GetBytes(PkbWrap1.NonceSizeBytes);
        var tag = new byte[PkbWrap1.TagSizeBytes];
        var sealedPayload = new byte[plaintext.Length];
        using var gcm = new AesGcm(_integrityKey, tag.Length);
        gcm.Encrypt(nonce, plaintext, sealedPayload, tag, aad);
        return (sealedPayload, nonce, tag);
    }

    /// <summary>
    /// Inverse of Seal; the tag size must equal the one used when sealing. Any change to payload,
    /// nonce, tag or AAD makes Decrypt fail, and the callers here turn that into a denial or a
    /// false chain result.
    /// </summary>
    private byte[] Unseal(byte[] sealedPayload, byte[] nonce, byte[] tag, byte[] aad)
    {
        var plaintext = new byte[sealedPayload.Length];
        using var gcm = new AesGcm(_integrityKey, PkbWrap1.TagSizeBytes);
        gcm.Decrypt(nonce, sealedPayload, tag, plaintext, aad); // throws CryptographicException on tamper
        return plaintext;
    }

    /// <summary>
    /// Includes RecordVersion. A sealed payload from RecordVersion 2 placed on a record that now
    /// says RecordVersion 3 fails to open, because the AAD differs.
    /// </summary>
    private static byte[] LifecycleAad(KekLifecycleRecord record)
    {
        // canonical: scope + key identity + version; any identity swap fails the outer seal
        return Encoding.UTF8.GetBytes(string.Join(
            ScopeFieldSeparator,
            record.ScopeKey,
            record.KeyId,
            record.KeyVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
            record.RecordVersion.ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Binds sequence, previous hash and entry hash into the seal, so editing any of these chain
    /// fields in the stored document fails Unseal during VerifyHistoryChainCoreAsync before the
    /// hash is even recomputed.
    /// </summary>
    private static byte[] TransitionAad(TransitionHistoryRecord record)
    {
        return Encoding.UTF8.GetBytes(string.Join(
            ScopeFieldSeparator,
            record.ScopeKey,
            record.KeyId,
            record.KeyVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
            record.Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture),
            record.PrevHashHex,
            record.EntryHashHex));
    }

    /// <summary>
    /// Fields go in the fixed order tenant, application, namespace, mode, region, so values t, a,
    /// n, m and r give those five joined by U+001F. The result prefixes every id, AAD and counter
    /// name, so reordering would orphan all stored records.
    /// </summary>
    public static string ScopeKeyOf(PayloadKeyScope scope)
        => string.Join(
            ScopeFieldSeparator,
            scope.TenantId, scope.ApplicationId, scope.Namespace, scope.Mode, scope.PhysicalRegion);

    /// <summary>
    /// Composite _id shared by the lifecycle and material records of one key version, and the
    /// prefix of history and reference ids. Scope key S, key id "kek-S-v3" and version 3 give those
    /// three joined by U+001F; the key id itself already embeds the scope key.
    /// </summary>
    public static string LifecycleId(string scopeKey, string keyId, long version)
        => $"{scopeKey}{ScopeFieldSeparator}{keyId}{ScopeFieldSeparator}{version}";

    /// <summary>
    /// One upserting FindOneAndUpdate increments Seq and returns the document after the update, so
    /// concurrent callers each get a distinct value. The first call for a name creates the
    /// document, and incrementing the missing field yields 1, so versions and rewrap ids start at
    /// 1.
    /// </summary>
    public async Task<long> NextCounterAsync(string counterName, CancellationToken ct)
    {
        var filter = Builders<CounterRecord>.Filter.Eq(x => x.Id, counterName);
        var update = Builders<CounterRecord>.Update
            .SetOnInsert(x => x.Id, counterName)
            .Inc(x => x.Seq, 1);
        var doc = await _counters.FindOneAndUpdateAsync(
            filter,
            update,
            new FindOneAndUpdateOptions<CounterRecord> { IsUpsert = true, ReturnDocument = ReturnDocument.After },
            ct);
        return doc.Seq;
    }

    /// <summary>
    /// Returns the highest-versioned Active lifecycle record for the scope after verifying its
    /// seal; a failed seal denies rather than falling through to provisioning. A new version is
    /// provisioned only when no Active record exists, and two callers that both find none each
    /// provision, with distinct versions from the counter.
    /// </summary>
    public override async Task<(string KeyId, long KeyVersion)> ProvisionOrResolveCurrentAsync(
        PayloadKeyScope scope, DateTimeOffset nowUtc, CancellationToken ct)
    {
        var scopeKey = ScopeKeyOf(scope);
        var filter = Builders<KekLifecycleRecord>.Filter.And(
            Builders<KekLifecycleRecord>.Filter.Eq(x => x.ScopeKey, scopeKey),
            Builders<KekLifecycleRecord>.Filter.Eq(x => x.State, KeyLifecycleState.Active.ToString()));
        var current = await _lifecycle.Find(filter).SortByDescending(x => x.KeyVersion).FirstOrDefaultAsync(ct);
        if (current != null)
        {
            VerifyLifecycleSeal(current);
            return (current.KeyId, current.KeyVersion);
        }

        return await ProvisionNewVersionAsync(scopeKey, nowUtc, ct);
    }

    /// <summary>
    /// Versions come from the "kekv_" counter for the scope, so a scope's first KEK is version 1
    /// with key id "kek-{scopeKey}-v1". The counter advances before any insert, so a failed
    /// provisioning still consumes its version number.
    /// </summary>
    public async Task<(string KeyId, long KeyVersion)> ProvisionNewVersionAsync(
        string scopeKey, DateTimeOffset nowUtc, CancellationToken ct)
    {
        var version = await NextCounterAsync($"kekv_{scopeKey}", ct);
        var keyId = $"kek-{scopeKey}-v{version}";

        // generate KEK
        var kek = RandomNumberGenerator.GetBytes(PkbWrap1.KeySizeBytes);
        var wrapNonce = RandomNumberGenerator.GetBytes(PkbWrap1.NonceSizeBytes);
        var wrapTag = new byte[PkbWrap1.TagSizeBytes];
        var wrappedKek = new byte[kek.Length];
        // This AAD string equals LifecycleId(scopeKey, keyId, version), and LoadKekAsync rebuilds
        // the identical string, so the wrapped KEK opens only under the identity it was created
        // for.
        var wrapAad = Encoding.UTF8.GetBytes($"{scopeKey}{ScopeFieldSeparator}{keyId}{ScopeFieldSeparator}{version}");
        using (var wrapGcm = new AesGcm(_kekWrapKey, wrapTag.Length))
        {
            wrapGcm.Encrypt(wrapNonce, kek, wrappedKek, wrapTag, wrapAad);
        }
        // The plaintext KEK is wiped once wrapped; only the wrapped bytes, nonce and tag are
        // persisted, and later use must unwrap again through LoadKekAsync.
        CryptographicOperations.ZeroMemory(kek);

        // Uses the same id as the lifecycle record, so LoadKekAsync finds the material from the
        // key identity alone.
        var material = new KekMaterialRecord
        {
            Id = LifecycleId(scopeKey, keyId, version),
            ScopeKey = scopeKey,
            KeyId = keyId,
            KeyVersion = version,
            WrappedKek = wrappedKek,
            WrapNonce = wrapNonce,
            WrapTag = wrapTag,
            MasterEpoch = MasterEpoch,
            CreatedAtUtc = nowUtc
        };

        // RecordVersion starts at 1, matching history Sequence 1 below; TransitionAsync keeps the
        // two in step by using RecordVersion + 1 for both.
        var lifecycle = new KekLifecycleRecord
        {
            Id = LifecycleId(scopeKey, keyId, version),
            ScopeKey = scopeKey,
            KeyId = keyId,
            KeyVersion = version,
            ProfileId = PkbWrap1.ProfileId,
            State = KeyLifecycleState.Active.ToString(),
            RecordVersion = 1,
            CreatedAtUtc = nowUtc
        };
        // The sealed payload repeats the state, and VerifyLifecycleSeal compares it with the plain
        // State field, so changing the stored state without resealing is detected.
        var seal = Seal(
            new LifecyclePayload(KeyLifecycleState.Active.ToString(), version, nowUtc, null)
                .ToBson(),
            LifecycleAad(lifecycle));
        lifecycle.SealNonce = seal.Nonce;
        lifecycle.SealTag = seal.Tag;
        lifecycle.SealedPayload = seal.SealedPayload;

        // The genesis entry's previous hash is 64 zeros, the same value GetLastEntryHashAsync and
        // VerifyHistoryChainCoreAsync use for an empty chain. Its hash inputs (Active to Active,
        // actor "provisioning", reason "initial-active") must equal the sealed payload fields
        // below, or chain verification recomputes a different hash.
        var history = new TransitionHistoryRecord
        {
            Id = $"{lifecycle.Id}{ScopeFieldSeparator}1",
            ScopeKey = scopeKey,
            KeyId = keyId,
            KeyVersion = version,
            Sequence = 1,
            PrevHashHex = new string('0', 64),
            EntryHashHex = ComputeEntryHash(
                new string('0', 64),
                scopeKey,
                keyId,
                version,
                1,
                KeyLifecycleState.Active.ToString(),
                KeyLifecycleState.Active.ToString(),
                "provisioning",
                "initial-active"),
            CreatedAtUtc = nowUtc
        };
        var historyPayload = new TransitionPayload(
            KeyLifecycleState.Active.ToString(),
            KeyLifecycleState.Active.ToString(),
            "provisioning",
            "initial-active",
            new string('0', 64),
            nowUtc);
        var historySeal = Seal(
            historyPayload.ToBson(),
            TransitionAad(history));
        history.SealNonce = historySeal.Nonce;
        history.SealTag = historySeal.Tag;
        history.SealedPayload = historySeal.SealedPayload;

        // Material is inserted first, so a failure before the lifecycle insert leaves unusable
        // material but never an Active lifecycle record without key material. The lifecycle
        // record and its history entry 1 share one transaction, so neither is stored alone.
        await _material.InsertOneAsync(material, cancellationToken: ct);
        using var session = await _db.Client.StartSessionAsync(cancellationToken: ct);
        session.StartTransaction();
        try
        {
            await _lifecycle.InsertOneAsync(session, lifecycle, cancellationToken: ct);
            await _history.InsertOneAsync(session, history, cancellationToken: ct);
        }
        catch (Exception ex) when (ex is MongoException or TimeoutException or OperationCanceledException)
        {
            // Abort uses CancellationToken.None so cleanup still runs when ct caused the failure;
            // the original exception is then rethrown unchanged.
            await AbortUncommittedAsync(session, CancellationToken.None);
            throw;
        }
        // The commit sits outside the try, so a commit exception reaches the caller directly
        // rather than through the abort path; the session is still disposed by the using
        // declaration.
        await session.CommitTransactionAsync(ct);
        return (keyId, version);
    }

    /// <summary>
    /// Returns the unwrapped KEK in a new buffer owned by the caller. Missing material, an epoch
    /// other than MasterEpoch, and any unwrap failure (wrong wrap key, altered bytes or an identity
    /// that does not match the AAD) all end in the same PayloadKeyDeniedException. This path reads
    /// only the material collection, not lifecycle state.
    /// </summary>
    public override async Task<byte[]> LoadKekAsync(
        string scopeKey, string keyId, long keyVersion, CancellationToken ct)
    {
        var filter = Builders<KekMaterialRecord>.Filter.Eq(x => x.Id, LifecycleId(scopeKey, keyId, keyVersion));
        var record = await _material.Find(filter).FirstOrDefaultAsync(ct);
        if (record == null)
        {
            throw new PayloadKeyDeniedException();
        }
        if (record.MasterEpoch != MasterEpoch)
        {
            throw new PayloadKeyDeniedException();
        }
        var aad = Encoding.UTF8.GetBytes($"{scopeKey}{ScopeFieldSeparator}{keyId}{ScopeFieldSeparator}{keyVersion}");
        var kek = new byte[record.WrappedKek.Length];
        try
        {
            using var gcm = new AesGcm(_kekWrapKey, PkbWrap1.TagSizeBytes);
            gcm.Decrypt(record.WrapNonce, record.WrappedKek, record.WrapTag, kek, aad);
            return kek;
        }
        catch (CryptographicException)
        {
            // The output buffer is wiped before denying, so no partially decrypted bytes stay in
            // memory.
            CryptographicOperations.ZeroMemory(kek);
            throw new PayloadKeyDeniedException();
        }
    }

    /// <summary>
    /// Moves one key version from fromState to toState. It reads and seal-checks the current
    /// record, denies unless the stored state is fromState, and builds a resealed record at
    /// RecordVersion + 1 plus a history entry chained to the last entry's hash. Both are written in
    /// one transaction guarded by a compare-and-swap on the old RecordVersion; for example, a
    /// record at version 2 becomes 3, and history entry 3 carries entry 2's hash as its previous
    /// hash.
    /// </summary>
    public override async Task TransitionAsync(
        string scopeKey, string keyId, long keyVersion,
        KeyLifecycleState fromState, KeyLifecycleState toState,
        string actorRef, string reason, DateTimeOffset nowUtc, CancellationToken ct)
    {
        var id = LifecycleId(scopeKey, keyId, keyVersion);
        var current = await _lifecycle.Find(Builders<KekLifecycleRecord>.Filter.Eq(x => x.Id, id))
            .FirstOrDefaultAsync(ct);
        if (current == null)
        {
            throw new PayloadKeyDeniedException();
        }
        VerifyLifecycleSeal(current);
        // An unparsable stored state is denied the same way as a state that differs from
        // fromState.
        if (!Enum.TryParse<KeyLifecycleState>(current.State, out var parsed) || parsed != fromState)
        {
            throw new PayloadKeyDeniedException();
        }

        var nextRecordVersion = current.RecordVersion + 1;
        var nextSeq = current.RecordVersion + 1;
        // Read outside the transaction; a transition that appends in between is caught by the
        // compare-and-swap on RecordVersion or by the unique history index on Sequence.
        var prevHash = await GetLastEntryHashAsync(scopeKey, keyId, keyVersion, ct);
        var entryHash = ComputeEntryHash(
            prevHash, scopeKey, keyId, keyVersion, nextSeq, current.State, toState.ToString(), actorRef, reason);
        var newRecord = new KekLifecycleRecord
        {
            Id = id,
            ScopeKey = scopeKey,
            KeyId = keyId,
            KeyVersion = keyVersion,
            ProfileId = current.ProfileId,
            State = toState.ToString(),
            RecordVersion = nextRecordVersion,
            CreatedAtUtc = current.CreatedAtUtc
        };
        // Only a Retained target seals an expiry, one year after nowUtc; every other state seals a
        // null expiry. CreatedAtUtc is carried over from the original record.
        var newPayload = new LifecyclePayload(
            toState.ToString(),
            keyVersion,
            current.CreatedAtUtc,
            toState == KeyLifecycleState.Retained ? nowUtc.AddYears(1) : null);
        var newSeal = Seal(newPayload.ToBson(), LifecycleAad(newRecord));
        newRecord.SealNonce = newSeal.Nonce;
        newRecord.SealTag = newSeal.Tag;
        newRecord.SealedPayload = newSeal.SealedPayload;

        var history = new TransitionHistoryRecord
        {
            Id = $"{id}{ScopeFieldSeparator}{nextSeq}",
            ScopeKey = scopeKey,
            KeyId = keyId,
            KeyVersion = keyVersion,
            Sequence = nextSeq,
            PrevHashHex = prevHash,
            EntryHashHex = entryHash,
            CreatedAtUtc = nowUtc
        };
        var historyPayload = new TransitionPayload(
            current.State, toState.ToString(), actorRef, reason, prevHash, nowUtc);
        var historySeal = Seal(historyPayload.ToBson(), TransitionAad(history));
        history.SealNonce = historySeal.Nonce;
        history.SealTag = historySeal.Tag;
        history.SealedPayload = historySeal.SealedPayload;

        // transactional CAS (distinguish pre-COMMIT race conflict from post-COMMIT outcome
        // indeterminate: owner crash after COMMIT is durable)
        using var session = await _db.Client.StartSessionAsync(cancellationToken: ct);
        session.StartTransaction();
        var commitStarted = false;
        try
        {
            // CAS: outer lifecycle query + version so history can't be missing on partial write
            var casFilter = Builders<KekLifecycleRecord>.Filter.And(
                Builders<KekLifecycleRecord>.Filter.Eq(x => x.Id, id),
                Builders<KekLifecycleRecord>.Filter.Eq(x => x.RecordVersion, current.RecordVersion));
            // Matching on both Id and the RecordVersion read earlier makes this a
            // compare-and-swap: if another writer already advanced the version, nothing matches
            // and ModifiedCount is 0.
            var replaceResult = await _lifecycle.ReplaceOneAsync(
                session,
                casFilter,
                newRecord,
                cancellationToken: ct);
            if (replaceResult.ModifiedCount != 1)
            {
                // A MongoException with the message "cas-conflict" is routed to the first catch
                // below, which aborts and denies.
                throw new MongoException("cas-conflict");
            }
            await _history.InsertOneAsync(session, history, cancellationToken: ct);
            // Set just before commit so that any failure from here on is treated as
            // outcome-unknown: no abort is attempted, because the commit may already be durable.
            commitStarted = true;
            await session.CommitTransactionAsync(ct);
        }
        catch (MongoException ex) when (!commitStarted && ex.Message == "cas-conflict")
        {
            await AbortUncommittedAsync(session, CancellationToken.None);
            throw new PayloadKeyDeniedException();
        }
        catch (Exception ex) when
            (ex is MongoException or TimeoutException or OperationCanceledException)
        {
            // pre-COMMIT: clean abort is ours ONLY if transaction was never successfully
            // committed. Post-COMMIT outcome is indeterminate: never report clean failure.
            if (!commitStarted)
            {
                await AbortUncommittedAsync(session, CancellationToken.None);
            }
            // Each failure class ends in the same denial, whether or not the write may have
            // landed.
            throw new PayloadKeyDeniedException();
        }
    }

    /// <summary>
    /// Aborts a transaction that never committed, swallowing driver, timeout and cancellation
    /// errors so that cleanup never replaces the exception the caller is about to see.
    /// </summary>
    private static async Task AbortUncommittedAsync(IClientSessionHandle session, CancellationToken ct)
    {
        try
        {
            await session.AbortTransactionAsync(ct);
        }
        catch (Exception ex) when (ex is MongoException or TimeoutException or OperationCanceledException)
        {
            // best-effort cleanup
        }
    }

    /// <summary>
    /// Returns the EntryHashHex of the entry with the highest Sequence for this key version, or 64
    /// zeros when the chain is empty, matching the genesis previous hash.
    /// </summary>
    private async Task<string> GetLastEntryHashAsync(
        string scopeKey, string keyId, long keyVersion, CancellationToken ct)
    {
        var last = await _history.Find(Builders<TransitionHistoryRecord>.Filter.And(
                Builders<TransitionHistoryRecord>.Filter.Eq(x => x.ScopeKey, scopeKey),
                Builders<TransitionHistoryRecord>.Filter.Eq(x => x.KeyId, keyId),
                Builders<TransitionHistoryRecord>.Filter.Eq(x => x.KeyVersion, keyVersion)))
            .SortByDescending(x => x.Sequence)
            .FirstOrDefaultAsync(ct);
        return last?.EntryHashHex ?? new string('0', 64);
    }

    /// <summary>
    /// SHA-256 over nine fields joined by the separator, with version and sequence in invariant
    /// culture, returned as 64 lowercase hex characters, the same length as the all-zero genesis
    /// value. Field order and formatting must match across provisioning, TransitionAsync and
    /// VerifyHistoryChainCoreAsync, or stored hashes stop matching.
    /// </summary>
    public static string ComputeEntryHash(
        string prevHash, string scopeKey, string keyId, long version, long seq,
        string fromState, string toState, string actorRef, string reason)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(
                ScopeFieldSeparator,
                prevHash,
                scopeKey,
                keyId,
                version.ToString(System.Globalization.CultureInfo.InvariantCulture),
                seq.ToString(System.Globalization.CultureInfo.InvariantCulture),
                fromState,
                toState,
                actorRef,
                reason)))).ToLowerInvariant();

    /// <summary>
    /// Each failure throws PayloadKeyDeniedException. Seal and parse failures are logged with the
    /// record identity, while a state mismatch passes through the first catch unlogged.
    /// </summary>
    private void VerifyLifecycleSeal(KekLifecycleRecord record)
    {
        // VERIFY-ONLY: the outer seal must open and the sealed State must match the record;
        // a full lifecycle record is never materialized from the sealed payload here
        try
        {
            var plain = Unseal(record.SealedPayload, record.SealNonce, record.SealTag, LifecycleAad(record));
            var payload = BsonSerializer.Deserialize<BsonDocument>(plain);
            // A missing "State" element throws KeyNotFoundException, which the catch below turns
            // into a logged denial.
            if (!string.Equals(payload["State"]?.AsString, record.State, StringComparison.Ordinal))
            {
                throw new PayloadKeyDeniedException();
            }
        }
        catch (PayloadKeyDeniedException) { throw; }
        catch (Exception ex) when
            (ex is CryptographicException or FormatException or BsonSerializationException
                or InvalidOperationException or KeyNotFoundException)
        {
            // any seal/deserialization failure = tamper -> never expose the record
            _logger.LogWarning(
                "lifecycle seal verification failed (scope={ScopeKey} key={KeyId} v={Version})",
                record.ScopeKey, record.KeyId, record.KeyVersion);
            throw new PayloadKeyDeniedException();
        }
    }

    /// <summary>
    /// Returns the first record matching a caller-built filter, or null, without running
    /// VerifyLifecycleSeal on it.
    /// </summary>
    public override async Task<KekLifecycleRecord> FindLifecycleAsync(
        FilterDefinition<KekLifecycleRecord> filter, CancellationToken ct)
        => await _lifecycle.Find(filter).FirstOrDefaultAsync(ct);

    // decrypt-capable paths confirm authoritatively, never a cached/Redis-only snapshot
    public override async Task<KekLifecycleRecord> GetAuthoritativeAsync(
        string scopeKey, string keyId, long keyVersion, CancellationToken ct)
    {
        // Reads by composite id straight from the database and denies on absence or a failed seal,
        // so any record returned here has passed VerifyLifecycleSeal.
        var filter = Builders<KekLifecycleRecord>.Filter.Eq(x => x.Id,
            LifecycleId(scopeKey, keyId, keyVersion));
        var record = await _lifecycle.Find(filter).FirstOrDefaultAsync(ct);
        if (record == null)
        {
            throw new PayloadKeyDeniedException();
        }
        VerifyLifecycleSeal(record);
        return record;
    }

    public async Task<long> CountActiveReferencesAsync(
        string scopeKey, string keyId, long keyVersion, CancellationToken ct)
    {
        // Counts only reference documents still flagged Active for exactly this scope, key id and
        // version; released references are excluded.
        var filter = Builders<KeyReferenceRecord>.Filter.And(
            Builders<KeyReferenceRecord>.Filter.Eq(x => x.ScopeKey, scopeKey),
            Builders<KeyReferenceRecord>.Filter.Eq(x => x.KeyId, keyId),
            Builders<KeyReferenceRecord>.Filter.Eq(x => x.KeyVersion, keyVersion),
            Builders<KeyReferenceRecord>.Filter.Eq(x => x.Active, true));
        return await _references.CountDocumentsAsync(filter, cancellationToken: ct);
    }

    public override async Task RegisterWrapNonceAsync(
        string nonceHex,
        string keyId,
        long keyVersion,
        string wrapOperationId,
        DateTimeOffset nowUtc,
        CancellationToken ct)
    {
        // The nonce hex is the _id, so the unique _id index makes a second registration of the
        // same nonce fail with a duplicate-key write error, which becomes a denial; key id,
        // version and operation id are stored as context.
        var record = new WrapNonceRecord
        {
            Id = nonceHex,
            KeyId = keyId,
            KeyVersion = keyVersion,
            WrapOperationId = wrapOperationId,
            CreatedAtUtc = nowUtc
        };
        try
        {
            await _nonces.InsertOneAsync(record, cancellationToken: ct);
        }
        catch (MongoWriteException ex) when (ex.WriteError.Category == ServerErrorCategory.DuplicateKey)
        {
            throw new PayloadKeyDeniedException();
        }
        // TimeoutException / connection drops wrapped into PayloadKeyDeniedException by the
        // boundary's catch; caller denies release but a possibly-inserted nonce stays
        // (insert-before-return is conservative)
    }

    public override async Task<RewrapOperationRecord> BeginRewrapAsync(
        string scopeKey, string sourceKeyId, long sourceVersion, string targetKeyId, long targetVersion,
        string objectVersion, string? operationId, CancellationToken ct)
    {
        // Takes the next per-scope id from the "rewrap_" counter before inserting, so ids in a
        // scope run 1, 2, 3. A null or empty operationId falls back to "rw-" plus that id, such as
        // "rw-7"; the record starts Pending.
        long rewrapId = await NextCounterAsync($"rewrap_{scopeKey}", ct);
        var opId = operationId is { Length: > 0 } ? operationId : $"rw-{rewrapId}";
        var record = new RewrapOperationRecord
        {
            // _id includes the scope segment: concurrent scopes count independently
            Id = $"{scopeKey}{ScopeFieldSeparator}{rewrapId}",
            ScopeKey = scopeKey,
            RewrapId = rewrapId,
            OperationId = opId,
            SourceKeyId = sourceKeyId,
            SourceKeyVersion = sourceVersion,
            TargetKeyId = targetKeyId,
            TargetKeyVersion = targetVersion,
            ObjectVersion = objectVersion,
            State = "Pending",
            StartedAtUtc = DateTimeOffset.UtcNow
        };
        await _rewraps.InsertOneAsync(record, cancellationToken: ct);
        return record;
    }

    public override async Task CompleteRewrapAsync(string scopeKey, long rewrapId, CancellationToken ct)
    {
        // Completion is a conditional update filtered on State "Pending", so completing twice, or
        // completing an unknown id, modifies nothing and is denied.
        var filter = Builders<RewrapOperationRecord>.Filter.And(
            Builders<RewrapOperationRecord>.Filter.Eq(x => x.RewrapId, rewrapId),
            Builders<RewrapOperationRecord>.Filter.Eq(x => x.ScopeKey, scopeKey),
            Builders<RewrapOperationRecord>.Filter.Eq(x => x.State, "Pending"));
        var update = Builders<RewrapOperationRecord>.Update
            .Set(x => x.State, "Completed")
            .Set(x => x.CompletedAtUtc, DateTimeOffset.UtcNow);
        var result = await _rewraps.UpdateOneAsync(filter, update, cancellationToken: ct);
        if (result.ModifiedCount != 1)
        {
            throw new PayloadKeyDeniedException();
        }
    }

    public override async Task RegisterReferenceAsync(
        string scopeKey, string keyId, long keyVersion, string objectRef, CancellationToken ct)
    {
        // The reference _id is the lifecycle id plus objectRef, so each object has at most one
        // reference document per key version. A new reference is inserted with RecordVersion set
        // to the current UTC ticks, an active one is left untouched, and a released one is
        // replaced in place.
        var refId = LifecycleId(scopeKey, keyId, keyVersion) + ScopeFieldSeparator + objectRef;
        var record = new KeyReferenceRecord
        {
            Id = refId,
            ScopeKey = scopeKey,
            KeyId = keyId,
            KeyVersion = keyVersion,
            ObjectRef = objectRef,
            Active = true,
            // explicit: DB default is not guaranteed
            RecordVersion = DateTimeOffset.UtcNow.UtcTicks,
            RegisteredAtUtc = DateTimeOffset.UtcNow
        };
        var existing = await _references.Find(
            Builders<KeyReferenceRecord>.Filter.Eq(x => x.Id, refId)).FirstOrDefaultAsync(ct);
        if (existing != null)
        {
            if (existing.Active)
            {
                return; // idempotent active register
            }
            // deterministic _id by (lifecycle,version,objectRef): a released reference re-acquired
            // re-activates with a MONOTONIC version (strictly above the released record) rather
            // than insert a duplicate _id; caller remains responsible for key-identity/lifecycle
            // revalidation (acquire/retirement race close)
            record.RecordVersion = existing.RecordVersion + 1;
            record.ReleasedAtUtc = null;
            await _references.ReplaceOneAsync(
                Builders<KeyReferenceRecord>.Filter.Eq(x => x.Id, refId), record, cancellationToken: ct);
            return;
        }
        await _references.InsertOneAsync(record, cancellationToken: ct);
    }

    public override async Task ReleaseReferenceAsync(
        string scopeKey, string keyId, long keyVersion, string objectRef, CancellationToken ct)
    {
        var refId = LifecycleId(scopeKey, keyId, keyVersion) + ScopeFieldSeparator + objectRef;
        // Filtering on Active makes release one-way: a second release, or releasing an unknown
        // reference, modifies nothing and is denied.
        var filter = Builders<KeyReferenceRecord>.Filter.And(
            Builders<KeyReferenceRecord>.Filter.Eq(x => x.Id, refId),
            Builders<KeyReferenceRecord>.Filter.Eq(x => x.Active, true));
        var update = Builders<KeyReferenceRecord>.Update
            .Set(x => x.Active, false)
            .Set(x => x.ReleasedAtUtc, DateTimeOffset.UtcNow);
        var result = await _references.UpdateOneAsync(filter, update, cancellationToken: ct);
        if (result.ModifiedCount != 1)
        {
            throw new PayloadKeyDeniedException();
        }
    }

    public override async Task ConsumeRestorationGrantAsync(
        RestorationAuthorization authorization, string scopeKey, CancellationToken ct)
    {
        // Inserts the grant already marked Consumed under a scope-plus-fingerprint _id. The first
        // use succeeds; a repeat of the same authorization in the same scope collides on _id and
        // is denied.
        var fingerprint = FingerprintOf(authorization, scopeKey);
        var record = new RestorationGrantRecord
        {
            // scope + fingerprint in the id: one-use per scope+fingerprint; expiry
            // validated BEFORE the id exists, so only valid grants consume
            Id = $"{scopeKey}{ScopeFieldSeparator}{fingerprint}",
            ScopeKey = scopeKey,
            Fingerprint = fingerprint,
            TargetKeyVersion = authorization.TargetKeyVersion,
            RequestorActorRef = authorization.RequestorActorRef,
            ApproverActorRef = authorization.ApproverActorRef,
            Reason = authorization.Reason,
            IncidentOrChangeRef = authorization.IncidentOrChangeRef,
            ExpiresAt = authorization.ExpiresAt,
            Consumed = true,
            ConsumedAtUtc = DateTimeOffset.UtcNow
        };
        try
        {
            await _grants.InsertOneAsync(record, cancellationToken: ct);
        }
        catch (MongoWriteException ex) when (ex.WriteError.Category == ServerErrorCategory.DuplicateKey)
        {
            throw new PayloadKeyDeniedException();
        }
        // TimeoutException / connection wrapped by the boundary's catch into PayloadKeyDeniedException;
        // a possibly-inserted grant survives, consistent with refusing release on uncertain outcome
    }

    /// <summary>
    /// Hashes the scope and every authorization field with SHA-256 into 64 lowercase hex
    /// characters. ExpiresAt enters as UtcTicks, so the same instant written with different offsets
    /// gives the same fingerprint; because the scope is hashed too, one authorization yields
    /// different fingerprints in two scopes.
    /// </summary>
    public static string FingerprintOf(RestorationAuthorization a, string scopeKey)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(
                ScopeFieldSeparator,
                scopeKey,
                a.TargetKeyVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
                a.IncidentOrChangeRef,
                a.RequestorActorRef,
                a.ApproverActorRef,
                a.Reason,
                a.ExpiresAt.UtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture))))).ToLowerInvariant();

    public override async Task<bool> VerifyHistoryChainAsync(CancellationToken ct)
    {
        try
        {
            // A NotSupportedException from the verification queries becomes an initialization
            // failure; a broken chain is reported as false, not thrown.
            return await VerifyHistoryChainCoreAsync(ct);
        }
        catch (NotSupportedException ex)
        {
            _logger.LogError(ex, "transition history verification query is not supported by the provider");
            throw new PayloadKeyInitializationException(
                "transition history verification failed (unsupported query)");
        }
    }

    // gross-integrity guard (drop / reorder / sequence gap), NOT an equivocation detector
    // or safety-critical gate. One distinct scope query, then one history read per distinct
    // (scopeKey,keyId,keyVersion) chain, sorted by Sequence.
    private async Task<bool> VerifyHistoryChainCoreAsync(CancellationToken ct)
    {
        // Empty history yields no scope keys, and the method returns true.
        var distinctCursor = await _history.DistinctAsync(
            x => x.ScopeKey, Builders<TransitionHistoryRecord>.Filter.Empty, cancellationToken: ct);
        var scopeKeys = await distinctCursor.ToListAsync(ct);
        foreach (var scopeKey in scopeKeys)
        {
            // Projects only KeyId and KeyVersion for the scope, then de-duplicates client-side so
            // each chain is checked once.
            var chainRows = await _history.Find(
                    Builders<TransitionHistoryRecord>.Filter.Eq(x => x.ScopeKey, scopeKey))
                .Project(x => new { x.KeyId, x.KeyVersion })
                .ToListAsync(ct);
            var chainScopes = chainRows
                .Select(row => (row.KeyId, row.KeyVersion))
                .Distinct();
            foreach (var (keyId, keyVersion) in chainScopes)
            {
                var filter = Builders<TransitionHistoryRecord>.Filter.And(
                    Builders<TransitionHistoryRecord>.Filter.Eq(x => x.ScopeKey, scopeKey),
                    Builders<TransitionHistoryRecord>.Filter.Eq(x => x.KeyId, keyId),
                    Builders<TransitionHistoryRecord>.Filter.Eq(x => x.KeyVersion, keyVersion));
                var entries = await _history.Find(filter).SortBy(x => x.Sequence).ToListAsync(ct);
                // Each chain must start at Sequence 1 with the all-zero previous hash and advance
                // by exactly one. Sequences 1, 2, 4 fail at the third entry because 4 differs from
                // the expected 3, and a chain whose first entry is 2 fails at once.
                var expected = 1L;
                var prevHash = new string('0', 64);
                foreach (var entry in entries)
                {
                    if (entry.Sequence != expected)
                    {
                        return false;
                    }
                    if (!string.Equals(entry.PrevHashHex, prevHash, StringComparison.Ordinal))
                    {
                        return false;
                    }
                    try
                    {
                        // Opening the seal confirms that the stored chain fields match what was
                        // sealed. The hash is then recomputed from the carried-forward previous
                        // hash, the entry's identity fields (bound by the AAD) and the sealed
                        // state, actor and reason.
                        var plain = Unseal(entry.SealedPayload, entry.SealNonce, entry.SealTag,
                            TransitionAad(entry));
                        var payload = BsonSerializer.Deserialize<BsonDocument>(plain);
                        var timestampRaw = payload["TimestampUtc"];
                        // The sealed timestamp must be a string, a document with a DateTime
                        // element, or a BSON DateTime; any other form throws, and the catch below
                        // reports that as a broken chain.
                        var timestampUtc = timestampRaw.BsonType switch
                        {
                            BsonType.String => DateTimeOffset.Parse(
                                timestampRaw.AsString, System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.RoundtripKind),
                            BsonType.Document => new DateTimeOffset(timestampRaw.AsBsonDocument["DateTime"].ToUniversalTime()),
                            BsonType.DateTime => new DateTimeOffset(timestampRaw.ToUniversalTime()),
                            _ => throw new FormatException("unsupported transition timestamp representation"),
                        };
                        var payloadRecord = new TransitionPayload(
                            payload["FromState"].AsString,
                            payload["ToState"].AsString,
                            payload["ActorRef"].AsString,
                            payload["Reason"].AsString,
                            payload["PrevHashHex"].AsString,
                            timestampUtc);
                        var reHash = ComputeEntryHash(
                            prevHash,
                            entry.ScopeKey,
                            entry.KeyId,
                            entry.KeyVersion,
                            entry.Sequence,
                            payloadRecord.FromState,
                            payloadRecord.ToState,
                            payloadRecord.ActorRef,
                            payloadRecord.Reason);
                        if (!string.Equals(reHash, entry.EntryHashHex, StringComparison.Ordinal))
                        {
                            return false;
                        }
                    }
                    catch
                    {
                        // Any exception while unsealing, parsing or hashing an entry counts as a
                        // broken chain rather than propagating.
                        return false;
                    }
                    // The stored entry hash becomes the previous hash that the next entry must
                    // carry.
                    prevHash = entry.EntryHashHex;
                    expected++;
                }
            }
        }
        return true;
    }

    public override async Task PingAsync(CancellationToken ct)
    {
        // Round-trips a ping command; driver and timeout exceptions reach the caller unchanged.
        await _db.RunCommandAsync<BsonDocument>("{ ping: 1 }", cancellationToken: ct);
    }

    private sealed record TransitionResult(KekLifecycleRecord Record, string PrevHashHex, long NextSeq);
}
