using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Driver;

namespace TorroZo.PayloadKeyBoundary;

#region ---- Audit sink abstraction ----

/// <summary>
/// MongoDB-backed append-only audit sink: every record carries a chain hash that links the
/// hash of the previous record, so a single tampered row breaks the chain
/// (<c>Audit tamper requirement</c>).
/// </summary>
internal sealed class MongoAuditSink : IPayloadKeyAuditSink
{
    /// <summary>
    /// Closed set of allowed document fields; ValidateSchema rejects any other name.
    /// </summary>
    private static readonly string[] SchemaFields =
    [ "seq", "tsUtc", "op", "scope", "keyId", "keyVersion", "result", "reason", "actorRef",
      "approvalRef", "correlationId", "prevHash", "entryHash" ];

    private readonly IMongoCollection<BsonDocument> _audit;
    private readonly ILogger _logger;
    private readonly byte[] _integrityKey;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _seqUniquenessEnforced;

    public MongoAuditSink(string connectionString, string databaseName, byte[] integrityKey, ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(connectionString) || string.IsNullOrWhiteSpace(databaseName))
        {
            // Checked before any client is built, so a missing setting fails at construction
            // instead of on the first append.
            throw new PayloadKeyInitializationException("audit sink connection not configured");
        }

        _integrityKey = integrityKey;
        _logger = logger;
        var settings = MongoClientSettings.FromConnectionString(connectionString);
        // Short timeouts make an unreachable database fail quickly, and that failure becomes a
        // denial.
        settings.ServerSelectionTimeout = TimeSpan.FromSeconds(3);
        settings.ConnectTimeout = TimeSpan.FromSeconds(3);
        var client = new MongoClient(settings);
        _audit = client.GetDatabase(databaseName).GetCollection<BsonDocument>(CollectionNames.Audit);
    }

    /// <summary>
    /// Ensures the <c>seq</c> field of this collection is UNIQUE, so a duplicate sequence number
    /// can never be persisted and the hash chain cannot fork. Runs once per sink instance.
    /// </summary>
    private async Task EnsureSequenceUniquenessAsync(CancellationToken ct)
    {
        if (_seqUniquenessEnforced)
        {
            return;
        }

        try
        {
            await _audit.Indexes.CreateOneAsync(
                new CreateIndexModel<BsonDocument>(
                    Builders<BsonDocument>.IndexKeys.Ascending("seq"),
                    new CreateIndexOptions
                    {
                        Unique = true,
                        Name = "ux_pkb_audit_seq"
                    }),
                cancellationToken: ct).ConfigureAwait(false);
        }
        catch (MongoCommandException ex)
            when (ex.CodeName is "IndexOptionsConflict" or "IndexKeySpecsConflict" or "IndexAlreadyExists")
        {
            // A conflicting or equivalent index already exists: continue only when one of the
            // collection's indexes makes seq unique.
            if (!await MongoBoundaryStore.HasUniqueIndexAsync(_audit, ["seq"], ct).ConfigureAwait(false))
            {
                throw new PayloadKeyDeniedException();
            }
        }
        catch (Exception ex) when (ex is MongoException or TimeoutException)
        {
            // Without the index, a duplicate seq could be stored, so the append is refused rather
            // than written.
            _logger.LogError("audit sequence uniqueness index unavailable — denying operation");
            throw new PayloadKeyDeniedException();
        }

        // Set only when the index exists or another index already makes seq unique, so a failed
        // attempt is retried on the next append.
        _seqUniquenessEnforced = true;
    }

    public async Task AppendAsync(PayloadKeyAuditRecord record, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(record);

        // One append at a time per instance, so seq lookup, hash linking and insert cannot
        // interleave between callers of this object.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The unique seq index rejects any duplicate sequence number, so the chain cannot fork.
            await EnsureSequenceUniquenessAsync(ct).ConfigureAwait(false);
            // Seq is max stored seq plus one, so an empty collection starts at 1. The gate
            // serialises appends only within this instance; the unique seq index is what rejects a
            // second writer picking the same number.
            var seq = await NextSeqAsync(ct).ConfigureAwait(false);
            // The previous hash is read from the highest-seq stored record on every append, after
            // seq, since another sink instance or process may have appended since this one did: a
            // record stored in between holds this seq, so the insert below is rejected. An empty
            // collection gives 64 zeros, matching the starting value VerifyChainAsync expects.
            string prevHash = await LoadLastHashAsync(ct).ConfigureAwait(false);
            // The hash covers the fields as stored (each cut by Sanitize), so VerifyChainAsync,
            // which rebuilds the hash from the stored fields, gets the same preimage.
            record = record with
            {
                Operation = Sanitize(record.Operation), KeyId = Sanitize(record.KeyId), Result = Sanitize(record.Result),
                Reason = Sanitize(record.Reason), ActorRef = Sanitize(record.ActorRef),
                ApprovalOrChangeRef = Sanitize(record.ApprovalOrChangeRef), CorrelationId = Sanitize(record.CorrelationId),
            };
            var scopeText = Sanitize(record.Scope is null ? string.Empty : MongoBoundaryStore.ScopeKeyOf(record.Scope));
            var entryHash = SealHash(ComputeHash(prevHash, seq, record, scopeText));

            var doc = new BsonDocument
            {
                ["seq"] = seq,
                ["tsUtc"] = BsonDateTime.Create(record.TimestampUtc.ToUniversalTime()),
                ["op"] = record.Operation,
                ["scope"] = scopeText,
                ["keyId"] = record.KeyId,
                ["keyVersion"] = record.KeyVersion,
                ["result"] = record.Result,
                ["reason"] = record.Reason,
                ["actorRef"] = record.ActorRef,
                ["approvalRef"] = record.ApprovalOrChangeRef,
                ["correlationId"] = record.CorrelationId,
                ["prevHash"] = prevHash,
                ["entryHash"] = entryHash,
            };

            // Runs before the insert, so a document with an extra field is denied and never
            // written.
            ValidateSchema(doc);
            try
            {
                // A duplicate seq violates the unique index and surfaces as MongoWriteException,
                // which is turned into a denial below.
                await _audit.InsertOneAsync(doc, cancellationToken: ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is MongoWriteException or MongoBulkWriteException
                or MongoConnectionException or TimeoutException or OperationCanceledException)
            {
                // Any write failure, including cancellation, turns into a denial, so the caller's
                // operation cannot go ahead without an audit entry.
                _logger.LogError("audit sink write failed — denying operation");
                throw new PayloadKeyDeniedException();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Audit field-content exclusion requirement: secret and wrapped-key material is excluded by
    /// construction (the record type carries no such fields); dynamic text is sanitized and bounded.
    /// </summary>
    private static string Sanitize(string? value)
    {
        value ??= string.Empty;
        // Longer values are cut to their first 512 UTF-16 code units; null becomes an empty
        // string.
        return value.Length <= 512 ? value : value[..512];
    }

    private async Task<long> NextSeqAsync(CancellationToken ct)
    {
        var last = await _audit.Find(Builders<BsonDocument>.Filter.Empty)
            .SortByDescending(x => x["seq"])
            .Project(Builders<BsonDocument>.Projection.Include("seq"))
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        // AsInt64 requires seq to be stored as a 64-bit integer; a document holding any other BSON
        // type throws here rather than yielding a number.
        return last is null ? 1 : last["seq"].AsInt64 + 1;
    }

    private async Task<string> LoadLastHashAsync(CancellationToken ct)
    {
        var last = await _audit.Find(Builders<BsonDocument>.Filter.Empty)
            .SortByDescending(x => x["seq"])
            .Project(Builders<BsonDocument>.Projection.Include("entryHash"))
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        // Genesis link: 64 hex zeros, the same length as a SHA-256 or HMAC-SHA-256 hex string.
        return last?["entryHash"].AsString ?? new string('0', 64);
    }

    /// <summary>
    /// Deterministic chain hash. The scope text is an explicit parameter (the SAME value that is
    /// persisted on the record) so an append from a just-mutated record and a later verification
    /// read-back produce byte-identical preimages.
    /// </summary>
    private static string ComputeHash(string prevHash, long seq, PayloadKeyAuditRecord r, string scopeText)
    {
        // The chain preimage is a plain SHA-256 digest over the unit-separator-joined fields.
        var plain = string.Join('\u001f', [prevHash, seq.ToString(System.Globalization.CultureInfo.InvariantCulture),
            r.TimestampUtc.ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture),
            r.Operation, scopeText, r.KeyId,
            r.KeyVersion.ToString(System.Globalization.CultureInfo.InvariantCulture), r.Result, r.Reason,
            r.ActorRef, r.ApprovalOrChangeRef, r.CorrelationId]);
        // UTF-8 with InvariantCulture number formatting keeps the preimage byte-identical across
        // machines and locales.
        var bytes = System.Text.Encoding.UTF8.GetBytes(plain);
        var digest = SHA256.HashData(bytes);
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>
    /// Binds a chain digest to the sink's integrity key (HMAC-SHA-256), so the chain can only be
    /// extended or recomputed by a holder of that key.
    /// </summary>
    private string SealHash(string digestHex)
    {
        // The chain is keyed: without the integrity key an edited record cannot be given a
        // matching entryHash, so VerifyChainAsync detects the edit.
        var mac = HMACSHA256.HashData(_integrityKey, System.Text.Encoding.UTF8.GetBytes(digestHex));
        return Convert.ToHexString(mac).ToLowerInvariant();
    }

    /// <summary>
    /// Audit field-content exclusion requirement: a record carrying any field OUTSIDE the fixed
    /// closed schema is rejected — secret or wrapped-key material can never be persisted.
    /// </summary>
    private static void ValidateSchema(BsonDocument doc)
    {
        // Ordinal comparison, so a field name differing only in case is rejected.
        foreach (var name in doc.Names)
        {
            if (!SchemaFields.Contains(name, StringComparer.Ordinal))
            {
                throw new PayloadKeyDeniedException();
            }
        }
    }

    /// <summary>
    /// Recomputes the chain from first record by record and confirms every link and hash — the
    /// detective-control verification of Audit tamper requirement. The persisted canonical scope
    /// text is reused (hash binds the record as stored, including empty-scope records).
    /// </summary>
    public async Task<bool> VerifyChainAsync(CancellationToken ct)
    {
        // Same genesis value LoadLastHashAsync returns for an empty collection, so the first
        // record must carry 64 zeros as prevHash.
        string prevHash = new string('0', 64);
        long expectedSeq = 1;
        using var cursor = await _audit.Find(Builders<BsonDocument>.Filter.Empty)
            .SortBy(x => x["seq"])
            .ToCursorAsync(ct).ConfigureAwait(false);
        while (await cursor.MoveNextAsync(ct).ConfigureAwait(false))
        {
            foreach (var doc in cursor.Current)
            {
                // Seq must run 1, 2, 3 with no gap or duplicate; any missing or reordered record
                // fails the whole check.
                if (doc["seq"].AsInt64 != expectedSeq) { return false; }
                if (!string.Equals(doc["prevHash"].AsString, prevHash, StringComparison.Ordinal)) { return false; }

                var r = new PayloadKeyAuditRecord(doc["op"].AsString, null, doc["keyId"].AsString,
                    doc["keyVersion"].AsInt64, doc["result"].AsString, doc["reason"].AsString,
                    doc["actorRef"].AsString, doc["approvalRef"].AsString, doc["correlationId"].AsString,
                    doc["tsUtc"].ToUniversalTime());
                // The record is rebuilt from stored values, with the persisted scope text passed
                // separately, so the hash matches only when the stored fields equal what was
                // hashed at append time.
                var computed = SealHash(ComputeHash(prevHash, expectedSeq, r, doc["scope"].AsString));
                if (!string.Equals(computed, doc["entryHash"].AsString, StringComparison.Ordinal)) { return false; }

                prevHash = doc["entryHash"].AsString;
                expectedSeq++;
            }
        }

        // An empty collection verifies as true.
        return true;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

#endregion

#region ---- Store base ----

internal abstract class BoundaryStoreBase
{
    protected BoundaryStoreBase(ILogger logger) => Logger = logger;

    protected ILogger Logger
    {
        get;
    }

    public abstract Task PingAsync(CancellationToken ct);
    public abstract Task<bool> VerifyHistoryChainAsync(CancellationToken ct);
    public abstract Task<(string KeyId, long KeyVersion)> ProvisionOrResolveCurrentAsync(PayloadKeyScope scope,
        DateTimeOffset nowUtc, CancellationToken ct);
    public abstract Task<KekLifecycleRecord?> GetAuthoritativeAsync(string scopeKey, string keyId, long keyVersion,
        CancellationToken ct);
    public abstract Task<KekLifecycleRecord?> FindLifecycleAsync(FilterDefinition<KekLifecycleRecord> filter,
        CancellationToken ct);
    public abstract Task<byte[]?> LoadKekAsync(string scopeKey, string keyId, long keyVersion, CancellationToken ct);
    public abstract Task TransitionAsync(string scopeKey, string keyId, long keyVersion, KeyLifecycleState fromState,
        KeyLifecycleState toState, string actorRef, string reason, DateTimeOffset nowUtc, CancellationToken ct);
    public abstract Task RegisterWrapNonceAsync(string nonceHex, string keyId, long keyVersion, string wrapOperationId,
        DateTimeOffset nowUtc, CancellationToken ct);
    public abstract Task<RewrapOperationRecord> BeginRewrapAsync(string scopeKey, string sourceKeyId, long sourceVersion,
        string targetKeyId, long targetVersion, string objectVersion, string operationId, CancellationToken ct);
    public abstract Task CompleteRewrapAsync(string scopeKey, long rewrapId, CancellationToken ct);
    public abstract Task RegisterReferenceAsync(string scopeKey, string keyId, long keyVersion, string objectRef,
        CancellationToken ct);
    public abstract Task ReleaseReferenceAsync(string scopeKey, string keyId, long keyVersion, string objectRef,
        CancellationToken ct);
    public abstract Task ConsumeRestorationGrantAsync(RestorationAuthorization authorization, string scopeKey,
        CancellationToken ct);
}

#endregion
