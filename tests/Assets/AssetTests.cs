/*
 * Checks the shipped game assets against what the code expects of them. Root is found once by
 * walking up from the test binary to the folder holding Game.sln, and Read loads any asset by its
 * path under Game/assets. The tests parse the item, monster and recipe tables and the meadow map,
 * then check the ids, stations, pictures, size, layers and roofs they name. A map check with one
 * tileset altered must report a difference, and the torch sidecar's tags must stay within its
 * frames.
 */
using AdventureMMO.Data;
using AdventureMMO.Map;
using AdventureMMO.Protocol;

namespace AdventureMMO.Tests.Assets;

public class AssetTests
{
    /// <summary>The shipped res://assets/, found above the test's own folder.</summary>
    static readonly string Root = FindRoot();

    /// <summary>
    /// Climbs one parent at a time and throws once it runs past the top without meeting Game.sln.
    /// </summary>
    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Game.sln"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "Game", "assets");
    }

    /// <summary>
    /// Passed as the file loader to TiledMap.Load and MapCheck, so the map and its tilesets resolve
    /// their paths relative to the assets folder.
    /// </summary>
    static string Read(string path) => File.ReadAllText(Path.Combine(Root, path));

    [Fact]
    public void The_tables_hold_every_id_the_code_names()
    {
        var items = ItemTypes.Parse(Read("data/items.csv"));
        var monsters = MonsterTypes.Parse(Read("data/monsters.csv"));
        var recipes = Recipes.Parse(Read("data/recipes.csv"));

        Assert.All(new[] { ItemTypes.Torch, ItemTypes.Spear, ItemTypes.Knife }, id => Assert.NotNull(items.Get(id)));
        Assert.Contains(items.All, i => i.IsFood);
        Assert.Contains(items.All, i => i.IsWorn && i.Armour > 0);
        Assert.Contains(items.All, i => i.EquipSlot == EquipSlot.Weapon);
        Assert.Contains(items.All, i => i.EquipSlot == EquipSlot.Pouch);
        Assert.All(new[] { "rabbit", "wolf", "boar", "bear", "crab" }, id => Assert.NotNull(monsters.Get(id)));
        // every recipe makes and needs known items
        Assert.All(recipes.All, r => Assert.All(r.Needs.Select(n => n.What).Append(r.Makes), id => Assert.NotNull(items.Get(id))));
        Assert.Contains(recipes.All, r => !r.NeedsStation);

        // a station recipe is made at a station the map holds
        var map = TiledMap.Load(Read, "meadow");
        // Station names come from each tile kind's "station" property; OfType<string> drops the
        // kinds that have none.
        var stations = map.Tilesets.SelectMany(t => t.Kinds.Values).Select(k => k.Property("station")).OfType<string>();
        Assert.Contains(recipes.All, r => r.NeedsStation && stations.Contains(r.At));

        // every picture a row names is there
        var sprites = items.All.Select(i => i.Sprite)
            .Concat(monsters.All.SelectMany(m => new[] { m.Sprite, m.DeadSprite }));
        // The second argument is the failure message, so a missing picture is reported by its
        // path.
        Assert.All(sprites, s => Assert.True(File.Exists(Path.Combine(Root, s)), s));
    }

    [Fact]
    public void The_map_loads_with_its_size_tilesets_walls_and_one_roofed_room()
    {
        var map = TiledMap.Load(Read, "meadow");

        Assert.Equal((24, 16, 32), (map.Width, map.Height, map.TileSize));
        Assert.Equal(["ground", "overhead"], map.Layers.Select(l => l.name));
        var tileset = Assert.Single(map.Tilesets);
        Assert.Equal("tiles/meadow.png", tileset.ImagePath);
        Assert.True(File.Exists(Path.Combine(Root, tileset.ImagePath)));
        Assert.True(File.Exists(Path.Combine(Root, "tiles/transitions.png")));
        var pictures = tileset.Kinds.Values.SelectMany(k => new[] { k.Property("sprite"), k.Property("picked_sprite") }).OfType<string>();
        Assert.All(pictures, s => Assert.True(File.Exists(Path.Combine(Root, s)), s));

        // water and walls are blocked, and there is somewhere to stand
        var ground = map.Layers[0].data;
        // Gives the index of the first ground cell whose kind matches, or -1 if none does; with
        // the width of 24 checked above, index 50 is column 50 % 24 = 2, row 50 / 24 = 2.
        int Find(Func<TileKind?, bool> what) => Array.FindIndex(ground, gid => what(map.KindOf(gid)));
        var water = Find(k => Transitions.OfType(k?.Type) == Terrain.Water);
        Assert.False(map.IsWalkable(water % 24, water / 24));
        var grass = Find(k => Transitions.OfType(k?.Type) == Terrain.Grass);
        Assert.True(map.IsWalkable(grass % 24, grass / 24));

        var overhead = map.Layers[1].data;
        // A cell counts as roofed where the overhead layer has a tile, since gid 0 is an empty
        // cell in Tiled; each tile's roof_edge property gives its edges.
        var roofs = new Roofs(24, 16, overhead.Select(gid => gid > 0).ToArray(),
            overhead.Select(gid => Roofs.Edges(map.KindOf(gid)?.Property("roof_edge"))).ToArray());
        Assert.Equal(1, roofs.Count);
    }

    [Fact]
    public void MapCheck_accepts_the_shipped_map_and_reports_a_changed_tileset()
    {
        var map = TiledMap.Load(Read, "meadow");
        // Changes only the .tsx files, so the map file stays identical while a tileset it uses
        // differs.
        string? Changed(string path) => Read(path) + (path.EndsWith(".tsx") ? "<!-- moved -->" : "");

        Assert.Null(new MapCheck(path => Read(path)).Problem("meadow", map.Checksum));
        Assert.Contains("differs", new MapCheck(Changed).Problem("meadow", map.Checksum));
    }

    [Fact]
    public void The_torch_sidecar_tags_idle_and_lit_on_frames_it_holds()
    {
        // Art.Frames loads sprites/torch.json in place of torch.png; Character.SetLit plays "lit".
        var root = System.Text.Json.JsonDocument.Parse(Read("sprites/torch.json")).RootElement;
        int frames = root.GetProperty("frames").GetArrayLength();
        var tags = root.GetProperty("meta").GetProperty("frameTags").EnumerateArray()
            .ToDictionary(t => t.GetProperty("name").GetString()!, t => (t.GetProperty("from").GetInt32(), t.GetProperty("to").GetInt32()));

        // Sorting the keys makes the check independent of the order of the tags in the JSON.
        Assert.Equal(["idle", "lit"], tags.Keys.Order());
        // Each tag must end between its own start and the last frame; with 4 frames, a tag from 1
        // may end at 1, 2 or 3.
        Assert.All(tags.Values, range => Assert.InRange(range.Item2, range.Item1, frames - 1));
        Assert.True(File.Exists(Path.Combine(Root, "sprites", root.GetProperty("meta").GetProperty("image").GetString()!)));
    }
}
