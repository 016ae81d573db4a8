/*
 * Integration tests that drive PayloadKeyBoundary against the Redis and MongoDB servers of the
 * shared Servers fixture, each building a boundary from servers.Options() and disposing it with
 * await using. They follow a key through provisioning, wrap and unwrap, status, reference
 * counting, rewrap, revoke and two-person restore. Some tests reach past the boundary, reading
 * Redis keys or editing MongoDB collections directly, to check side effects that a later
 * CreateAsync verifies. Refusals are asserted as PayloadKeyDeniedException through Denied,
 * start-up failures as PayloadKeyInitializationException.
 */
using System.Security.Cryptography;
using MongoDB.Bson;
using MongoDB.Driver;
using StackExchange.Redis;

namespace TorroZo.PayloadKeyBoundary.Tests;

/// <summary>
/// Joins the xUnit collection named servers, so the Servers instance arrives through the primary
/// constructor and is shared by the classes in that collection.
/// </summary>
[Collection("servers")]
public class BoundaryTests(Servers servers)
{
    /// <summary>
    /// One fixed scope used by every test here; a with-expression setting Mode to a blank builds
    /// the invalid-scope case.
    /// </summary>
    private static readonly PayloadKeyScope Scope = new("tenant-a", "billing", "invoices", "live", "eu-west");

    /// <summary>
    /// ThrowsAsync checks the exact exception type, so a call that succeeds, or throws any other
    /// type including a subclass, fails the test.
    /// </summary>
    private static Task Denied(Func<Task> call) => Assert.ThrowsAsync<PayloadKeyDeniedException>(call);

    /// <summary>
    /// Builds an authorization for Scope at key version 1 whose expiry counts from now, so a
    /// negative expiresIn gives one already expired; requestor and approver are separate so a test
    /// can make them equal.
    /// </summary>
    private static RestorationAuthorization Authorization(string requestor, string approver, TimeSpan expiresIn,
        string incident = "CHG-1001") =>
        new(incident, requestor, approver, Scope, 1, "false positive", DateTimeOffset.UtcNow + expiresIn);

    /// <summary>
    /// True when Redis holds any deny key for this store, matched as prefix, unit separator, store
    /// id, separator, wildcard; it is expected after a revoke and gone after a restore.
    /// </summary>
    private bool DenyKeyExists(PayloadKeyBoundaryOptions options)
    {
        using ConnectionMultiplexer redis = ConnectionMultiplexer.Connect(servers.RedisConnectionString);
        // Keys enumerates lazily, so Any stops at the first match.
        return redis.GetServer(servers.RedisConnectionString)
            .Keys(pattern: $"{options.RedisDenyKeyPrefix}\u001f{options.StoreId}\u001f*").Any();
    }

    [Fact]
    public async Task Start_ServesCalls_AndAfterDisposeACallThrowsObjectDisposed()
    {
        // Provisioning once first shows the instance worked, so the later ObjectDisposedException
        // comes from disposal and not from a failed start.
        PayloadKeyBoundary boundary = await PayloadKeyBoundary.CreateAsync(servers.Options());
        await boundary.ProvisionOrResolveCurrentAsync(Scope, default);

        await boundary.DisposeAsync();

        await Assert.ThrowsAsync<ObjectDisposedException>(() => boundary.ProvisionOrResolveCurrentAsync(Scope, default));
    }

    [Fact]
    public async Task Start_AgainstAnUnreachableMongo_ThrowsInProduction_AndIsDenyAllOtherwise()
    {
        PayloadKeyBoundaryOptions options = servers.Options();
        // Points MongoDB at a port FreePort reports as free, so the connection fails.
        options.MongoConnectionString = $"mongodb://127.0.0.1:{Servers.FreePort()}/?directConnection=true";

        // Under the tier from Options() the failed start throws.
        await Assert.ThrowsAsync<PayloadKeyInitializationException>(() => PayloadKeyBoundary.CreateAsync(options));
        options.EnvironmentTier = "NonProduction";
        // With NonProduction the same failure yields an instance that starts but is expected to
        // deny calls, so the fault surfaces on first use.
        await using PayloadKeyBoundary boundary = await PayloadKeyBoundary.CreateAsync(options);
        await Denied(() => boundary.ProvisionOrResolveCurrentAsync(Scope, default));
    }

