/*
 * Connection string and database name for a MongoDB store, defaulting to "ninja".
 */
namespace ninja.zalronex.lib.Data
{
    public class MongoDbSettings
    {
        public string ConnectionString { get; set; }
        public string Database { get; set; } = "ninja";
    }
}
