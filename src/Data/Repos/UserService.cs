/*
 * Reads and writes user documents in the "User" collection and per-epoch results in "EpochResult",
 * using its own MongoDB client built from the configured settings. Users are matched by Identity,
 * and results by the composite Id that EpochResult builds.
 */
using ninja.zalronex.lib.Data.Models;
using Microsoft.Extensions.Options;
using MongoDB.Driver;

namespace ninja.zalronex.lib.Data.Repos;

public class UserService
{
    private readonly IMongoCollection<User> _users;
    private readonly IMongoCollection<EpochResult> _epochResults;

    public UserService(IOptions<MongoDbSettings> dbSettings)
    {
        var mongoClient = new MongoClient(dbSettings.Value.ConnectionString);
        var mongoDatabase = mongoClient.GetDatabase(dbSettings.Value.Database);
        _users = mongoDatabase.GetCollection<User>("User");
        _epochResults = mongoDatabase.GetCollection<EpochResult>("EpochResult");
    }

    public async Task<List<User>> GetAsync() =>
        await _users.Find(_ => true).ToListAsync();

    public async Task<User?> GetAsync(string id) =>
        await _users.Find(x => x.Identity == id).FirstOrDefaultAsync();

    public async Task CreateAsync(User newUser) =>
        await _users.InsertOneAsync(newUser);

    /// <summary>
    /// The id should match EpochResult.Id, such as "A-5"; when isUpsert is true and nothing
    /// matches, the given result is inserted.
    /// </summary>
    public async Task UpdateEpochResultAsync(string id, EpochResult updatedEpochResult, bool isUpsert = false) =>
        await _epochResults.ReplaceOneAsync(x => x.Id == id, updatedEpochResult, new ReplaceOptions { IsUpsert = isUpsert });

    public async Task UpdateAsync(string id, User updatedUser, bool isUpsert = false) =>
        await _users.ReplaceOneAsync(x => x.Identity == id, updatedUser, new ReplaceOptions { IsUpsert = isUpsert });

    public async Task RemoveAsync(string id) =>
        await _users.DeleteOneAsync(x => x.Identity == id);

    
    /// <summary>
    /// This matches on Identity only, so for a user with results in several epochs it returns just
    /// the first match, or null if there is none.
    /// </summary>
    public async Task<EpochResult?> GetEpochResultsAsync(string id) =>
        await _epochResults.Find(x => x.Identity == id).FirstOrDefaultAsync();
}