    [Fact]
    public async Task ProvisionOrResolve_GivesTheSameKeyOnTheSecondCall_AndDeniesABlankScopePart()
    {
        await using PayloadKeyBoundary boundary = await PayloadKeyBoundary.CreateAsync(servers.Options());

        KeyReference first = await boundary.ProvisionOrResolveCurrentAsync(Scope, default);
        KeyReference second = await boundary.ProvisionOrResolveCurrentAsync(Scope, default);

        // An equal reference at version 1 shows the second call resolved the existing key instead
        // of provisioning a new version.
        Assert.Equal(1, first.KeyVersion);
        Assert.Equal(first, second);
        // A whitespace-only part counts as blank.
        await Denied(() => boundary.ProvisionOrResolveCurrentAsync(Scope with { Mode = " " }, default));
    }

    [Fact]
    public async Task Provision_WhoseHistoryInsertFails_LeavesNoActiveLifecycleRecord()
    {
        PayloadKeyBoundaryOptions options = servers.Options();
        await using PayloadKeyBoundary boundary = await PayloadKeyBoundary.CreateAsync(options);
        string scopeKey = MongoBoundaryStore.ScopeKeyOf(Scope);
        IMongoDatabase database = new MongoClient(servers.MongoConnectionString).GetDatabase(options.MongoDatabase);
        // Pre-inserts a history document under the id the boundary will compute for version 1 of
        // this scope's first KEK, so the boundary's own history insert hits a duplicate _id and
        // fails.
        await database.GetCollection<BsonDocument>("pkb_transition_history").InsertOneAsync(new BsonDocument("_id",
            MongoBoundaryStore.LifecycleId(scopeKey, $"kek-{scopeKey}-v1", 1) + MongoBoundaryStore.ScopeFieldSeparator + "1"));

        await Denied(() => boundary.ProvisionOrResolveCurrentAsync(Scope, default));

        // The whole collection is read, so this relies on Options() giving the test a database no
        // other test has written to.
        Assert.Empty(await database.GetCollection<BsonDocument>("pkb_kek_lifecycle").Find(new BsonDocument()).ToListAsync());
    }

    [Fact]
    public async Task WrapThenUnwrap_RoundTrips_AndDeniesAChangedByteAnotherKeyVersionOrAShortDek()
    {
        await using PayloadKeyBoundary boundary = await PayloadKeyBoundary.CreateAsync(servers.Options());
        KeyReference key = await boundary.ProvisionOrResolveCurrentAsync(Scope, default);
        // 32 bytes lies inside the 16 to 128 byte range PkbWrap1 accepts.
        byte[] dek = RandomNumberGenerator.GetBytes(32);

        WrappedDek wrapped = await boundary.WrapAsync(Scope, key, dek, default);

        Assert.Equal(dek, (await boundary.UnwrapAsync(Scope, key, wrapped, default)).ToArray());
        byte[] changed = wrapped.Ciphertext.ToArray();
        // Flipping the lowest bit of the first ciphertext byte breaks the authentication tag, and
        // the boundary reports that as a denial rather than returning altered bytes.
        changed[0] ^= 0x01;
        await Denied(() => boundary.UnwrapAsync(Scope, key, wrapped with { Ciphertext = changed }, default));
        KeyReference next = await boundary.ProvisionNewVersionForTestingAsync(Scope, default);
        // A reference to the newer version must not open a DEK wrapped under version 1.
        await Denied(() => boundary.UnwrapAsync(Scope, next, wrapped, default));
        // 8 bytes is below the 16-byte minimum.
        await Denied(() => boundary.WrapAsync(Scope, key, new byte[8], default));
    }

