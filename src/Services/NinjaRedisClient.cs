/*
 * Wraps one Redis database for the pool. Static fields hold the current epoch, random seed and two
 * thresholds; Initialize loads them from the cache at construction and again whenever a 30-second
 * timer sees a different epoch. Shurikens are stored as JSON string keys and grouped in Redis sets
 * that act as indexes, and new ones are pushed onto the epoch's validation stream. The stream
 * names are derived from CurrentEpoch, so they change as soon as Initialize updates it. Reads
 * swallow Redis errors and return null, and GetEntries turns an index set back into typed objects.
 */
using ninja.zalronex.lib.Caching;
using ninja.zalronex.lib.Model;
using StackExchange.Redis;
using System.Collections.Generic;
using System.Text.Json;

namespace ninja.zalronex.lib.Services
{
    public class NinjaRedisClient
    {
        /// <summary>
        /// Process-wide values that Initialize overwrites from the cache. Being static, they are
        /// shared and overwritten by every instance in the process.
        /// </summary>
        public static int CurrentEpoch = 105;
        /// <summary>
        /// Initialize sets this to null when the cache has no seed for the epoch, so readers must
        /// handle null.
        /// </summary>
        public static string CurrentRandomSeedHex = "61369aa3e60768781d952548dc02f24e33a10d66f19f8d224ec0b7186bfa426f";
        /// <summary>
        /// Initialize replaces either threshold only when the cached value is above zero, so a
        /// missing key keeps the previous value.
        /// </summary>
        public static int CurrentSolutionThreshold = 43;
        public static int CurrentShurikenThreshold = 36;

        /// <summary>
        /// Computed on each read, so the name follows CurrentEpoch; epoch 106, for example, gives
        /// "solutionProcessStream:106".
        /// </summary>
        public static string solutionProcessStreamName => $"solutionProcessStream:{CurrentEpoch}";
        public static string solutionBroadcastStreamName => $"solutionBroadcastStream:{CurrentEpoch}";
        public static string solutionValidatorGroupName => "solutionValidator";
        public static string solutionBroadcasterGroupName => "solutionBroadcaster";

        private IDatabase _database;
        private System.Timers.Timer _epochTimer;
        /// <summary>
        /// Set while a timer tick is running, so a tick that fires before the previous one ends
        /// returns at once.
        /// </summary>
        private bool epochUpdating = false;


