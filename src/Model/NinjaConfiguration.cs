/*
 * Per-epoch pool settings: seed, both thresholds, revenue and the worker builds on offer.
 */
namespace ninja.zalronex.lib.Model
{
    public class NinjaConfiguration
    {
        public int Epoch { get; set; }
        public string? MiningRandomSeed { get; set; }
        public int MiningThreshold { get; set; }
        public int MiningShurikenThreshold { get; set; }
        public DateTime? UserShurikensPersisted { get; set; }
        public long TotalPoolRevenue { get;set; }
        public List<NinjaWorker>? Workers { get; set; }
    }
}
