/*
 * Both types split 64 bytes into 32-byte halves, in opposite order: LocalShurikenState puts the
 * public key first, ShurikenRequest the nonce. With 63 bytes, both LocalShurikenState getters
 * throw.
 */
using ninja.zalronex.lib.Model;

namespace ninja.zalronex.lib.Tests;

public class ModelTests
{
    static readonly byte[] Bytes = Enumerable.Range(0, 64).Select(b => (byte)b).ToArray();

    [Fact]
    public void ShurikenBytesSplitInHalves()
    {
        var state = new LocalShurikenState(Bytes);
        Assert.Equal(Bytes[..32], state.GetPublicKey());
        Assert.Equal(Bytes[32..], state.GetNonce());
        Assert.Throws<Exception>(() => new LocalShurikenState(Bytes[1..]).GetNonce());
        Assert.Throws<Exception>(() => new LocalShurikenState(Bytes[1..]).GetPublicKey());

        var request = new ShurikenRequest(Bytes);
        Assert.Equal(Bytes[..32], request.GetNonce());
        Assert.Equal(Bytes[32..], request.GetPublicKey());
    }
}