    [Fact]
    public async Task Wrap_WhoseAuditAppendStalls_IsCancelledAtTheOperationDeadline()
    {
        PayloadKeyBoundaryOptions options = servers.Options();
        // The short deadline cuts off the stalled append; the 10-second WaitAsync guards the test,
        // so a boundary ignoring the deadline fails with TimeoutException instead of hanging.
        options.OperationDeadline = TimeSpan.FromMilliseconds(500);
        await using PayloadKeyBoundary boundary = await PayloadKeyBoundary.CreateAsync(options, null, new StallingWrapAuditSink());
        // Provisioning still succeeds because the sink stalls only wrap records.
        KeyReference key = await boundary.ProvisionOrResolveCurrentAsync(Scope, default);

        // ThrowsAnyAsync also accepts TaskCanceledException and other subtypes.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => boundary.WrapAsync(Scope, key,
            RandomNumberGenerator.GetBytes(32), default).WaitAsync(TimeSpan.FromSeconds(10)));
    }

    /// <summary>An audit sink whose append of a wrap record waits until its token is cancelled.</summary>
    private sealed class StallingWrapAuditSink : IPayloadKeyAuditSink
    {
        /// <summary>
        /// A wrap append ends only when the boundary cancels ct; every other operation completes at
        /// once.
        /// </summary>
        public Task AppendAsync(PayloadKeyAuditRecord record, CancellationToken ct) =>
            record.Operation == "wrap" ? Task.Delay(Timeout.Infinite, ct) : Task.CompletedTask;

        /// <summary>
        /// Always reports a valid chain, so start-up verification cannot block this test.
        /// </summary>
        public Task<bool> VerifyChainAsync(CancellationToken ct) => Task.FromResult(true);

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public async Task Status_IsActiveAtVersion1_AndRevokedAfterRevoke()
    {
        await using PayloadKeyBoundary boundary = await PayloadKeyBoundary.CreateAsync(servers.Options());
        KeyReference key = await boundary.ProvisionOrResolveCurrentAsync(Scope, default);

        KeyStatus status = await boundary.GetStatusAsync(Scope, key, default);

        Assert.Equal((KeyLifecycleState.Active, 1L), (status.State, status.CurrentVersion));
        await boundary.RevokeAsync(Scope, key, "suspected leak", "ops:alice", default);
        Assert.Equal(KeyLifecycleState.Revoked, (await boundary.GetStatusAsync(Scope, key, default)).State);
    }

    [Fact]
    public async Task References_RegisterAndRelease_ASecondReleaseOrBlankRefIsDenied_AndARegisterReactivates()
    {
        await using PayloadKeyBoundary boundary = await PayloadKeyBoundary.CreateAsync(servers.Options());
        KeyReference key = await boundary.ProvisionOrResolveCurrentAsync(Scope, default);

        await boundary.RegisterReferenceAsync(Scope, key, "invoice-42", default);
        // After release the id holds no reference, so a second release is denied, while
        // registering it again is allowed and reactivates it.
        await boundary.ReleaseReferenceAsync(Scope, key, "invoice-42", default);

        await Denied(() => boundary.ReleaseReferenceAsync(Scope, key, "invoice-42", default));
        await Denied(() => boundary.RegisterReferenceAsync(Scope, key, " ", default));
        await boundary.RegisterReferenceAsync(Scope, key, "invoice-42", default);
        await boundary.ReleaseReferenceAsync(Scope, key, "invoice-42", default);
    }

    [Fact]
    public async Task Rewrap_FromTheOldToANewVersion_CompletesOnce_AndSameSourceAndTargetIsDenied()
    {
        await using PayloadKeyBoundary boundary = await PayloadKeyBoundary.CreateAsync(servers.Options());
        KeyReference source = await boundary.ProvisionOrResolveCurrentAsync(Scope, default);
        KeyReference target = await boundary.ProvisionNewVersionForTestingAsync(Scope, default);

        // The returned numeric id is what CompleteRewrapAsync takes.
        long rewrapId = await boundary.BeginRewrapAsync(Scope, source, target, "invoice-42@3", "op-1", default);
        await boundary.CompleteRewrapAsync(Scope, rewrapId, default);

        // Version 2 because target came from a second provisioning of the scope.
        Assert.Equal(2, target.KeyVersion);
        await Denied(() => boundary.CompleteRewrapAsync(Scope, rewrapId, default));
        // Uses op-2, so the denial does not rest on op-1 having been used.
        await Denied(() => boundary.BeginRewrapAsync(Scope, source, source, "invoice-42@3", "op-2", default));
    }

    [Fact]
    public async Task Revoke_DeniesWrapAndUnwrap_SetsTheRedisDenyKey_AndASecondRevokeIsDenied()
    {
        PayloadKeyBoundaryOptions options = servers.Options();
        await using PayloadKeyBoundary boundary = await PayloadKeyBoundary.CreateAsync(options);
        KeyReference key = await boundary.ProvisionOrResolveCurrentAsync(Scope, default);
        // Wrapped before the revoke so the unwrap below covers a DEK that already exists.
        WrappedDek wrapped = await boundary.WrapAsync(Scope, key, RandomNumberGenerator.GetBytes(32), default);

        await boundary.RevokeAsync(Scope, key, "suspected leak", "ops:alice", default);

        Assert.Equal(KeyLifecycleState.Revoked, (await boundary.GetStatusAsync(Scope, key, default)).State);
        await Denied(() => boundary.WrapAsync(Scope, key, RandomNumberGenerator.GetBytes(32), default));
        await Denied(() => boundary.UnwrapAsync(Scope, key, wrapped, default));
        Assert.True(DenyKeyExists(options));
        // Revoking an already revoked key is denied.
        await Denied(() => boundary.RevokeAsync(Scope, key, "again", "ops:alice", default));
    }

    [Fact]
    public async Task Restore_MakesTheKeyActiveOnce_AndDeniesOneActorOrAnExpiredAuthorization()
    {
        PayloadKeyBoundaryOptions options = servers.Options();
        await using PayloadKeyBoundary boundary = await PayloadKeyBoundary.CreateAsync(options);
        KeyReference key = await boundary.ProvisionOrResolveCurrentAsync(Scope, default);
        byte[] dek = RandomNumberGenerator.GetBytes(32);
        WrappedDek wrapped = await boundary.WrapAsync(Scope, key, dek, default);
        await boundary.RevokeAsync(Scope, key, "suspected leak", "ops:alice", default);
        // Distinct actors and a five-minute expiry pass both checks the later denials test.
        RestorationAuthorization authorization = Authorization("ops:alice", "sec:bob", TimeSpan.FromMinutes(5));

        // Scope and version come from the authorization alone; Authorization fixes version 1, the
        // revoked key.
        await boundary.RestoreAsync(authorization, default);

        Assert.Equal(KeyLifecycleState.Active, (await boundary.GetStatusAsync(Scope, key, default)).State);
        // A DEK wrapped before the revoke still unwraps, so restore reinstates the same key
        // material and clears the Redis deny key.
        Assert.Equal(dek, (await boundary.UnwrapAsync(Scope, key, wrapped, default)).ToArray());
        Assert.False(DenyKeyExists(options));
        await boundary.RevokeAsync(Scope, key, "leak confirmed", "ops:alice", default);
        // An authorization already used once is denied, though unexpired and the key is revoked
        // again.
        await Denied(() => boundary.RestoreAsync(authorization, default));
        await Denied(() => boundary.RestoreAsync(Authorization("ops:alice", "ops:alice", TimeSpan.FromMinutes(5)), default));
        await Denied(() => boundary.RestoreAsync(Authorization("ops:alice", "sec:bob", TimeSpan.FromMinutes(-1)), default));
        // None of the three denied restores changed the state.
        Assert.Equal(KeyLifecycleState.Revoked, (await boundary.GetStatusAsync(Scope, key, default)).State);
    }

    [Fact]
    public async Task TwoBoundariesOnOneDatabase_AppendToOneAuditChain_ThatTheNextStartVerifies()
    {
        PayloadKeyBoundaryOptions options = servers.Options();
        await using (PayloadKeyBoundary first = await PayloadKeyBoundary.CreateAsync(options))
        await using (PayloadKeyBoundary second = await PayloadKeyBoundary.CreateAsync(options))
        {
            // The two instances append in interleaved order, so their records must extend one
            // chain.
            await first.ProvisionOrResolveCurrentAsync(Scope, default);
            await second.ProvisionOrResolveCurrentAsync(Scope, default);
            await first.ProvisionOrResolveCurrentAsync(Scope, default);
        }

        // A new start verifies the chain both wrote; it passes by starting and disposing without
        // the PayloadKeyInitializationException an edited record triggers below.
        await (await PayloadKeyBoundary.CreateAsync(options)).DisposeAsync();
    }

    [Theory]
    [InlineData("pkb_audit", "reason")]
    [InlineData("pkb_transition_history", "EntryHashHex")]
    public async Task Restart_VerifiesAuditAndHistory_AndOneEditedRecordFailsTheNextStart(string collection, string field)
    {
        PayloadKeyBoundaryOptions options = servers.Options();
        await using (PayloadKeyBoundary boundary = await PayloadKeyBoundary.CreateAsync(options))
        {
            KeyReference key = await boundary.ProvisionOrResolveCurrentAsync(Scope, default);
            await boundary.RevokeAsync(Scope, key, "suspected leak", "ops:alice", default);
            // A 600-character incident id puts a long value into the restore records.
            await boundary.RestoreAsync(Authorization("ops:alice", "sec:bob", TimeSpan.FromMinutes(5),
                incident: new string('C', 600)), default);
        }
        // A clean restart first shows the records as written verify.
        await (await PayloadKeyBoundary.CreateAsync(options)).DisposeAsync();

        // Overwrites one field of the first document matched with 64 zeros, the width of a 32-byte
        // hash in hex, so this edit alone must fail the next start.
        await new MongoClient(servers.MongoConnectionString).GetDatabase(options.MongoDatabase)
            .GetCollection<BsonDocument>(collection)
            .UpdateOneAsync(new BsonDocument(), new BsonDocument("$set", new BsonDocument(field, new string('0', 64))));

        await Assert.ThrowsAsync<PayloadKeyInitializationException>(() => PayloadKeyBoundary.CreateAsync(options));
    }
}
