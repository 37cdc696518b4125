/*
 * Checks map loading and the map check: TiledMap.Load reads a .tmx and its .tsx tilesets through a
 * path-to-text function, and MapCheck compares a map name and checksum against the files this
 * client holds. Files builds a 2x2 map over two tilesets that differ only in the tile type, so
 * each test can edit, remove or re-end lines in them.
 */
using AdventureMMO.Map;

namespace AdventureMMO.Tests.Map;

public class TiledMapTests
{
    /// <summary>
    /// Four tiles in two columns; tile 1 is typed and marked blocked.
    /// </summary>
    const string Tsx = """<tileset tilewidth="16" tileheight="16" tilecount="4" columns="2"><image source="t.png"/><tile id="1" type="deep_water"><properties><property name="blocked" value="true"/></properties></tile></tileset>""";

    /// <summary>
    /// The first tileset starts at gid 1 and the second at 5; the default layer holds 2147483650,
    /// which is 2^31 + 2, a flip bit over gid 2.
    /// </summary>
    static Dictionary<string, string> Files(string data = "1,2147483650,5,0") => new()
    {
        ["maps/m.tmx"] = """<map width="2" height="2" tilewidth="16">""" + "\n" + $"""<tileset firstgid="1" source="../tiles/a.tsx"/><tileset firstgid="5" source="../tiles/b.tsx"/><layer name="ground"><data>{data}</data></layer></map>""",
        ["tiles/a.tsx"] = Tsx,
        ["tiles/b.tsx"] = Tsx.Replace("deep_water", "grass"),
    };

    [Fact]
    public void Load_masks_flip_bits_and_resolves_by_firstgid()
    {
        var map = TiledMap.Load(p => Files()[p], "m");

        // Masking the flip bit leaves 2, and the empty cell stays 0.
        Assert.Equal([1, 2, 5, 0], map.Layers[0].data);
        // The image path is resolved against the tileset's own folder, not the map's.
        Assert.Equal("tiles/t.png", map.Tilesets[1].ImagePath);
        Assert.Equal("deep_water", map.KindOf(2)!.Type);
        // Cell (1,0) holds gid 2, local tile 1 of a.tsx, which is blocked; (0,0) holds tile 0 and
        // is walkable; (2,0) lies outside the 2-wide map.
        Assert.False(map.IsWalkable(1, 0));
        Assert.True(map.IsWalkable(0, 0));
        Assert.False(map.IsWalkable(2, 0));
        // A gid resolves to the tileset with the largest firstgid not above it, the local id being
        // the difference: 5 gives b.tsx tile 0, 4 gives a.tsx tile 3, 9 still maps to b.tsx tile 4
        // past its tile count, and gid 0 is no tile.
        Assert.Equal((map.Tilesets[1], 0), map.Resolve(5));
        Assert.Equal((map.Tilesets[0], 3), map.Resolve(4));
        Assert.Equal((map.Tilesets[1], 4), map.Resolve(9));
        Assert.Null(map.Resolve(0));
    }

    /// <summary>
    /// A 2x2 layer needs exactly four values; three or five throw InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData("1,2,3")]
    [InlineData("1,2,3,4,5")]
    public void Load_refuses_a_layer_of_the_wrong_size(string data) =>
        Assert.Throws<InvalidDataException>(() => TiledMap.Load(p => Files(data)[p], "m"));

    /// <summary>
    /// The name must be lower-case with no path parts or control characters; a known name then
    /// needs its map and every tileset present, and the checksum covers both, so editing either
    /// file or passing a wrong checksum is a mismatch. An empty checksum skips the file check, so
    /// an unknown name passes, but the name itself is still checked.
    /// </summary>
    [Theory]
    [InlineData("m", null, null, "ok", null)]
    [InlineData("M", null, null, "ok", "The server sent an invalid map name")]
    [InlineData("../m", null, null, "ok", "The server sent an invalid map name")]
    [InlineData("m\n", null, null, "ok", "The server sent an invalid map name")]
    [InlineData("x", null, null, "ok", "This client doesn't have the map 'x'. Please update the game.")]
    [InlineData("m", "tiles/b.tsx", null, "ok", "This client is missing tiles/b.tsx. Please update the game.")]
    [InlineData("m", null, "tiles/b.tsx", "ok", "Your copy of the map 'm' differs from the server's. Please update the game.")]
    [InlineData("m", null, "maps/m.tmx", "ok", "Your copy of the map 'm' differs from the server's. Please update the game.")]
    [InlineData("m", null, null, "00", "Your copy of the map 'm' differs from the server's. Please update the game.")]
    [InlineData("x", null, null, "", null)]
    [InlineData("../m", null, null, "", "The server sent an invalid map name")]
    public void MapCheck_Problem(string name, string? missing, string? edited, string checksum, string? expected)
    {
        var files = Files();
        // ok stands for the checksum of the untouched files, taken before any removal or edit.
        if (checksum == "ok") checksum = TiledMap.Load(p => files[p], "m").Checksum;
        if (missing is not null) files.Remove(missing);
        if (edited is not null) files[edited] += " ";

        Assert.Equal(expected, new MapCheck(files.GetValueOrDefault).Problem(name, checksum));
    }

    [Fact]
    public void MapCheck_ignores_line_endings()
    {
        var files = Files();
        var checksum = TiledMap.Load(p => files[p], "m").Checksum;
        // Only the line endings change, and the checksum taken before still matches.
        files["maps/m.tmx"] = files["maps/m.tmx"].Replace("\n", "\r\n");

        Assert.Null(new MapCheck(files.GetValueOrDefault).Problem("m", checksum));
    }

    /// <summary>
    /// Backslashes count as separators, . parts are dropped, and .. parts beyond the root are
    /// discarded; both resolvers give the same path.
    /// </summary>
    [Theory]
    [InlineData("../tiles/a.tsx", "tiles/a.tsx")]
    [InlineData("../../../a.tsx", "a.tsx")]
    [InlineData(@"sub\.\a.tsx", "maps/sub/a.tsx")]
    [InlineData("a.tsx", "maps/a.tsx")]
    public void Resolve_is_relative_to_the_map_and_never_climbs_above_the_root(string source, string path)
    {
        Assert.Equal(path, MapCheck.Resolve("maps/m.tmx", source));
        Assert.Equal(path, TiledMap.Join("maps", source));
    }
}
