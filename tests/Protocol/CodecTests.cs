using AdventureMMO.Protocol;

namespace AdventureMMO.Tests.Protocol;

public class CodecTests
{
    [Fact]
    public void A_message_comes_back_equal_through_encode_and_decode()
    {
        var sent = new EnterWorld("meadow", 3, 4, "abc", 42, "Ana");

        Assert.Equal(sent, Codec.Decode(Codec.Encode(sent)));
    }
}
