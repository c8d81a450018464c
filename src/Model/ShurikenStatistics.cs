/*
 * A list of local shuriken states, starting empty rather than null.
 */
namespace ninja.zalronex.lib.Model
{
    public class ShurikenStatistics
    {
        public List<LocalShurikenState> Shurikens { get; set; } = new List<LocalShurikenState>();
    }
}
