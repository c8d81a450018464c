/*
 * Pool-wide and per-client counters for one epoch, including shuriken counts, ninja count and
 * hashrate.
 */
namespace ninja.zalronex.lib.Model
{
    public class PoolStats
    {
        public int Epoch { get; set; }
        public long TotalShurikenCount { get; set; }
        public long SolutionsCount { get; set; }
        public double TotalHashrate { get; set; }
    }

    public class ClientStats
    {
        public int Epoch { get; set; }
        public long MyShurikenCount { get; set; }
        public long MyNinjaCount { get; set; }
        public double MyHashrate { get; set; }
    }
}
