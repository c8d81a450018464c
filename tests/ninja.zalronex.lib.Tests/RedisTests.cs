/*
 * Runs RedisService and its client against the collection's shared redis-server, flushing the
 * database before each test. The epoch, thresholds and seed are static on NinjaRedisClient, so
 * each test first writes the epoch key through Start and then asserts on those statics. The cases
 * cover reading and switching epochs, the shuriken queue and indexes, the hashrate total across
 * devices and a replica, and parsing of cached values.
 */
using ninja.zalronex.lib.Caching;
using ninja.zalronex.lib.Model;
using ninja.zalronex.lib.Services;
using StackExchange.Redis;

namespace ninja.zalronex.lib.Tests;

[Collection("Redis")]
public class RedisTests
{
    readonly RedisServer _redis;
    readonly IDatabase _db;

    public RedisTests(RedisServer redis)
    {
        _redis = redis;
        _db = redis.Db;
        // xUnit builds a new instance for each test, so this flush gives every test an empty
        // database while the server keeps running.
        _db.Execute("FLUSHDB");
    }

    /// <summary>
    /// Retries up to 50 times, 100 ms apart (about 5 s), then asserts once more so that a late
    /// success still passes.
    /// </summary>
    static void Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 50 && !condition(); i++)
        {
            Thread.Sleep(100);
        }
        Assert.True(condition());
    }

    RedisService Start()
    {
        // The constructor fails without the current epoch key, as the first assertion of the next
        // test shows.
        _db.StringSet(CacheKey.CurrentEpoch(), 105);
        return new RedisService(_redis.Config());
    }

    [Fact]
    public void ConstructorReadsEpochValuesAndCreatesGroups()
    {
        Assert.ThrowsAny<Exception>(() => new RedisService(_redis.Config()));

        _db.StringSet(CacheKey.CurrentSolutionThreshold(105), 40);
        // A threshold stored as a quoted JSON string is still read as 30.
        _db.StringSet(CacheKey.CurrentShurikenThreshold(105), "\"30\"");
        _db.StringSet(CacheKey.CurrentRandomSeed(105), "aa01");
        Start();

        Assert.Equal((105, 40, 30, "aa01"), (NinjaRedisClient.CurrentEpoch, NinjaRedisClient.CurrentSolutionThreshold, NinjaRedisClient.CurrentShurikenThreshold, NinjaRedisClient.CurrentRandomSeedHex));
        // Construction creates one consumer group on each of the epoch's two streams.
        Assert.Equal("solutionValidator", Assert.Single(_db.StreamGroupInfo("solutionProcessStream:105")).Name);
        Assert.Equal("solutionBroadcaster", Assert.Single(_db.StreamGroupInfo("solutionBroadcastStream:105")).Name);
    }

    [Fact]
    public void SetEpochSwitchesAndKeepsMissingThresholds()
    {
        _db.StringSet(CacheKey.CurrentSolutionThreshold(106), 41);
        _db.StringSet(CacheKey.CurrentShurikenThreshold(106), 31);
        _db.StringSet(CacheKey.CurrentRandomSeed(106), "bb02");
        var service = Start();

        service.Client.SetEpoch(106);
        Assert.Equal((106, 41, 31, "bb02"), (NinjaRedisClient.CurrentEpoch, NinjaRedisClient.CurrentSolutionThreshold, NinjaRedisClient.CurrentShurikenThreshold, NinjaRedisClient.CurrentRandomSeedHex));
        Assert.Equal(106, service.Client.GetEpochFromCache());

        // Epoch 107 has only a solution threshold of 0. The earlier thresholds 41 and 31 stay, the
        // seed becomes null, and the process stream still gets its group.
        _db.StringSet(CacheKey.CurrentSolutionThreshold(107), 0);
        service.Client.SetEpoch(107);
        Assert.Equal((107, 41, 31, null), (NinjaRedisClient.CurrentEpoch, NinjaRedisClient.CurrentSolutionThreshold, NinjaRedisClient.CurrentShurikenThreshold, NinjaRedisClient.CurrentRandomSeedHex));
        Assert.Single(_db.StreamGroupInfo("solutionProcessStream:107"));

        // A plain string under the stream name makes SetEpoch throw the server's error.
        _db.StringSet("solutionProcessStream:109", "not a stream");
        Assert.Throws<RedisServerException>(() => service.Client.SetEpoch(109));
    }

    [Fact]
    public void PollPicksUpEpochWrittenElsewhere()
    {
        Start();
        _db.StringSet(CacheKey.CurrentSolutionThreshold(108), 42);
        _db.StringSet(CacheKey.CurrentEpoch(), 108);

        // The epoch key changes outside the client, so the test waits up to 40 s for the client's
        // own polling to switch.
        for (var i = 0; i < 40 && NinjaRedisClient.CurrentEpoch != 108; i++)
        {
            Thread.Sleep(1000);
        }
        Assert.Equal((108, 42), (NinjaRedisClient.CurrentEpoch, NinjaRedisClient.CurrentSolutionThreshold));
    }

    /// <summary>
    /// Shurikens differ by the first nonce byte, which together with epoch and identity forms the
    /// cache key.
    /// </summary>
    static PersistedShuriken Shuriken(byte nonce, bool isSolution = false) => new()
    {
        Epoch = 105, NinjaIdentity = "abc", Nonce = [nonce, 1], PublicKey = [9], IsSolution = isSolution,
    };

    [Fact]
    public void AddShurikenQueuesOnceAndIndexes()
    {
        var client = Start().Client;
        var shuriken = Shuriken(1);
        var key = CacheKey.Shuriken(105, "abc", shuriken.Nonce);

        client.AddShuriken(shuriken);
        // Re-adding the same key with IsSolution true neither queues a second stream entry nor
        // overwrites the stored false.
        client.AddShuriken(Shuriken(1, true));
        Assert.True(_db.SetContains(CacheKey.ShurikenIndex(105), key) && _db.SetContains(CacheKey.ShurikenIdentityIndex(105, "abc"), key));
        Assert.Equal(1, _db.StreamLength("solutionProcessStream:105"));
        Assert.Contains("\"IsSolution\":false", (string?)_db.StreamRange("solutionProcessStream:105")[0]["shuriken"]);
        Assert.False(client.Get<PersistedShuriken>(key)!.IsSolution);

        client.UpdateShuriken(Shuriken(1, true));
        Assert.True(client.Get<PersistedShuriken>(key)!.IsSolution);

        _db.StringSet(CacheKey.ShurikenIndex(105), "not a set");
        Assert.Throws<RedisServerException>(() => client.AddShuriken(Shuriken(2)));
    }

    [Fact]
    public async Task IndexesHoldOnlyMatchingKeys()
    {
        var service = Start();
        service.Client.AddShuriken(Shuriken(1));
        service.Client.AddShuriken(Shuriken(2, true));
        Assert.Equal(2, service.Client.GetIndexLength(CacheKey.ShurikenIndex(105)));

        // Only the shuriken with nonce [2, 1] is a solution, so the solution index gets that one
        // key.
        await service.UpdateSolutionIndex(105);
        Assert.Equal(1, _db.SetLength(CacheKey.SolutionIndex(105)));
        Assert.Equal(CacheKey.Shuriken(105, "abc", [2, 1]), (string?)_db.SetMembers(CacheKey.SolutionIndex(105))[0]);

        // Rebuilding drops the member whose key no longer exists and keeps every existing matching
        // key, parseable or not. The two shurikens plus the bad key give 3.
        _db.SetAdd("IDX:TEST", "SHURIKEN:105:gone");
        _db.StringSet("SHURIKEN:105:bad", "not json");
        await service.RebuildIndex("IDX:TEST", CacheKey.ShurikenSearchKey(105));
        Assert.Equal(3, _db.SetLength("IDX:TEST"));
        Assert.DoesNotContain("SHURIKEN:105:gone", service.Client.GetKeys("IDX:TEST"));

        // GetEntries returns one entry per member, with null for both the absent key and the one
        // that isn't JSON: 4 entries, 2 of them null.
        _db.SetAdd("IDX:TEST", "SHURIKEN:105:gone");
        var entries = service.Client.GetEntries<PersistedShuriken>("IDX:TEST");
        Assert.Equal(4, entries.Count);
        Assert.Equal(2, entries.Count(e => e == null));

        _db.StringSet(CacheKey.SolutionIndex(105), "not a set");
        await Assert.ThrowsAsync<RedisServerException>(() => service.UpdateSolutionIndex(105));
    }

    [Fact]
    public async Task TotalHashrateSumsRecentDevices()
    {
        var service = Start();
        var client = service.Client;
        await client.Add(CacheKey.DeviceKey("abc", "d1"), new NinjaFighter { Hashrate = 100 }, CacheKey.DeviceIndex("abc"));
        await client.Add(CacheKey.DeviceKey("def", "d2"), new NinjaFighter { Hashrate = 20.5 }, CacheKey.DeviceIndex("def"));
        // d3 was last active 6 minutes ago and is left out, so the total is 100 + 20.5 = 120.5.
        await client.Add(CacheKey.DeviceKey("def", "d3"), new NinjaFighter { Hashrate = 7, LastActiveDate = DateTime.UtcNow.AddMinutes(-6) }, CacheKey.DeviceIndex("def"));
        Assert.Equal(2, _db.SetLength(CacheKey.DeviceIndex("def")));

        service.UpdateTotalIHashrate();
        Eventually(() => client.GetDouble(CacheKey.CurrentHashrate()) == 120.5);

        // The replica copies the primary's keys. With both listed in the configuration the total
        // is still 120.5, so devices are not counted twice.
        using var replica = new RedisServer($"--replicaof 127.0.0.1 {_redis.Url.Split(':')[1]}");
        Eventually(() => replica.Db.KeyExists(CacheKey.DeviceKey("def", "d3")));
        _db.KeyDelete(CacheKey.CurrentHashrate());
        new RedisService(_redis.Config($"{_redis.Url},{replica.Url}")).UpdateTotalIHashrate();
        Eventually(() => client.GetDouble(CacheKey.CurrentHashrate()) == 120.5);
    }

    [Fact]
    public void CachedValuesParseAndFallBack()
    {
        var client = Start().Client;
        _db.StringSet("int", "12");
        // A doubly quoted "43" still yields 43, and non-numeric text yields null.
        _db.StringSet("quoted", "\"\\\"43\\\"\"");
        _db.StringSet("double", "\"1.5\"");
        _db.StringSet("text", "abc");
        Assert.Equal((12, 43, null), (client.GetInt("int"), client.GetInt("quoted"), client.GetInt("text")));
        Assert.Equal((1.5, 12, null), (client.GetDouble("double"), client.GetDouble("int"), client.GetDouble("text")));
        Assert.Null(client.GetInt("missing"));

        // TryGet without a factory returns null on a miss. With one, it returns the new value and
        // stores it, and the stored x later wins over the factory's y.
        Assert.Null(client.TryGet<NinjaFighter>("fighter"));
        Assert.Equal("x", client.TryGet("fighter", () => new NinjaFighter { Name = "x" })!.Name);
        Eventually(() => client.Get<NinjaFighter>("fighter")?.Name == "x");
        Assert.Equal("x", client.TryGet<NinjaFighter>("fighter", () => new NinjaFighter { Name = "y" })!.Name);

        client.Remove("fighter");
        Assert.Null(client.Get<NinjaFighter>("fighter"));
    }
}
