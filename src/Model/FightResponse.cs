/*
 * Response with an id, the epoch and a miner hash.
 */
namespace ninja.zalronex.lib.Model
{
    public class FightResponse
    {
        
        public string? Id { get; set; }
        public int Epoch { get; set; }
        public string? MinerHash { get; set; }
    }
}
