/*
 * Loads a Tiled map (.tmx) and the tilesets (.tsx) it names into tile layers, tile kinds and a
 * collision grid. Load parses the map and computes its checksum first. It then loads each tileset
 * with its firstgid and reads each CSV layer. Last, it marks as blocked every cell whose tile in
 * any layer is blocked, looking kinds up through KindOf and Resolve. MapChecksum is static, so a
 * copy of the map can be compared with another without loading it.
 */
using System.Xml.Linq;

namespace AdventureMMO.Map;

// A map's tilesets (.tsx) are separate files, so every reader is a function from a path to
// its text: the file reader is one of them, a test can pass a dictionary.
public sealed class TileKind
{
    public int Id { get; init; }
    public string Type { get; init; } = ""; // tsx type
    public Dictionary<string, string> Properties { get; init; } = new();
    public List<(int Tile, int Duration)> Animation { get; init; } = []; // in the tileset's tile ids
    /// <summary>
    /// Only the exact text "true" blocks; "True" or "1" leave the tile walkable.
    /// </summary>
    public bool Blocked =>
        Properties.TryGetValue("blocked", out var value) && value == "true";
    public string? Property(string name) => Properties.TryGetValue(name, out var value) ? value : null;
}

public sealed class Tileset
{
    public int FirstGid { get; init; }
    public int TileWidth { get; init; }
    public int TileHeight { get; init; }
    public int Columns { get; init; }
    public int TileCount { get; init; }
    public string ImagePath { get; init; } = ""; // map-relative
    public Dictionary<int, TileKind> Kinds { get; init; } = new(); // keyed by local tile id; absent = defaults
}

public sealed class TiledMap
{
    public int Width { get; private init; }
    public int Height { get; private init; }
    public int TileSize { get; private init; }
    public List<Tileset> Tilesets { get; } = [];
    public List<(string name, int[] data)> Layers { get; } = [];
    /// <summary>
    /// Indexed y * Width + x like each layer's data; it stays empty until the end of Load.
    /// </summary>
    bool[] blocked = []; // collision, union of every layer's blocked tiles
    public string Checksum { get; private init; } = ""; // hash over the map and its tilesets

