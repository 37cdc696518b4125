namespace AdventureMMO.Data;

/// <summary>One recipe: a base item, the `count` pieces of it it makes, its
/// ingredients (item -> count), the station it needs if any, and how long
/// it takes.</summary>
public sealed record Recipe(string Id, string Name, string Makes, int Count,
    IReadOnlyList<(string What, int Count)> Needs,
    string At, int Seconds)   // At is "" for hand crafting; Seconds 0 = instant
{
    /// <summary>How close (in tiles) a player must be to a station recipe's
    /// station to make it.</summary>
    public const int StationTiles = 2;

    /// <summary>Station ids are underscored ("large_pot") but server messages
    /// are spaced ("Large pot"), so surface both with spaces.</summary>
    public static string StationName(string station) => station.Replace('_', ' ');

    /// <summary>True when the recipe needs a station.</summary>
    public bool NeedsStation => At.Length > 0;

    /// <summary>Where and how long this recipe takes, for the list:
    /// "at a skillet, 15 s" / "30 s" / "" (instant at hand).</summary>
    public string WhereText
    {
        // With no station and Seconds 0 both parts are empty, so the text is "", and the comma
        // only appears when both parts are present.
        get
        {
            // A recipe at "large_pot" reads "at a large pot".
            string place = NeedsStation ? $"at a {StationName(At)}" : "";
            string time = Seconds > 0 ? $"{Seconds} s" : "";
            return place +
                (place.Length > 0 && time.Length > 0 ? ", " : "") + time;
        }
    }

    /// <summary>True if a player at (x, y) is within range of a station the
    /// recipe needs - one kind of `station` among the known stations, by
    /// position and kind.</summary>
    public static bool Near(string station, int x, int y,
        IEnumerable<(int X, int Y, string Kind)> stations) =>
        stations.Any(s => s.Kind == station &&
            Math.Abs(s.X - x) <= StationTiles &&
            Math.Abs(s.Y - y) <= StationTiles);
}

/// <summary>
/// The table of all loaded recipes, kept in the row order of the source table.
/// </summary>
public sealed class Recipes
{
    readonly List<Recipe> all;

    Recipes(List<Recipe> all) => this.all = all;

    /// <summary>
    /// Count is floored at 1, so a blank or zero count still makes one piece. Each needs entry is
    /// "item:n"; a missing or unparsable n counts as 1, so "wood stone:3" needs one wood and three
    /// stone. A row without an "at" column is hand crafting.
    /// </summary>
    public static Recipes Parse(string csv) => new(CsvTable.Parse(csv).Select(row => new Recipe(
        row["id"], row["name"], row["makes"], Math.Max(1, CsvTable.Int(row, "count")),
        row["needs"].Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split(':'))
            .Select(pair => (pair[0], pair.Length > 1 && int.TryParse(pair[1], out int n) ? n : 1))
            .ToList(),
        row.GetValueOrDefault("at", ""), CsvTable.Int(row, "seconds"))).ToList());

    public IReadOnlyList<Recipe> All => all;

    /// <summary>
    /// When ids repeat, the first row wins; an unknown id gives null.
    /// </summary>
    public Recipe? Get(string id) => all.FirstOrDefault(r => r.Id == id);
}
