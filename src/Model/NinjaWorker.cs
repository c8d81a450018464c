/*
 * One worker build for an OS and type. ToString joins the fields with " | " for display.
 */
namespace ninja.zalronex.lib.Model
{
    public class NinjaWorker
    {
        public string? Os { get; set; }
        public string? Hash { get; set; }

        public string? DownloadUrl { get;set; }

        public string? Version { get; set; }

        public string? Type {get; set; }

        public override string ToString()
        {
            return $"{Os} | {Type} | {Version} | {Hash} | {DownloadUrl}";
        }
        
    }
}
