using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using MongoStandIn;

namespace TorroZo.PayloadKeyBoundary.Tests;

/// <summary>
/// Starts what the boundary needs: the MongoDB stand-in in-process on a free port, and redis-server on a
/// free loopback port; stops both (redis-server by its pid) when the tests are done.
/// </summary>
public sealed class Servers : IDisposable
{
    private readonly MongoStandInServer _mongo = new(0);
    private readonly Process _redis;

    public Servers()
    {
        int redisPort = FreePort();
        _redis = Process.Start(new ProcessStartInfo("redis-server", ["--port",
            redisPort.ToString(CultureInfo.InvariantCulture), "--bind", "127.0.0.1", "--save", "", "--appendonly", "no"])
        {
            RedirectStandardOutput = true,
        })!;
        _redis.BeginOutputReadLine();
        RedisConnectionString = $"127.0.0.1:{redisPort}";
        MongoConnectionString = $"mongodb://127.0.0.1:{_mongo.Port}/?directConnection=true";
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using var probe = new TcpClient("127.0.0.1", redisPort);
                break;
            }
            catch (SocketException) when (attempt < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    public string MongoConnectionString { get; }

    /// <summary>A loopback port that nothing listens on.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public string RedisConnectionString { get; }

    /// <summary>Production-tier options with a master-secret variable and a database of their own.</summary>
    public PayloadKeyBoundaryOptions Options()
    {
        var options = new PayloadKeyBoundaryOptions
        {
            MasterSecretEnvVar = "PKB_TEST_SECRET_" + Guid.NewGuid().ToString("N"),
            ConsumerIdentity = "Orion",
            EnvironmentTier = "Production",
            MongoConnectionString = MongoConnectionString,
            MongoDatabase = "pkb_" + Guid.NewGuid().ToString("N"),
            RedisConnectionString = RedisConnectionString,
        };
        options.StoreId = options.MongoDatabase;
        Environment.SetEnvironmentVariable(options.MasterSecretEnvVar,
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        return options;
    }

    public void Dispose()
    {
        _redis.Kill();
        _redis.WaitForExit();
        _redis.Dispose();
        _mongo.Dispose();
    }
}

[CollectionDefinition("servers")]
public sealed class ServersCollection : ICollectionFixture<Servers>;
