using System.Text.RegularExpressions;

namespace AdventureMMO.Map;

// Decides whether the map we have on disk is the one the server is running, before
// we connect. The check is a hash of the map and every tileset it references, so a
// change to any of those files shows.
public sealed partial class MapCheck(Func<string, string?> readFile)
{
    /// <summary>
    /// \z rather than $ so a trailing newline can't slip through; lowercase, digits and underscore
    /// only, so the name can't carry '/', '.' or '..' into the path.
    /// </summary>
    [GeneratedRegex("^[a-z0-9_]{1,64}\\z")]
    private static partial Regex MapName();

    public static bool IsValidMapName(string name) => MapName().IsMatch(name);

    // Why we can't play, or null if the map is right. The map name comes from the
    // server, so reject anything that isn't a map name first - it becomes a path.
    public string? Problem(string mapName, string serverChecksum)
    {
        if (!IsValidMapName(mapName)) return "The server sent an invalid map name";
        // An empty checksum from the server skips the rest of the check, and every valid map name
        // is then accepted.
        if (serverChecksum.Length == 0) return null;

        var tmxPath = "maps/" + mapName + ".tmx";
        var tmx = readFile(tmxPath);
        if (tmx is null) return "This client doesn't have the map '" + mapName + "'. Please update the game.";

        string? missing = null;
        // A missing tileset hashes as empty text so the walk can finish; only the first missing
        // path is kept for the message.
        var mine = TiledMap.MapChecksum(tmx, source =>
        {
            var path = Resolve(tmxPath, source);
            var text = readFile(path);
            if (text is null) { missing ??= path; return ""; }
            return text;
        });
        if (missing is not null) return "This client is missing " + missing + ". Please update the game.";

        // A plain string comparison, so both ends must produce the same lowercase hex.
        return mine == serverChecksum ? null : "Your copy of the map '" + mapName + "' differs from the server's. Please update the game.";
    }

    public static string Resolve(string tmxPath, string source)
    {
        // The start is the tmx's directory: "maps/x.tmx" gives ["maps"], so "../tiles/a.tsx"
        // resolves to "tiles/a.tsx". A '..' at the root is dropped, so a path can't climb above
        // it.
        var segments = tmxPath.Split('/')[..^1].ToList();
        foreach (var part in source.Replace('\\', '/').Split('/'))
        {
            if (part == "..") { if (segments.Count > 0) segments.RemoveAt(segments.Count - 1); }
            else if (part != "." && part.Length > 0) segments.Add(part);
        }
        return string.Join('/', segments);
    }
}
