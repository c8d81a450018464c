/*
 * Stored form of a shuriken. Its epoch, identity and nonce make up its cache key, and the flags
 * start false.
 */
namespace ninja.zalronex.lib.Model
{
    public class PersistedShuriken
    {
        public int Epoch { get; set; }
        public string? NinjaIdentity { get; set; }
        public bool IsValidated { get; set; } = false;
        public bool IsSolution { get; set; } = false;
        public byte[] Nonce { get; set; }
        public byte[] PublicKey { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    }
}
