/*
 * Request body carrying a miner's hashrate and its type, which defaults to "AVX2".
 */
namespace ninja.zalronex.lib.Model
{
    public class FightRequest
    {
        public double Hashrate { get; set; }
        public string MinerType { get; set; } = "AVX2";
    }
}
