/*
 * Checks that FrameBuffer rebuilds the length-prefixed frames made by Connection.Frame however the
 * bytes arrive, and that it rejects bad length prefixes.
 */
using AdventureMMO.Net;
using AdventureMMO.Protocol;

namespace AdventureMMO.Tests.Net;

public class FrameBufferTests
{
    /// <summary>
    /// The stream is cut at several points, including inside the first 4-byte length prefix;
    /// messages come out only once complete, and in order.
    /// </summary>
    [Theory, InlineData(2), InlineData(7), InlineData(13), InlineData(15)]
    public void Frames_split_across_two_adds_come_out_whole_and_in_order(int cut)
    {
        IMessage[] sent = [new Ping(1), new ChatSend("hello", false)];
        var s = sent.SelectMany(Connection.Frame).ToArray();
        var b = new FrameBuffer();
        b.Add(s, cut);
        var got = b.Messages().ToList();
        b.Add(s[cut..], s.Length - cut);
        got.AddRange(b.Messages());
        Assert.Equal(sent, got);
    }

    /// <summary>
    /// The four bytes are a big-endian length: zero, any value with the top bit set, and 0x100001,
    /// one over 1 MiB, throw ProtocolException, while exactly 1 MiB is accepted and waits for its
    /// body.
    /// </summary>
    [Theory]
    [InlineData("00000000", true)]
    [InlineData("FFFFFFFF", true)]
    [InlineData("80000000", true)]
    [InlineData("00100001", true)]
    [InlineData("00100000", false)]
    public void Frame_lengths_of_zero_negative_or_over_1_MiB_are_refused(string hex, bool refused)
    {
        var b = new FrameBuffer();
        b.Add(Convert.FromHexString(hex), 4);
        var e = Record.Exception(() => b.Messages());
        Assert.Equal(refused ? typeof(ProtocolException) : null, e?.GetType());
    }
}
