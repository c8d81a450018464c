/*
 * A submitted shuriken. Its first 32 bytes are read as the nonce and the rest as the public key,
 * with no length check.
 */
namespace ninja.zalronex.lib.Model
{
    public class ShurikenRequest
    {
        public ShurikenRequest()
        {

        }

        public ShurikenRequest(byte[] shuriken)
        {
            Shuriken = shuriken;
        }
        public byte[] Shuriken { get; set; }

        public byte[] GetNonce()
        {
            return Shuriken.Take(32).ToArray();
        }
        public byte[] GetPublicKey()
        {
            return Shuriken.Skip(32).ToArray();
        }
    }
}
