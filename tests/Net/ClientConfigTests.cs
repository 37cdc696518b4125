/*
 * Checks how ClientConfig.Load builds the client's settings from an optional properties text, an
 * optional bundled certificate and a fallback certificate reader, and how ServerAddress parses
 * server and website values. A properties text marks a release build, whose reader must not be
 * called; without one the development defaults apply.
 */
using AdventureMMO.Net;

namespace AdventureMMO.Tests.Net;

public class ClientConfigTests
{
    /// <summary>
    /// Only the PEM header matters to these tests; the body is cut short.
    /// </summary>
    const string Pem = "-----BEGIN CERTIFICATE-----\nMII";

    static ClientConfig Release(string props) =>
        ClientConfig.Load(props, Pem, () => throw new Exception("read in a release build"));

    [Fact]
    public void Release_properties_name_the_server_website_and_distribution()
    {
        // Comment and blank lines are skipped, keys and values are trimmed, a line with no = is
        // ignored, and the website's trailing slash is dropped before /download is appended.
        var c = Release("# server=a\n\n# server=b\r\n server = play.example:7000 \nwebsite=https://example.org/\ndistribution=steam\nbare\n");
        Assert.Equal(new ServerAddress("play.example", 7000), c.Server);
        Assert.Equal(("https://example.org", "https://example.org/download", Pem, true), (c.Website, c.DownloadPage, c.CertificatePem, c.IsRelease));
        Assert.Equal(Distribution.Steam, c.Distribution);
        Assert.Equal("A new version of AdventureMMO is out. Update it in Steam to keep playing.", c.OutdatedText);
    }

    /// <summary>
    /// The value after the first = must be exactly direct or steam; anything else throws
    /// InvalidOperationException whose message quotes the value, which line[13..] cuts out after
    /// the 13-character distribution= key.
    /// </summary>
    [Theory]
    [InlineData("distribution=direct", Distribution.Direct)]
    [InlineData("distribution=Steam", null)]
    [InlineData("distribution=steam=1", null)]
    public void Distribution_is_direct_steam_or_refused(string line, Distribution? d)
    {
        var e = Record.Exception(() => Assert.Equal(d, Release("server=h\nwebsite=http://h\n" + line).Distribution));
        Assert.Equal(d == null ? typeof(InvalidOperationException) : null, e?.GetType());
        if (d == null) Assert.Contains($"'{line[13..]}'", e!.Message);
    }

    [Fact]
    public void A_direct_build_sends_players_to_the_website()
    {
        var c = Release("server=h\nwebsite=http://h:8080");
        Assert.Equal("A new version of AdventureMMO is out. Get it from the website to keep playing.", c.OutdatedText);
        Assert.Equal("http://h:8080/download", c.DownloadPage);
    }

    /// <summary>
    /// With properties present, a null certificate or one lacking the BEGIN CERTIFICATE header
    /// throws, even though the reader could supply one.
    /// </summary>
    [Theory, InlineData(null), InlineData("MIIBkTCB+wIJ")]
    public void A_release_certificate_without_the_pem_header_is_refused(string? pem) =>
        Assert.Throws<InvalidOperationException>(() => ClientConfig.Load("server=h\nwebsite=http://h", pem, () => Pem));

    [Fact]
    public void Development_uses_the_local_server_and_its_certificate()
    {
        // Without properties the local server and localhost website are used with the reader's
        // certificate, and a null from the reader throws even when a PEM is passed.
        Assert.Equal(new ClientConfig(ServerAddress.Local, "http://localhost:8080", "dev", false), ClientConfig.Load(null, null, () => "dev"));
        Assert.Throws<InvalidOperationException>(() => ClientConfig.Load(null, Pem, () => null));
    }

    /// <summary>
    /// A missing port becomes 7777, IPv6 hosts keep their brackets, ports must lie in 1 to 65535,
    /// and an empty host or port throws ArgumentException.
    /// </summary>
    [Theory]
    [InlineData("play.example", "play.example:7777")]
    [InlineData("play.example:80", "play.example:80")]
    [InlineData("[::1]:65535", "[::1]:65535")]
    [InlineData("h:", null)]
    [InlineData("h:0", null)]
    [InlineData("h:65536", null)]
    [InlineData("h:x", null)]
    [InlineData(":80", null)]
    [InlineData(" ", null)]
    public void Parse_reads_host_and_port(string a, string? want)
    {
        var e = Record.Exception(() => Assert.Equal(want, ServerAddress.Parse(a).ToString()));
        Assert.Equal(want == null ? typeof(ArgumentException) : null, e?.GetType());
    }

    /// <summary>
    /// Only http and https with a host are accepted; surrounding spaces and a lone trailing slash
    /// are removed, and any other path throws.
    /// </summary>
    [Theory]
    [InlineData("https://example.org", "https://example.org")]
    [InlineData(" http://example.org:8080/ ", "http://example.org:8080")]
    [InlineData("https://example.org/path", null)]
    [InlineData("example.org", null)]
    [InlineData("ftp://example.org", null)]
    [InlineData("https://", null)]
    [InlineData("", null)]
    public void Website_is_trimmed_and_refuses_a_path(string a, string? want)
    {
        var e = Record.Exception(() => Assert.Equal(want, ServerAddress.Website(a)));
        Assert.Equal(want == null ? typeof(ArgumentException) : null, e?.GetType());
    }
}
