/*
 * One locally found shuriken, stored as 64 bytes with its creation time and a saved flag.
 */
namespace ninja.zalronex.lib.Model
{
    public class LocalShurikenState
    {
        public DateTime Created { get; set; } = DateTime.UtcNow;
        

        public LocalShurikenState()
        {
            
        }
        public LocalShurikenState(byte[] hash)
        {
            Data = hash;
        }

        public byte[] Data { get; set; }
        public bool Saved { get; set; }

        public byte[] GetNonce()
        {
            // Data must be exactly 64 bytes: bytes 0–31 are the public key and bytes 32–63 the
            // nonce. Any other length throws.
            if (Data.Length != 64)
            {
                throw new Exception("Invalid Data Length");
            }
            return Data.Skip(32).ToArray();
        }
        public byte[] GetPublicKey()
        {
            if (Data.Length != 64)
            {
                throw new Exception("Invalid Data Length");
            }
            return Data.Take(32).ToArray();
        }
    }
}
