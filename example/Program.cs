// The library used the way a calling service would: one scope through every boundary call.
// Settings come from the environment; the master secret stays in the variable that
// PayloadKeyBoundaryOptions.MasterSecretEnvVar names (TORROZO_PAYLOAD_KEY_MASTER_SECRET).
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using TorroZo.PayloadKeyBoundary;

// Builds options from fixed consumer values and three environment variables (a missing one becomes
// an empty string), opens the boundary, then takes one scope through provisioning, wrap and
// unwrap, status, reference bookkeeping, revocation, a second provisioning, restoration and a
// rewrap, printing each answer. The steps share the scope and the first key reference, so their
// order carries meaning. The wrap after the revoke runs through Outcome so that its denial prints,
// and the rewrap goes from the first key version to the one provisioned after it.
var options = new PayloadKeyBoundaryOptions
{
    ConsumerIdentity = "Orion",
    EnvironmentTier = "Production",
    MongoConnectionString = Environment.GetEnvironmentVariable("PKB_MONGO_CONNECTION_STRING") ?? string.Empty,
    MongoDatabase = Environment.GetEnvironmentVariable("PKB_MONGO_DATABASE") ?? string.Empty,
    RedisConnectionString = Environment.GetEnvironmentVariable("PKB_REDIS_CONNECTION_STRING") ?? string.Empty,
};
using ILoggerFactory loggerFactory = LoggerFactory.Create(logging => logging.AddSimpleConsole(o => o.SingleLine = true));
await using PayloadKeyBoundary boundary = await PayloadKeyBoundary.CreateAsync(options, loggerFactory);
var scope = new PayloadKeyScope("tenant-a", "billing", "invoices", "live", "eu-west");
CancellationToken ct = CancellationToken.None;

KeyReference key = await boundary.ProvisionOrResolveCurrentAsync(scope, ct);
Console.WriteLine($"provision or resolve: {key.KeyId} v{key.KeyVersion} ({key.Status})");

// A fresh 32-byte data key; the unwrap result below is compared with it byte for byte.
byte[] dek = RandomNumberGenerator.GetBytes(32);
WrappedDek wrapped = await boundary.WrapAsync(scope, key, dek, ct);
ReadOnlyMemory<byte> unwrapped = await boundary.UnwrapAsync(scope, key, wrapped, ct);
Console.WriteLine($"wrap and unwrap: {wrapped.Ciphertext.Length}-byte wrapped DEK, bytes match: {unwrapped.Span.SequenceEqual(dek)}");

KeyStatus status = await boundary.GetStatusAsync(scope, key, ct);
Console.WriteLine($"status: {status.State}, version {status.CurrentVersion}");

await boundary.RegisterReferenceAsync(scope, key, "invoice-42", ct);
await boundary.ReleaseReferenceAsync(scope, key, "invoice-42", ct);
Console.WriteLine("register and release reference invoice-42: done");

await boundary.RevokeAsync(scope, key, "suspected leak", "ops:alice", ct);
Console.WriteLine($"revoke v{key.KeyVersion}: done; a wrap now is {await Outcome(() => boundary.WrapAsync(scope, key, dek, ct))}");

KeyReference next = await boundary.ProvisionOrResolveCurrentAsync(scope, ct);
Console.WriteLine($"provision again: {next.KeyId} v{next.KeyVersion}");

// The authorization names the revoked version and expires five minutes from now.
await boundary.RestoreAsync(new RestorationAuthorization("CHG-1001", "ops:alice", "sec:bob", scope, key.KeyVersion,
    "false positive", DateTimeOffset.UtcNow.AddMinutes(5)), ct);
Console.WriteLine($"restore v{key.KeyVersion}: {(await boundary.GetStatusAsync(scope, key, ct)).State}");

// The id returned by BeginRewrapAsync is what CompleteRewrapAsync takes to close that same rewrap.
long rewrapId = await boundary.BeginRewrapAsync(scope, key, next, "invoice-42@1", Guid.NewGuid().ToString("N"), ct);
await boundary.CompleteRewrapAsync(scope, rewrapId, ct);
Console.WriteLine($"rewrap v{key.KeyVersion} -> v{next.KeyVersion}: rewrap {rewrapId} begun and completed");

// The await using declaration disposes the boundary once more when the program ends.
await boundary.DisposeAsync();
Console.WriteLine("dispose: done");

// Shows what the boundary answers to a call: allowed, or denied.
static async Task<string> Outcome(Func<Task> call)
{
    // Only PayloadKeyDeniedException becomes a string; any other exception still propagates to the
    // caller.
    try
    {
        await call();
        return "allowed";
    }
    catch (PayloadKeyDeniedException ex)
    {
        return ex.Message;
    }
}
