using System.Text.RegularExpressions;

namespace AdventureMMO.Net;

/// <summary>A server's network address: its host name or IP, and its TCP port.</summary>
/// <param name="Host">The server's host name or IP: what <c>Connection</c> passes to <c>Socket.Connect</c>.</param>
public sealed partial record ServerAddress(string Host, int Port)
{
    /// <summary>The TCP port a server listens on unless configured otherwise.</summary>
    public const int DefaultPort = 7777;

    /// <summary>The website of a server run locally for development (plain HTTP on a loopback address).</summary>
    public const string LocalWebsite = "http://localhost:8080";

    public static readonly ServerAddress Local = new("localhost", DefaultPort);

    /// <summary>
    /// The pattern allows no path, query or user info, and \z rejects a trailing newline that $
    /// would accept.
    /// </summary>
    [GeneratedRegex(@"^https?://[A-Za-z0-9.-]+(:\d{1,5})?\z")]
    private static partial Regex WebsitePattern();

    /// <summary>Parses <c>"host"</c> or <c>"host:port"</c>; without a port, <see cref="DefaultPort"/> is used.</summary>
    public static ServerAddress Parse(string address)
    {
        // LastIndexOf splits at the final colon, so any earlier colons stay in the host part.
        int colon = address.LastIndexOf(':');
        if (colon < 0) return new ServerAddress(RequireHost(address), DefaultPort);
        // A trailing colon with nothing after it, or a port outside 1..65535, throws an exception.
        // It never falls back to DefaultPort.
        if (!(int.TryParse(address[(colon + 1)..], out int port) && port is >= 1 and <= 65535))
            throw new ArgumentException("Not a port number in " + address);
        return new ServerAddress(RequireHost(address[..colon]), port);
    }

    /// <summary>Checks and normalizes a website address (http(s)://host[:port]), trimmed and without a trailing slash.</summary>
    public static string Website(string address)
    {
        string normalized = address.Trim().TrimEnd('/');
        if (!WebsitePattern().IsMatch(normalized))
            throw new ArgumentException("Not a website address (http(s)://host[:port]): " + address);
        return normalized;
    }

    private static string RequireHost(string host) => string.IsNullOrWhiteSpace(host) ? throw new ArgumentException("No server name") : host;

    public override string ToString() => Host + ":" + Port;
}