        public NinjaRedisClient(IDatabase db)
        {
            _database = db;

            // System.Timers.Timer raises Elapsed every 30000 ms (30 seconds) on a thread-pool
            // thread.
            _epochTimer = new System.Timers.Timer(30000);
            
            _epochTimer.Elapsed += async (sender, e) =>
            {
                if (this.epochUpdating)
                {
                    return;
                }

                try
                {
                    this.epochUpdating = true;
                    
                    // Throws when the cache has no epoch; the catch below logs it and the next
                    // tick tries again.
                    var epochFromCache = this.GetEpochFromCache();

                    if (epochFromCache != NinjaRedisClient.CurrentEpoch)
                    {
                        // SetEpoch writes the value back and reruns Initialize, which moves the
                        // statics and both stream names to the new epoch.
                        this.SetEpoch(epochFromCache);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("ERROR IN REDIS CLIENT {0}", ex);
                }

                // Cleared after the try/catch, so a failed tick does not block later ones.
                this.epochUpdating = false;
            };
            _epochTimer.Start();

            // Blocks the constructor until the statics and consumer groups are in place; if the
            // epoch key is missing, construction throws.
            this.Initialize().GetAwaiter().GetResult();
        }

        public void SetEpoch(int newEpoch)
        {
            // Add starts the write without awaiting it; Initialize then reads the epoch back from
            // the cache.
            this.Add(CacheKey.CurrentEpoch(), newEpoch);
            this.Initialize().GetAwaiter().GetResult();
        }

        public int GetEpochFromCache()
        {
            // GetInt gives null both for a missing key and for a value that is not an integer.
            var epoch = this.GetInt(CacheKey.CurrentEpoch());

            if (epoch == null)
            {
                throw new Exception("CurrentEpoch not defined in cache");
            }

            return epoch.Value;
        }

        public async Task<bool> Initialize()
        {
            // The epoch is loaded first because every key read below and both stream names depend
            // on it.
            NinjaRedisClient.CurrentEpoch = GetEpochFromCache();
            var solutionThreshold = this.GetInt(CacheKey.CurrentSolutionThreshold(NinjaRedisClient.CurrentEpoch)).GetValueOrDefault();
            if(solutionThreshold > 0)
            {
                NinjaRedisClient.CurrentSolutionThreshold = solutionThreshold;
            }
            var shurikenThreshold = this.GetInt(CacheKey.CurrentShurikenThreshold(NinjaRedisClient.CurrentEpoch)).GetValueOrDefault();
            if (shurikenThreshold > 0)
            {
                NinjaRedisClient.CurrentShurikenThreshold = shurikenThreshold;
            }

            // Unlike the thresholds, a missing or empty seed is not kept from before but replaced
            // with null.
            var randomSeed = this.GetString(CacheKey.CurrentRandomSeed(NinjaRedisClient.CurrentEpoch));

            if (!String.IsNullOrEmpty(randomSeed))
            {
                NinjaRedisClient.CurrentRandomSeedHex = randomSeed;
            }
            else
            {
                NinjaRedisClient.CurrentRandomSeedHex = null;
            }

            // With createStream true, one call creates both the stream key and the group. "0-0"
            // makes the group start from the first entry.
            if (!_database.KeyExists(NinjaRedisClient.solutionProcessStreamName))
            {
                _database.StreamCreateConsumerGroup(NinjaRedisClient.solutionProcessStreamName, NinjaRedisClient.solutionValidatorGroupName, "0-0", true);
            }
            else if (!_database.StreamGroupInfo(NinjaRedisClient.solutionProcessStreamName).Any(x => x.Name == NinjaRedisClient.solutionValidatorGroupName))
            {
                // The stream exists without the group. Checking first avoids the error Redis
                // raises when a group name is already taken.
                _database.StreamCreateConsumerGroup(NinjaRedisClient.solutionProcessStreamName, NinjaRedisClient.solutionValidatorGroupName, "0-0");
            }
            // The same steps for the broadcast stream and its group.
            if (!_database.KeyExists(NinjaRedisClient.solutionBroadcastStreamName))
            {
                _database.StreamCreateConsumerGroup(NinjaRedisClient.solutionBroadcastStreamName, NinjaRedisClient.solutionBroadcasterGroupName, "0-0", true);
            }
            else if (!_database.StreamGroupInfo(NinjaRedisClient.solutionBroadcastStreamName).Any(x => x.Name == NinjaRedisClient.solutionBroadcasterGroupName))
            {
                _database.StreamCreateConsumerGroup(NinjaRedisClient.solutionBroadcastStreamName, NinjaRedisClient.solutionBroadcasterGroupName, "0-0");
            }





            // Nothing above awaits, so the work is finished when the task is returned; any Redis
            // error surfaces as a faulted task.
            return true;
        }

        public void UpdateShuriken(PersistedShuriken shuriken)
        {
           // The key is built from epoch, identity and nonce, so the same nonce from the same
           // identity in the same epoch always maps to one key.
           var shurikenKey = CacheKey.Shuriken(shuriken.Epoch, shuriken.NinjaIdentity, shuriken.Nonce);
            // Overwrites the stored JSON and adds the key to the identity and epoch index sets.
            // Set adds are idempotent, so repeated updates leave one member in each.
            this.Add(shurikenKey, shuriken, new[] { CacheKey.ShurikenIdentityIndex(shuriken.Epoch, shuriken.NinjaIdentity), CacheKey.ShurikenIndex(shuriken.Epoch) }).GetAwaiter().GetResult();
        }
        public void AddShuriken(PersistedShuriken shuriken)
        {
            var shurikenKey = CacheKey.Shuriken(shuriken.Epoch, shuriken.NinjaIdentity, shuriken.Nonce);
            // Setting the key only when it is missing claims the nonce atomically, so concurrent
            // submissions queue it once.
            if (_database.StringSet(shurikenKey, ConvertToString(shuriken), when: When.NotExists))
            {
                // Only the submission that won the claim reaches the validation stream.
                AddShurikenToValidationStream(shuriken);
                // Writes the same JSON again and adds the key to both index sets; without this
                // step, GetEntries over those indexes would not return the shuriken.
                this.Add(shurikenKey, shuriken, new[] { CacheKey.ShurikenIdentityIndex(shuriken.Epoch, shuriken.NinjaIdentity), CacheKey.ShurikenIndex(shuriken.Epoch) }).GetAwaiter().GetResult();
            }
        }

        private void AddShurikenToValidationStream(PersistedShuriken shuriken)
        {
            // Each entry has one field, "shuriken", holding the JSON. The returned task is not
            // awaited, so the method returns before Redis confirms the add.
            _database.StreamAddAsync(NinjaRedisClient.solutionProcessStreamName, new NameValueEntry[] { new NameValueEntry("shuriken", ConvertToString(shuriken)) });
        }
        public void Add(string key, int number)
        {
            // Stores the number as a Redis string without awaiting the write; the double overload
            // below does the same.
            _database.StringSetAsync(key, number);
        }
        public void Add(string key, double number)
        {
            _database.StringSetAsync(key, number);
        }


        public long GetIndexLength(string index)
        {
            // Member count of the set (SCARD); 0 when the key is absent.
            return _database.SetLength(index);
        }

        public List<string> GetKeys(string index)
        {
            var res = new List<string>();

            // SetScan pages through the set with a cursor (SSCAN) instead of one SMEMBERS call;
            // member order is not defined.
            var setList = _database.SetScan(index).ToList();

            foreach (var v in setList)
            {
                res.Add(v.ToString());
            }

            return res;
        }

        public List<T> GetEntries<T>(string index) where T : class
        {
            var keyList = GetKeys(index);
            return GetEntries<T>(keyList);
        }

        public List<T> GetEntries<T>(List<string> keyList) where T : class
        {
            // One MGET covers all keys. The result keeps the order and length of keyList, with
            // null for a missing, empty or unreadable value; keys [a, b] with b absent give [objA,
            // null].
            var values = _database.StringGet(keyList.Select(s => new RedisKey(s)).ToArray()).Select(s =>
            {
                try
                {
                    if (!String.IsNullOrEmpty(s))
                    {
                        return JsonSerializer.Deserialize<T>((string)s);
                    }
                }
                catch
                {

                }
                return null;
            }).ToList();

            return values;
        }

        public async Task Add<T>(string key, T instance, string index = null) where T : class
        {
            // Wraps the single index in an array and hands off to the array overload.
            await Add<T>(key, instance, new[] { index });
        }

        public async Task Add<T>(string key, T instance, string[] indices = null) where T : class
        {
            var res = await AddOrUpdate(key, instance);

            // Index sets are touched only when the write succeeded, so a failed write adds no key
            // to an index.
            if (indices != null && indices.Any() && res)
            {
                foreach (var index in indices)
                {
                    await AddKeyToIndex(index, key);
                }
            }
        }


        private async Task AddKeyToIndex(string index, string key)
        {
            await _database.SetAddAsync(index, key);
        }

        public string ConvertToString<T>(T instance)
        {

            if (instance == null)
            {
                return string.Empty;
            }

            // Any T that int converts to takes this branch, including object, so such values are
            // stored as their ToString text rather than JSON.
            if (typeof(T).IsAssignableFrom(typeof(int)) || typeof(T).IsAssignableFrom(typeof(int?)))
            {
                return instance.ToString();
            }

            if (typeof(T).IsAssignableFrom(typeof(string)))
            {
                return instance.ToString();
            }


            // Every other type is stored as JSON, which Get and GetEntries read back.
            return JsonSerializer.Serialize(instance);
        }

        public async Task<bool> AddOrUpdate<T>(string key, T instance, TimeSpan? expiration = null) where T : class
        {
            try
            {
                // When expiration is null, the key is stored with no time-to-live.
                await _database.StringSetAsync(key, ConvertToString(instance), expiration);
            }
            catch (Exception ex)
            {
                // Any failure becomes false, which stops Add from updating the indexes.
                return false;
            }

            return true;
        }

        public double? GetDouble(string key)
        {
            try
            {
                var value = _database.StringGet(key);

                if (value.HasValue)
                {
                    // Unwraps values stored as JSON strings by removing backslashes and quotes, so
                    // a stored "\"43\"" parses as 43.
                    if (value.ToString().Contains("\""))
                    {
                        value = value.ToString().Replace("\\", "").Replace("\"", "");
                    }
                }


                // double.TryParse uses the current culture. Unparseable text, a missing key or a
                // Redis error all end in null.
                if (value.HasValue && double.TryParse((string)value, out double resDouble))
                {
                    return resDouble;
                }

            }
            catch (Exception ex)
            {
            }

            return null;
        }
        public int? GetInt(string key)
        {
            try
            {
                var value = _database.StringGet(key);

                if (value.HasValue)
                {
                    if (value.ToString().Contains("\""))
                    {
                        value = value.ToString().Replace("\\", "").Replace("\"", "");
                    }
                }
               

                // A missing key, non-integer text or a Redis error all end in null; "42.5", for
                // example, gives null.
                if (value.HasValue && int.TryParse((string)value, out int resInt))
                {
                    return resInt;
                }

            }
            catch (Exception ex)
            {
            }

            return null;
        }

        public string GetString(string key)
        {
            try
            {
                var value = _database.StringGet(key);

               

                // RedisValue converts to a null string when the key is missing.
                return value;
            }
            catch (Exception ex)
            {
            }

            return null;
        }
        public T Get<T>(string key) where T : class
        {
            // No getter is passed, so a miss returns null instead of filling the cache.
            return TryGet<T>(key);
        }

        public T TryGet<T>(
            string key,
            Func<T?> valueGetter = null,
            TimeSpan? expiration = null) where T : class
        {
            string toParse = null;

            try
            {
                // A Redis error is treated as a miss.
                toParse = _database.StringGet(key);
            }
            catch (Exception ex)
            {
            }

            if (String.IsNullOrEmpty(toParse))
            {
                if (valueGetter == null)
                {
                    return default(T);
                }
                // Cache-aside: on a miss, the getter supplies the value, which is stored and then
                // returned.
                var data = valueGetter();

                if (data != null)
                {
                    // Not awaited, so the value is returned before the write finishes, and a
                    // failed write goes unnoticed.
                    AddOrUpdate(key, data, expiration);
                }

                return data;
            }
            else
            {
                // Outside the try, so text that is not valid JSON for T throws to the caller.
                return JsonSerializer.Deserialize<T>(toParse);
            }


        }

        public void Remove(string key)
        {
            // Index sets that list the key are left as they are, so GetEntries returns null in its
            // place.
            _database.KeyDelete(key);
        }
    }
}
