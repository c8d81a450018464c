/*
 * Reads and writes epoch documents in the "Epoch" MongoDB collection and queries per-identity
 * results in "EpochResult". The constructor builds its own client from the configured connection
 * string and database, so each instance holds a separate client.
 */
using ninja.zalronex.lib.Data.Models;
using Microsoft.Extensions.Options;
using MongoDB.Driver;

namespace ninja.zalronex.lib.Data.Repos;

public class EpochRepository
{
    private readonly IMongoCollection<Epoch> _epochs;
    private readonly IMongoCollection<EpochResult> _epochResults;

    public EpochRepository(IOptions<MongoDbSettings> dbSettings)
    {
        var mongoClient = new MongoClient(dbSettings.Value.ConnectionString);
        var mongoDatabase = mongoClient.GetDatabase(dbSettings.Value.Database);
        _epochs = mongoDatabase.GetCollection<Epoch>("Epoch");
        _epochResults = mongoDatabase.GetCollection<EpochResult>("EpochResult");
    }

    public async Task<List<Epoch>> GetAsync() =>
        await _epochs.Find(_ => true).ToListAsync();

    public async Task<Epoch?> GetAsync(int id) =>
        await _epochs.Find(x => x.Id == id).FirstOrDefaultAsync();

    public async Task CreateAsync(Epoch newEpoch) =>
        await _epochs.InsertOneAsync(newEpoch);

    /// <summary>
    /// Replaces the whole document matched by id; when isUpsert is false and nothing matches,
    /// nothing is written.
    /// </summary>
    public async Task UpdateAsync(int id, Epoch updatedEpoch, bool isUpsert = false) =>
        await _epochs.ReplaceOneAsync(x => x.Id == id, updatedEpoch, new ReplaceOptions { IsUpsert = isUpsert });

    public async Task RemoveAsync(int id) =>
        await _epochs.DeleteOneAsync(x => x.Id == id);

    /// <summary>
    /// Returns every result for the epoch that is not yet marked paid, or an empty list when there
    /// are none.
    /// </summary>
    public async Task<List<EpochResult>> GetUnpaidEpochResults(int epoch) =>
        await _epochResults.Find(x => x.Epoch == epoch && !x.IsPaid).ToListAsync();
}
