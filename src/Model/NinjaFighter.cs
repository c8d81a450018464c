/*
 * A connected miner, including the hashrate that RedisService sums for fighters active within five
 * minutes.
 */
namespace ninja.zalronex.lib.Model
{
    public class NinjaFighter
    {
        public string? Version { get; set; }
        public double Hashrate { get; set; }
        public string? Id { get; set; }
        public string? Name { get; set; }
        public DateTime LastActiveDate { get; set; } = DateTime.UtcNow;
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    }
}