    public static TiledMap Load(Func<string, string> readFile, string mapName)
    {
        var tmxPath = "maps/" + mapName + ".tmx";
        var tmxText = readFile(tmxPath);
        var doc = XDocument.Parse(tmxText);
        var map = doc.Root!;
        var result = new TiledMap
        {
            Width = (int)map.Attribute("width")!,
            Height = (int)map.Attribute("height")!,
            TileSize = (int)map.Attribute("tilewidth")!,
            Checksum = MapChecksum(tmxText, source => readFile(Join("maps", source))),
        };
        foreach (var ts in map.Elements("tileset"))
        {
            var source = (string)ts.Attribute("source")!;
            var tsxPath = Join("maps", source);
            // Tilesets are kept in document order, and Resolve relies on their firstgids ascending
            // in that order.
            result.Tilesets.Add(LoadTileset((int)ts.Attribute("firstgid")!, tsxPath, readFile(tsxPath)));
        }
        foreach (var layer in map.Elements("layer"))
        {
            // Flipped/rotated cells carry flag bits in the top nibble; mask them off.
            var text = layer.Element("data")!.Value;
            // Parsed as uint because a cell with its top bit set exceeds int range: 2147483653
            // (0x80000005) masks down to gid 5.
            var data = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s => (int)(uint.Parse(s) & 0x0fffffff)).ToArray();
            // Every layer must have exactly Width * Height cells, so cell i lines up with
            // blocked[i].
            if (data.Length != result.Width * result.Height)
                throw new InvalidDataException($"Layer {(string)layer.Attribute("name")!} has {data.Length} tiles");
            result.Layers.Add(((string)layer.Attribute("name")!, data));
        }
        result.blocked = new bool[result.Width * result.Height];
        // Blocking is a union: a walkable tile on an upper layer does not clear a blocked tile
        // beneath it.
        foreach (var layer in result.Layers)
            for (int i = 0; i < layer.data.Length; i++)
                if (result.KindOf(layer.data[i])?.Blocked == true)
                    result.blocked[i] = true;
        return result;
    }

    // TMX and TSX paths are both map-relative ("../tiles/OW.tsx" from maps/).
    public static string Join(string dir, string relative)
    {
        // Empty segments are dropped, and a ".." with nothing left to remove is ignored:
        // Join("maps", "../tiles/OW.tsx") gives "tiles/OW.tsx", and Join("maps", "../../x") gives
        // "x".
        var parts = new List<string>(dir.Split('/', StringSplitOptions.RemoveEmptyEntries));
        foreach (var part in relative.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (part != ".") parts.Add(part);
        }
        return string.Join('/', parts);
    }

    static Tileset LoadTileset(int firstGid, string tsxPath, string tsxText)
    {
        var doc = XDocument.Parse(tsxText);
        var root = doc.Root!;
        var image = root.Element("image")!;
        var kinds = new Dictionary<int, TileKind>();
        foreach (var tile in root.Elements("tile"))
        {
            // A property's value comes from its value attribute, else from the element's text; a
            // repeated name makes ToDictionary throw.
            var props = tile.Element("properties")?.Elements("property")
                .ToDictionary(p => (string)p.Attribute("name")!, p => (string)p.Attribute("value") ?? p.Value)
                ?? new Dictionary<string, string>();
            var anim = tile.Element("animation")?.Elements("frame")
                .Select(f => ((int)f.Attribute("tileid")!, (int)f.Attribute("duration")!)).ToList()
                ?? [];
            // If a tile id repeats, the later entry replaces the earlier one.
            int id = (int)tile.Attribute("id")!;
            kinds[id] = new TileKind
            {
                Id = id,
                Type = (string?)tile.Attribute("type") ?? "",
                Properties = props,
                Animation = anim,
            };
        }
        return new Tileset
        {
            FirstGid = firstGid,
            TileWidth = (int)root.Attribute("tilewidth")!,
            TileHeight = (int)root.Attribute("tileheight")!,
            Columns = (int)root.Attribute("columns")!,
            TileCount = (int)root.Attribute("tilecount")!,
            ImagePath = Join(tsxPath[..Math.Max(0, tsxPath.LastIndexOf('/'))], (string)image.Attribute("source")!),
            Kinds = kinds,
        };
    }

    public (Tileset tileset, int id)? Resolve(int gid)
    {
        // Gid 0 is an empty cell.
        if (gid <= 0) return null;
        // The last tileset whose FirstGid is not above gid wins: with firstgids 1 and 257, gid 300
        // becomes tile 43 of the second.
        for (int i = Tilesets.Count - 1; i >= 0; i--)
            if (gid >= Tilesets[i].FirstGid) return (Tilesets[i], gid - Tilesets[i].FirstGid);
        return null;
    }

    /// <summary>
    /// A tile with no tsx entry has no kind, so it does not count as blocked.
    /// </summary>
    public TileKind? KindOf(int gid) =>
        Resolve(gid) is var resolved && resolved.HasValue && resolved.Value.tileset.Kinds.TryGetValue(resolved.Value.id, out var kind) ? kind : null;

    // In bounds and not blocked.
    public bool IsWalkable(int x, int y) =>
        x >= 0 && y >= 0 && x < Width && y < Height && !blocked[y * Width + x];

    // Hashes the tmx and every tileset it references, each under the source it is
    // referenced by.
    public static string MapChecksum(string tmx, Func<string, string> readTileset)
    {
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        hash.AppendData(System.Text.Encoding.UTF8.GetBytes(Normalise(tmx)));
        // Sources are read from the raw tmx text in document order, so reordering the tileset
        // elements changes the hash.
        var sources = System.Text.RegularExpressions.Regex.Matches(tmx, "<tileset\\b[^>]*\\bsource=\"([^\"]+)\"");
        foreach (System.Text.RegularExpressions.Match source in sources)
        {
            // The key is passed as written, so each reader resolves it itself: Load joins it onto
            // "maps", and MapCheck resolves it against the tmx path.
            var key = source.Groups[1].Value; // as written, on both ends
            // The zero bytes around each key keep the bytes of one source name and the contents
            // that follow it apart in the hash.
            hash.AppendData([0]);
            hash.AppendData(System.Text.Encoding.UTF8.GetBytes(key));
            hash.AppendData([0]);
            hash.AppendData(System.Text.Encoding.UTF8.GetBytes(Normalise(readTileset(key))));
        }
        // The result is lowercase hex of a SHA-256 hash, 64 characters long.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();

        // Line endings may differ between two copies of the same files.
        static string Normalise(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');
    }
}
