namespace AdventureMMO.Data;

/// <summary>
/// One kind of creature. Enough for the simulation to move it and to be
/// killed, and for the client to give it a body and a name.
/// </summary>
public sealed record MonsterType(
    string Id,
    string Name,
    int WalkTicks,
    int RunTicks,
    int MaxHealth,
    string Sprite,
    string Traits,
    int LeashTiles = 0)
{
    /// <summary>The picture of the body once it lies dead, beside the one of it alive.</summary>
    public string DeadSprite => Sprite.EndsWith(".png", StringComparison.Ordinal)
        ? Sprite[..^".png".Length] + "_dead.png"
        : Sprite;
}

/// <summary>All monster kinds, by id. Built once when the world starts.</summary>
public sealed class MonsterTypes
{
    private readonly Dictionary<string, MonsterType> types;

    private MonsterTypes(Dictionary<string, MonsterType> types)
    {
        this.types = types;
    }

    public static MonsterTypes Parse(string csv)
    {
        // Id, name and sprite must be columns, or the indexer throws; a repeated id makes
        // ToDictionary throw, so the whole table fails to load.
        return new MonsterTypes(CsvTable.Parse(csv).ToDictionary(row => row["id"], row => new MonsterType(
            row["id"],
            row["name"],
            row.Int("walk_ticks"),
            row.Int("run_ticks"),
            row.Int("max_health"),
            row["sprite"],
            row.GetValueOrDefault("traits", ""),
            row.Int("leash_tiles"))));
    }

    /// <summary>
    /// Null for an unknown id rather than a throw.
    /// </summary>
    public MonsterType? Get(string id) => types.GetValueOrDefault(id);

    public IEnumerable<MonsterType> All => types.Values;
}
