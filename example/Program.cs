/*
 * Builds configuration from in-memory defaults, adds file logging, MongoDB settings and three
 * singletons to a service provider, then drives them in order. Constructing RedisService fills the
 * static NinjaRedisClient epoch values. Shurikens and a device written to Redis then give the
 * solution index and the total hashrate. The counts read back become the epoch result stored
 * through EpochRepository and UserService. Every step after the Redis one needs it, so a failed
 * construction ends the run.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ninja.zalronex.lib.Caching;
using ninja.zalronex.lib.Data;
using ninja.zalronex.lib.Data.Models;
using ninja.zalronex.lib.Data.Repos;
using ninja.zalronex.lib.Extensions;
using ninja.zalronex.lib.Model;
using ninja.zalronex.lib.Services;

namespace ninja.zalronex.example;

/// <summary>
/// Wires the library as a pool service does and runs each of its jobs once.
/// </summary>
public static class Program
{
    public static async Task Main(string[] args)
    {
        // Later sources win in ConfigurationBuilder, so an argument such as --redis:url=host:6380
        // replaces the in-memory default.
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["redis:url"] = "127.0.0.1:6379",
                ["redis:port"] = "6379",
                ["MongoDb:ConnectionString"] = "mongodb://127.0.0.1:27017",
            })
            .AddCommandLine(args)
            .Build();

        var services = new ServiceCollection()
            .AddSingleton<IConfiguration>(config)
            .AddLogging(builder => builder.AddFile("logs"))
            .Configure<MongoDbSettings>(config.GetSection("MongoDb"))
            .AddSingleton<RedisService>()
            .AddSingleton<EpochRepository>()
            .AddSingleton<UserService>()
            .BuildServiceProvider();
        var logger = services.GetRequiredService<ILogger<RedisService>>();

        // 1. The epoch, thresholds and seed that RedisService reads from Redis.
        RedisService redis;
        try
        {
            // Resolving runs the RedisService constructor. RedisTests shows it throws when the
            // current epoch key is absent, so the failure is caught here.
            redis = services.GetRequiredService<RedisService>();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "RedisService could not start");
            // Prints the innermost exception's message, and returning skips every later step.
            Console.WriteLine(ex.GetBaseException().Message);
            return;
        }
        var epoch = NinjaRedisClient.CurrentEpoch;
        Log(logger, $"Epoch {epoch}, solution threshold {NinjaRedisClient.CurrentSolutionThreshold}, shuriken threshold {NinjaRedisClient.CurrentShurikenThreshold}, seed {NinjaRedisClient.CurrentRandomSeedHex}");

        // 2. Shurikens, the solution index, a device and the pool's totals.
        const string identity = "EXAMPLEMEMBER";
        // ShurikenRequest takes the nonce from the first 32 bytes and the public key from the last
        // 32. The arrays built from bytes 1..64 and 2..65 therefore get nonces 1..32 and 2..33,
        // and so distinct keys.
        var shurikens = new[] { 1, 2 }.Select(n => new ShurikenRequest(Enumerable.Range(n, 64).Select(b => (byte)b).ToArray()))
            .Select(request => new PersistedShuriken { Epoch = epoch, NinjaIdentity = identity, Nonce = request.GetNonce(), PublicKey = request.GetPublicKey() })
            .ToList();
        redis.Client.AddShuriken(shurikens[0]);
        redis.Client.AddShuriken(shurikens[1]);
        // As RedisTests checks, a repeated add of the same shuriken is neither queued again nor
        // overwritten, so the index still holds two keys.
        redis.Client.AddShuriken(shurikens[1]);
        // Marking the solution needs UpdateShuriken, because AddShuriken leaves an existing entry
        // as it was.
        shurikens[1].IsSolution = true;
        shurikens[1].UpdatedDate = DateTime.UtcNow;
        redis.Client.UpdateShuriken(shurikens[1]);
        await redis.UpdateSolutionIndex(epoch);
        await redis.Client.Add(CacheKey.DeviceKey(identity, "rig-1"), new NinjaFighter { Id = "rig-1", Name = "rig-1", Hashrate = 1250.5 }, CacheKey.DeviceIndex(identity));
        // The tests poll for the total after this call, so the delay gives it time to appear. If
        // it is still absent, the ?? 0 below reports 0.
        redis.UpdateTotalIHashrate();
        await Task.Delay(200);
        Log(logger, $"Shurikens of {identity}: {string.Join(", ", redis.Client.GetKeys(CacheKey.ShurikenIdentityIndex(epoch, identity)))}");
        // Both indexes are sets, so the duplicate add counts once: two shurikens and one solution
        // here.
        var stats = new PoolStats
        {
            Epoch = epoch,
            TotalShurikenCount = redis.Client.GetIndexLength(CacheKey.ShurikenIndex(epoch)),
            SolutionsCount = redis.Client.GetIndexLength(CacheKey.SolutionIndex(epoch)),
            TotalHashrate = redis.Client.GetDouble(CacheKey.CurrentHashrate()) ?? 0,
        };
        Log(logger, $"Pool stats: epoch {stats.Epoch}, shurikens {stats.TotalShurikenCount}, solutions {stats.SolutionsCount}, hashrate {stats.TotalHashrate}");

        // 3. The epoch, the member and the member's result in MongoDB.
        var epochs = services.GetRequiredService<EpochRepository>();
        var users = services.GetRequiredService<UserService>();
        // The final true upserts. As MongoTests shows, without it UpdateAsync changes only an
        // epoch that is already stored.
        await epochs.UpdateAsync(epoch, new Epoch
        {
            Id = epoch,
            MiningRandomSeed = NinjaRedisClient.CurrentRandomSeedHex,
            MiningThreshold = NinjaRedisClient.CurrentSolutionThreshold,
            MiningShurikenThreshold = NinjaRedisClient.CurrentShurikenThreshold,
        }, true);
        await users.UpdateAsync(identity, new User { Identity = identity, Created = DateTime.UtcNow }, true);
        var result = new EpochResult { Identity = identity, Epoch = epoch, Shurikens = stats.TotalShurikenCount, PoolShare = 1 };
        // The result id joins identity and epoch, as in abc-105 in MongoTests, so reruns for one
        // epoch replace a single document.
        await users.UpdateEpochResultAsync(result.Id, result, true);
        Log(logger, $"Stored epoch {(await epochs.GetAsync(epoch))?.Id} and member {(await users.GetAsync(identity))?.Identity}");
        // Lists this epoch's results not marked paid, whether or not a transaction id is set.
        foreach (var unpaid in await epochs.GetUnpaidEpochResults(epoch))
        {
            Log(logger, $"Unpaid in epoch {epoch}: {unpaid.Id}, {unpaid.Shurikens} shurikens, share {unpaid.PoolShare}");
        }
        var latest = await users.GetEpochResultsAsync(identity);
        Log(logger, $"Result of {identity}: {latest?.Id}, paid {latest?.IsPaid}");
    }

    static void Log(ILogger logger, string message)
    {
        logger.LogInformation(message);
        Console.WriteLine(message);
    }
}
