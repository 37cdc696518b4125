/*
 * Exercises the table readers: CsvTable parsing with header lookup, the Recipes book built from
 * it, recipe location text and station nearness, item slot and food rules, and monster dead-sprite
 * names. Each test parses literal text in memory, so no files are read.
 */
using AdventureMMO.Data;
using AdventureMMO.Protocol;

namespace AdventureMMO.Tests.Data;

public class DataTests
{
    [Fact]
    public void CsvTable_skips_comments_and_blanks_and_fills_short_rows()
    {
        // Lines starting with # and blank lines are skipped, CRLF and LF both end a line, and the
        // first remaining line becomes the trimmed header id, n, x.
        var rows = CsvTable.Parse("# notes\r\n\n id , n, x \r\n# more\na, 7\r\nb,z,1,extra\n");

        Assert.Equal(2, rows.Count);
        // The short row a, 7 is trimmed and padded with an empty string to the header's three
        // columns; the extra fourth value of the b row does not disturb the named lookup.
        Assert.Equal(["a", "7", ""], rows[0].Values);
        Assert.Equal("1", rows[1]["x"]);
        // Int gives 0 for an empty cell, for a non-number such as a, and for a column the header
        // lacks.
        Assert.Equal([7, 0, 0, 0], new[] { "n", "x", "id", "missing" }.Select(c => rows[0].Int(c)));
        Assert.Equal(0, rows[1].Int("n"));
    }

    /// <summary>
    /// The rows cover an empty count, a zero count, colon counts in needs, a station id with an
    /// underscore, and a repeated axe id.
    /// </summary>
    static readonly Recipes Book = Recipes.Parse("""
        id,name,makes,count,needs,at,seconds
        axe,Axe,axe,,wood stone:3 rope:x,,
        stew,Stew,stew,2,meat:2,large_pot,15
        fire,Fire,fire,0,wood:2,,30
        pot,Pot,pot,1,clay:4,kiln,
        axe,Other,axe,1,wood,,
        """);

    [Fact]
    public void Recipes_read_needs_count_floor_and_first_row_wins()
    {
        var axe = Book.Get("axe")!;

        // Needs are space-separated; a bare name counts 1, and rope:x, whose count is not a
        // number, also falls back to 1.
        Assert.Equal([("wood", 1), ("stone", 3), ("rope", 1)], axe.Needs);
        // An empty count reads as 1 and 0 is raised to 1, so no recipe makes fewer than one item;
        // Get returns the first axe row, named Axe.
        Assert.Equal([1, 2, 1, 1], Book.All.Take(4).Select(r => r.Count));
        Assert.Equal("Axe", axe.Name);
        Assert.Null(Book.Get("nope"));
    }

    /// <summary>
    /// The station id loses its underscore and gains an article, seconds are written as 'N s', and
    /// the two are joined by a comma; with neither the text is empty.
    /// </summary>
    [Theory]
    [InlineData("axe", "")]
    [InlineData("stew", "at a large pot, 15 s")]
    [InlineData("fire", "30 s")]
    [InlineData("pot", "at a kiln")]
    public void Recipe_WhereText(string id, string text) => Assert.Equal(text, Book.Get(id)!.WhereText);

    /// <summary>
    /// With a kiln at (10,10): (12,8) is 2 off on each axis and counts, (13,10) is 3 off and does
    /// not, and (10,7) is 3 off while the anvil 2 away is the wrong kind.
    /// </summary>
    [Theory]
    [InlineData(12, 8, true)]
    [InlineData(13, 10, false)]
    [InlineData(10, 7, false)]
    public void Recipe_Near_a_station_of_its_kind(int x, int y, bool near) =>
        Assert.Equal(near, Recipe.Near("kiln", x, y, [(10, 10, "kiln"), (10, 5, "anvil")]));

    /// <summary>
    /// Slot names match case-insensitively and also by number, 2 giving Legs; weapon and pouch are
    /// equipment yet not worn, and an empty or unknown name is no slot.
    /// </summary>
    [Theory]
    [InlineData("head", true, true, EquipSlot.Head)]
    [InlineData("Hands", true, true, EquipSlot.Hands)]
    [InlineData("weapon", true, false, EquipSlot.Weapon)]
    [InlineData("pouch", true, false, EquipSlot.Pouch)]
    [InlineData("2", true, true, EquipSlot.Legs)]
    [InlineData("", false, false, null)]
    [InlineData("hat", false, false, null)]
    public void ItemType_slot(string slot, bool equipment, bool worn, EquipSlot? equipSlot)
    {
        var item = new ItemType("i", "I", 1, 0, 0, "", "", slot, 0);

        Assert.Equal((equipment, worn, equipSlot), (item.IsEquipment, item.IsWorn, ItemType.EquipSlotOf(slot)));
    }

    [Theory]
    [InlineData(0, 0, false)]
    [InlineData(3, 0, true)]
    [InlineData(0, 5, true)]
    public void ItemType_IsFood(int heals, int fills, bool food) =>
        Assert.Equal(food, new ItemType("i", "I", 1, heals, fills, "", "", "", 0).IsFood);

    /// <summary>
    /// Only a lower-case .png ending gets _dead inserted before it; other names come back
    /// unchanged.
    /// </summary>
    [Theory]
    [InlineData("mobs/wolf.png", "mobs/wolf_dead.png")]
    [InlineData("wolf.PNG", "wolf.PNG")]
    [InlineData("wolf", "wolf")]
    public void MonsterType_DeadSprite(string sprite, string dead) =>
        Assert.Equal(dead, MonsterTypes.Parse($"id,name,sprite\nwolf,Wolf,{sprite}").Get("wolf")!.DeadSprite);
}
