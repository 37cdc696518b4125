/*
 * Checks the wire primitives: ModifiedUtf8 string encoding, WireReader and WireWriter string
 * framing with its length limit, and pose tags.
 */
using AdventureMMO.Protocol;

namespace AdventureMMO.Tests.Protocol;

public class WireTests
{
    /// <summary>
    /// Follows modified UTF-8: the null char takes two bytes, and a character outside the basic
    /// plane is written as two three-byte surrogates rather than one four-byte sequence.
    /// </summary>
    [Theory]
    [InlineData("A", "41")]
    [InlineData("\0", "C080")]
    [InlineData("\u0080\u07FF", "C280DFBF")]
    [InlineData("\u0800\u20AC", "E0A080E282AC")]
    [InlineData("\U0001F600", "EDA0BDEDB880")]
    public void Modified_utf8_both_ways(string s, string hex)
    {
        Assert.Equal(hex, Convert.ToHexString(ModifiedUtf8.Encode(s)));
        var b = Convert.FromHexString(hex);
        Assert.Equal(s, ModifiedUtf8.Decode(b, 0, b.Length));
    }

    /// <summary>
    /// Each input is a two-byte length followed by bytes that either run short of it or form no
    /// valid sequence; String throws ProtocolException.
    /// </summary>
    [Theory]
    [InlineData("0001C3A9")]
    [InlineData("0002E282AC")]
    [InlineData("000180")]
    [InlineData("0001BF")]
    [InlineData("0001F0")]
    [InlineData("0001FF")]
    [InlineData("0005414141")]
    public void A_truncated_or_bad_string_is_refused(string hex) =>
        Assert.Throws<ProtocolException>(() => new WireReader(Convert.FromHexString(hex)).String());

    [Theory]
    [InlineData(Pose.Butcher, "butcher")]
    [InlineData(Pose.Pick, "pick")]
    [InlineData(Pose.Craft, "craft")]
    public void Each_working_pose_has_its_own_tag(Pose pose, string tag) => Assert.Equal(tag, pose.Tag());

    /// <summary>
    /// The limit counts characters, not bytes: 256 é characters take 512 bytes and pass, while 257
    /// are refused by both writer and reader. The hand-built buffer is a big-endian two-byte byte
    /// count followed by C3 A9 per character, and when accepted the writer's output must match it
    /// byte for byte.
    /// </summary>
    [Theory, InlineData(256, false), InlineData(257, true)]
    public void Strings_over_256_chars_are_refused_both_ways(int n, bool refused)
    {
        var s = new string('\u00E9', n);
        var w = new WireWriter();
        var write = Record.Exception(() => w.String(s));
        var b = new byte[2 + 2 * n];
        b[0] = (byte)(2 * n >> 8);
        b[1] = (byte)(2 * n);
        for (int i = 2; i < b.Length; i += 2) (b[i], b[i + 1]) = (0xC3, 0xA9);
        var r = new WireReader(b);
        var read = Record.Exception(() => Assert.Equal(s, r.String()));
        var t = refused ? typeof(ProtocolException) : null;
        Assert.Equal(t, write?.GetType());
        Assert.Equal(t, read?.GetType());
        if (!refused) Assert.Equal(b, w.ToArray());
    }
}
