/*
 * A version, download URL, hash and type, all optional.
 */
namespace ninja.zalronex.lib.Model
{
    public class NinjaResponse
    {
        public string? Version { get; set; }
        public string? DownloadUrl { get; set; }
        public string? Hash { get; set; }
        public string? Type { get; set; }
    }
}
