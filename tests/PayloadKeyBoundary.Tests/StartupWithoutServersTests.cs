/*
 * Tests boundary startup with no database or cache behind it. A missing secret or a refused
 * consumer should deny operations outside production and make creation fail in production.
 */
using System.Security.Cryptography;

namespace TorroZo.PayloadKeyBoundary.Tests;

public class StartupWithoutServersTests
{
    private static readonly PayloadKeyScope Scope = new("tenant-a", "billing", "invoices", "live", "eu-west");

    /// <summary>
    /// One row sets no secret for the consumer Orion; the other sets a secret but names a consumer
    /// the test expects to be refused.
    /// </summary>
    [Theory]
    [InlineData(false, "Orion")]
    [InlineData(true, "Mallory")]
    public async Task WithoutSecretOrAllowedConsumer_DeniesAllOutsideProduction_AndThrowsInProduction(
        bool secretSet, string consumer)
    {
        var options = new PayloadKeyBoundaryOptions
        {
            MasterSecretEnvVar = "PKB_TEST_SECRET_" + Guid.NewGuid().ToString("N"),
            ConsumerIdentity = consumer,
        };
        if (secretSet)
        {
            Environment.SetEnvironmentVariable(options.MasterSecretEnvVar,
                Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        }

        // Without the Production tier, creation succeeds and the first operation is the one
        // denied.
        await using (PayloadKeyBoundary boundary = await PayloadKeyBoundary.CreateAsync(options))
        {
            await Assert.ThrowsAsync<PayloadKeyDeniedException>(
                () => boundary.ProvisionOrResolveCurrentAsync(Scope, default));
        }
        // The same options with the Production tier make CreateAsync itself throw an
        // initialization error.
        options.EnvironmentTier = "Production";
        await Assert.ThrowsAsync<PayloadKeyInitializationException>(() => PayloadKeyBoundary.CreateAsync(options));
    }

    [Fact]
    public async Task InertAuthorityEntry_AlwaysDenies()
    {
        var options = new PayloadKeyBoundaryOptions { ConsumerIdentity = "Orion", EnvironmentTier = "Production" };
        // With the empty trust registry and null collaborators, creation in Production must throw
        // a denial rather than an initialization error.
        await Assert.ThrowsAsync<PayloadKeyDeniedException>(() => PayloadKeyBoundary.CreateAsync(options,
            null!, null!, null!, ConfiguredPayloadKeyTrustRegistry.Empty, null!, null!));
    }
}
