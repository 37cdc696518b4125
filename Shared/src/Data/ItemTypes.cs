using AdventureMMO.Protocol;

namespace AdventureMMO.Data;

/// <summary>
/// One kind of item — what using it does, how many of it stack in an inventory,
/// and the picture it shows wherever it lies.
/// </summary>
public sealed record ItemType(
    string Id,
    string Name,
    int Stack,
    int Heals,
    int Fills,
    string From,
    string Sprite,
    string Slot,
    int Armour)
{
    /// <summary>Whether eating it soothes or satisfies at all.</summary>
    public bool IsFood => Heals > 0 || Fills > 0;

    /// <summary>Whether it can be equipped at all.</summary>
    public bool IsEquipment => EquipSlotOf(Slot).HasValue;

    /// <summary>Whether it is something that is worn rather than held.</summary>
    public bool IsWorn => EquipSlotOf(Slot) is { } slot && slot <= Protocol.EquipSlot.Hands;

    /// <summary>
    /// Parsed from Slot on every read, as are IsEquipment and IsWorn.
    /// </summary>
    public EquipSlot? EquipSlot => EquipSlotOf(Slot);

    /// <summary>
    /// The equipment slot a slot name stands for; null if it names none.
    /// </summary>
    public static EquipSlot? EquipSlotOf(string id)
    {
        // Enum.TryParse also accepts numeric strings, so "2" names a slot; the length test turns
        // "" into null.
        return Enum.TryParse(id, ignoreCase: true, out EquipSlot slot) && id.Length > 0 ? slot : null;
    }
}

/// <summary>All item kinds, by id. Built once when the world starts.</summary>
public sealed class ItemTypes
{
    // the items the simulation itself gives out, by name rather than typed out in several
    // places at once
    public const string Torch = "torch";
    public const string Spear = "spear";
    /// <summary>
    /// The id is bone_knife though the constant reads Knife; lookups must use the constant's value.
    /// </summary>
    public const string Knife = "bone_knife";

    private readonly Dictionary<string, ItemType> types;

    private ItemTypes(Dictionary<string, ItemType> types)
    {
        this.types = types;
    }

    public static ItemTypes Parse(string csv)
    {
        // Only id and name are required; a repeated id makes ToDictionary throw. From, sprite and
        // slot fall back to "", the numbers to 0.
        return new ItemTypes(CsvTable.Parse(csv).ToDictionary(row => row["id"], row => new ItemType(
            row["id"],
            row["name"],
            row.Int("stack"),
            row.Int("heals"),
            row.Int("fills"),
            row.GetValueOrDefault("from", ""),
            row.GetValueOrDefault("sprite", ""),
            row.GetValueOrDefault("slot", ""),
            row.Int("armour"))));
    }

    /// <summary>
    /// Null for an unknown id, so the given-out constants above need matching rows in the table.
    /// </summary>
    public ItemType? Get(string id) => types.GetValueOrDefault(id);

    public IEnumerable<ItemType> All => types.Values;
}
