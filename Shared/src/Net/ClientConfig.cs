namespace AdventureMMO.Net;

// The server to connect to and the website to send players to for a new version.
// `server=` in the properties is the game server's address; the website is `website=`.
public sealed record ClientConfig(
    ServerAddress Server, string Website, string CertificatePem, bool IsRelease,
    Distribution Distribution = Distribution.Direct)
{
    /// <summary>
    /// The website value comes from ServerAddress.Website; no trailing slash is removed here, so
    /// one ending in "/" gives a double slash.
    /// </summary>
    public string DownloadPage => Website + "/download";

    /// <summary>
    /// Only the "steam" distribution points players at Steam; every other build, including
    /// development, points at the website.
    /// </summary>
    public string OutdatedText => Distribution == Distribution.Steam
        ? "A new version of AdventureMMO is out. Update it in Steam to keep playing."
        : "A new version of AdventureMMO is out. Get it from the website to keep playing.";

    public static ClientConfig Load(
        string? releaseProperties, string? releaseCertificate, Func<string?> developmentCertificate)
    {
        // Without release properties this is a development build: it talks to the local
        // server, using the certificate that server generated.
        if (releaseProperties is null)
        {
            // The development certificate is read only when there are no release properties, so a
            // release build never calls this function.
            var developmentPem = developmentCertificate()
                ?? throw new InvalidOperationException("No development certificate: run ./gradlew :server:devCertificate");
            return new ClientConfig(ServerAddress.Local, ServerAddress.LocalWebsite, developmentPem, IsRelease: false);
        }

        // Blank lines and lines starting with '#' are skipped, and only the first '=' splits, so a
        // value may contain '='. A line without '=' is dropped, and a key that appears twice
        // throws from ToDictionary.
        var kv = releaseProperties.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('#'))
            .Select(line => line.Split('=', 2))
            .Where(kv => kv.Length == 2)
            .ToDictionary(kv => kv[0].Trim(), kv => kv[1].Trim());

        // This checks only the PEM header; the rest of the text is passed on unchecked.
        if (releaseCertificate is null || !releaseCertificate.StartsWith("-----BEGIN CERTIFICATE-----"))
        {
            throw new InvalidOperationException("This build is missing the server's certificate. Please update the game.");
        }

        // A missing key reaches the parser as an empty string, so whatever the parser does with ""
        // decides how a missing server line fails.
        var server = ServerAddress.Parse(kv.GetValueOrDefault("server", ""));
        var website = ServerAddress.Website(kv.GetValueOrDefault("website", ""));
        // Only lowercase "direct" and "steam" are accepted; a missing key counts as direct.
        var distribution = kv.GetValueOrDefault("distribution", "direct") switch
        {
            "direct" => Distribution.Direct,
            "steam" => Distribution.Steam,
            var unknown => throw new InvalidOperationException("This build has an unknown distribution '" + unknown + "'. Please update the game."),
        };
        return new ClientConfig(server, website, releaseCertificate, IsRelease: true, distribution);
    }
}
