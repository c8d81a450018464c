/*
 * Runs EpochRepository and UserService against an in-process server speaking the MongoDB wire
 * protocol, shared by every test, with each test using a database of its own. The tests check
 * create, read, update and remove for epochs and members, where update creates a document only
 * with the upsert flag. They also check that the unpaid listing selects one epoch's results that
 * are not marked paid.
 */
using Microsoft.Extensions.Options;
using MongoDB.Driver;
using ninja.zalronex.lib.Data;
using ninja.zalronex.lib.Data.Models;
using ninja.zalronex.lib.Data.Repos;

namespace ninja.zalronex.lib.Tests;

public class MongoTests
{
    /// <summary>
    /// Port 0 lets the OS choose a free port, which Port reads back for the connection string. The
    /// static field starts the server once for the class.
    /// </summary>
    static readonly MongoStandIn.MongoStandIn Server = StartServer();

    static MongoStandIn.MongoStandIn StartServer()
    {
        var server = new MongoStandIn.MongoStandIn(0);
        server.Start();
        return server;
    }

    // A database of its own for each test.
    readonly IOptions<MongoDbSettings> _settings = Options.Create(new MongoDbSettings
    {
        ConnectionString = $"mongodb://127.0.0.1:{Server.Port}",
        Database = Guid.NewGuid().ToString("N"),
    });

    [Fact]
    public async Task EpochRepositoryStoresEpochsAndListsUnpaidResults()
    {
        var epochs = new EpochRepository(_settings);
        await epochs.CreateAsync(new Epoch { Id = 105, MiningThreshold = 43 });
        // A second create with the same Id hits the server's duplicate _id check and surfaces as
        // MongoWriteException.
        await Assert.ThrowsAsync<MongoWriteException>(() => epochs.CreateAsync(new Epoch { Id = 105 }));
        Assert.Equal(43, (await epochs.GetAsync(105))!.MiningThreshold);

        // Without the upsert flag only an existing document changes, so epoch 106 is not created
        // and the listing holds epoch 105 alone, with threshold 44.
        await epochs.UpdateAsync(105, new Epoch { Id = 105, MiningThreshold = 44 });
        await epochs.UpdateAsync(106, new Epoch { Id = 106 });
        Assert.Equal(44, Assert.Single(await epochs.GetAsync()).MiningThreshold);
        await epochs.UpdateAsync(106, new Epoch { Id = 106, MiningRandomSeed = "aa" }, true);
        Assert.Equal("aa", (await epochs.GetAsync(106))!.MiningRandomSeed);

        await epochs.RemoveAsync(105);
        Assert.Null(await epochs.GetAsync(105));
        Assert.Equal(106, Assert.Single(await epochs.GetAsync()).Epoch);

        var users = new UserService(_settings);
        // Only a-105 and b-105 are unpaid in epoch 105, because a transaction id alone does not
        // count as paid. c-105 is paid, and a-104 belongs to another epoch.
        foreach (var result in new[]
        {
            new EpochResult { Identity = "a", Epoch = 105 },
            new EpochResult { Identity = "b", Epoch = 105, TransactionId = "tx", TransactionTick = 9 },
            new EpochResult { Identity = "c", Epoch = 105, TransactionId = "tx", IsPaid = true },
            new EpochResult { Identity = "a", Epoch = 104 },
        })
        {
            await users.UpdateEpochResultAsync(result.Id, result, true);
        }
        Assert.Equal(["a-105", "b-105"], (await epochs.GetUnpaidEpochResults(105)).Select(r => r.Id).Order());
    }

    [Fact]
    public async Task UserServiceStoresMembersAndResults()
    {
        var users = new UserService(_settings);
        // A fixed UTC time makes the read-back value compare exactly.
        var created = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        await users.CreateAsync(new User { Identity = "abc", Created = created });
        await Assert.ThrowsAsync<MongoWriteException>(() => users.CreateAsync(new User { Identity = "abc" }));
        Assert.Equal(created, (await users.GetAsync("abc"))!.Created);

        await users.UpdateAsync("abc", new User { Identity = "abc", Created = created.AddDays(1) });
        await users.UpdateAsync("def", new User { Identity = "def" });
        Assert.Equal(created.AddDays(1), Assert.Single(await users.GetAsync()).Created);
        await users.RemoveAsync("abc");
        Assert.Empty(await users.GetAsync());

        await users.UpdateEpochResultAsync("abc-105", new EpochResult { Identity = "abc", Epoch = 105, Shurikens = 3 }, true);
        // The second call replaces the upserted result, so 5 shurikens are read back. A result
        // that was never upserted, as for def below, yields null.
        await users.UpdateEpochResultAsync("abc-105", new EpochResult { Identity = "abc", Epoch = 105, Shurikens = 5 });
        var stored = (await users.GetEpochResultsAsync("abc"))!;
        Assert.Equal(("abc-105", 5L), (stored.Id, stored.Shurikens));
        await users.UpdateEpochResultAsync("def-105", new EpochResult { Identity = "def", Epoch = 105 });
        Assert.Null(await users.GetEpochResultsAsync("def"));
    }
}
