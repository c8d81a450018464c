/*
 * Owns the Redis connection built from configuration and the NinjaRedisClient on top of it, and
 * keeps set-based indexes up to date by scanning the keyspace. An index is rebuilt either from a
 * key pattern or, for solutions, from the stored shuriken objects. The pool hashrate is recomputed
 * from recently active fighters and written back through the client.
 */
using ninja.zalronex.lib.Caching;
using ninja.zalronex.lib.Model;
using StackExchange.Redis;
using Microsoft.Extensions.Configuration;

namespace ninja.zalronex.lib.Services
{
    public class RedisService
    {
       
        private string connectionString = "";
        private ConnectionMultiplexer _redis;
        private string host = "";
        private string password = "";
        private int port = 0;
        
        private NinjaRedisClient _redisClient;
        public RedisService(IConfiguration config)
        {

            connectionString = config.GetSection("redis:url")?.Value;
            host = config.GetSection("redis:host")?.Value;
            password = config.GetSection("redis:password")?.Value;
            // int.Parse throws when redis:port is missing or not numeric, so the constructor fails
            // before connecting.
            port = int.Parse(config.GetSection("redis:port")?.Value);

            this.Connect();
        }

        public void Connect()
        {
            _redis = ConnectionMultiplexer.Connect(connectionString);
            // The client constructor loads the epoch from the cache and throws if it is absent.
            // Calling Connect again replaces both the connection and the client.
            _redisClient = new NinjaRedisClient(_redis.GetDatabase());

        }

        public NinjaRedisClient Client
        {
            get { return _redisClient; }
        }

        public IDatabase GetDatabase
        {
            get
            {
                return _redis.GetDatabase();
            }
        }

        public async Task RebuildIndex(string index, string pattern)
        {
            // Between the delete and the refill, readers see the index as absent.
            _redis.GetDatabase().KeyDelete(index);
            await UpdateIndex(index, pattern);
        }

        public async Task UpdateSolutionIndex(int epoch)
        {
           
            // Loads every shuriken listed in the epoch index and rebuilds the key of each one
            // flagged as a solution from its fields.
            var shurikens = Client.GetEntries<PersistedShuriken>(CacheKey.ShurikenIndex(epoch));

            var list = new List<string>();

            foreach (var shuriken in shurikens)
            {
                if (shuriken != null && shuriken.IsSolution)
                {
                    list.Add(CacheKey.Shuriken(shuriken.Epoch, shuriken.NinjaIdentity, shuriken.Nonce));
                }
            }


            // Only adds keys; keys already in the solution set stay there even if their shuriken
            // is no longer flagged.
            await _redis.GetDatabase().SetAddAsync(CacheKey.SolutionIndex(epoch), list.Select(s => new RedisValue(s)).ToArray());
            
        }

        /// <summary>
        /// Walks every primary of the connection with a page size of 250, so the result can be large
        /// on big keyspaces; replicas are skipped since they hold their primary's keys.
        /// </summary>
        public List<string> SearchKeys(string pattern)
        {
            var res = new List<string>();

            var servers = _redis.GetServers().Where(s => !s.IsReplica);
           
            foreach (var server in servers)
            {
                // Database -1 selects the connection's default database, and 250 is the page size
                // for each SCAN round trip.
                var serverKeys = server.Keys(-1, pattern, 250);

                foreach (var key in serverKeys)
                {
                    res.Add(key);
                }
            }

            return res;
        }

        public async Task UpdateIndex(string index, string pattern)
        {
            var list = SearchKeys(pattern);

            // Only adds keys; RebuildIndex deletes the set first so that stale keys are dropped.
            await _redis.GetDatabase().SetAddAsync(index, list.Select(s => new RedisValue(s)).ToArray());
        }
        

        public void UpdateTotalIHashrate()
        {
            var keys = SearchKeys(CacheKey.DeviceAllSearchKey());
            // Keeps fighters seen within the last five minutes; fighters at 100 (seen 2 minutes
            // ago) and 50 (seen 10 minutes ago) give a total of 100.
            var list = Client.GetEntries<NinjaFighter>(keys).Where(q => q != null && q.LastActiveDate.AddMinutes(5) > DateTime.UtcNow).ToList();
            var totalHashrate = list.Sum(s => s.Hashrate);

            // The double overload of Add starts the write without awaiting it.
            Client.Add(CacheKey.CurrentHashrate(), totalHashrate);
        }

    }
}
