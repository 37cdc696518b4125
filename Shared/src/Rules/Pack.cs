using AdventureMMO.Data;
using AdventureMMO.Protocol;

namespace AdventureMMO.Rules;

/// <summary>What the player carries, on the player's own side of the wire.</summary>
public sealed class Pack
{
    /// <summary>Five slots in a row.</summary>
    public const int Columns = 5;
    /// <summary>The pack's own slots.</summary>
    public const int Slots = 20;
    /// <summary>A pouch is one full row of its own.</summary>
    public const int PouchSlots = 5;

    /// <summary>
    /// The array always holds the pouch row too, so an index below Slots + PouchSlots can be stored
    /// even while Capacity is only 20.
    /// </summary>
    private readonly InventorySlot?[] slots = new InventorySlot?[Slots + PouchSlots];
    /// <summary>Indexed by <see cref="EquipSlot"/>.</summary>
    private readonly string[] worn = Enumerable.Repeat("", Codes.EquipSlotCount).ToArray();
    public int Capacity { get; private set; } = Slots;
    public int Armour { get; private set; }

    /// <summary>
    /// Any index outside the array reads as an empty slot, never as an exception.
    /// </summary>
    public InventorySlot? this[int index] => index >= 0 && index < slots.Length ? slots[index] : null;

    public void Set(InventoryContents contents)
    {
        Capacity = contents.Capacity;
        // Cleared first so a slot missing from the new contents ends up empty, not left holding
        // its old item.
        Array.Fill(slots, null);
        foreach (var slot in contents.Slots)
            if (slot.Index >= 0 && slot.Index < slots.Length) slots[slot.Index] = slot;
    }

    public void Set(EquipmentContents contents)
    {
        // Slots missing from the message are emptied, and extra entries beyond the seven are
        // ignored.
        for (int i = 0; i < worn.Length; i++)
            worn[i] = i < contents.Worn.Count ? contents.Worn[i] : "";
        Armour = contents.Armour;
    }

    public string Equipped(EquipSlot slot) => worn[(int)slot];

    /// <summary>How many of a type you hold, however they are split over slots.</summary>
    public int Have(string type) => slots.Where(s => s?.ItemType == type).Sum(s => s!.Count);

    /// <summary>The slots in use: the first torch while it is lit and the first bone
    /// knife, each type marked once.</summary>
    public bool[] ActiveSlots(bool torchLit)
    {
        var active = new bool[slots.Length];
        var seen = new HashSet<string>();
        // Only slots below Capacity count, so a pouch row that is not worn makes nothing active.
        for (int i = 0; i < Capacity; i++)
        {
            var slot = slots[i];
            // Once a type has been marked, later slots of that type are skipped: only the first
            // torch and the first knife light up.
            if (slot == null || seen.Contains(slot.ItemType)) continue;
            if (slot.ItemType == ItemTypes.Torch ? torchLit
                : slot.ItemType == ItemTypes.Knife)
            {
                active[i] = true;
                seen.Add(slot.ItemType);
            }
        }
        return active;
    }

    /// <summary>A knife is quicker than bare hands: how long this player's butchering takes.</summary>
    public float ButcherSeconds => Have(ItemTypes.Knife) > 0 ? 1f : 2f;

    /// <summary>Whether the items in a recipe's needs are here, however they are split.</summary>
    public bool HasNeeds(Recipe recipe) => recipe.Needs.All(n => Have(n.What) >= n.Count);

    /// <summary>"2 log (3), 1 fibre (0)": every count shown, zero included.</summary>
    public string NeedsText(Recipe recipe, ItemTypes items) =>
        string.Join(", ", recipe.Needs.Select(n => $"{n.Count} {(items.Get(n.What)?.Name ?? n.What).ToLowerInvariant()} ({Have(n.What)})"));

    public bool CanCraft(Recipe recipe, Pose yourPose, bool atStation) =>
        // A body busy at another task cannot craft.
        yourPose is Pose.Butcher or Pose.Gather or Pose.Pick or Pose.Fish ? false
        : (!recipe.NeedsStation || atStation) && HasNeeds(recipe);

    /// <summary>What clicking a slot asks: wear or hold, light or put out, eat, or nothing.</summary>
    public IMessage? Use(int index, ItemTypes items, bool torchLit)
    {
        var slot = this[index];
        // Slots beyond Capacity may still hold an item but are never used.
        if (slot == null || index >= Capacity) return null;

        var type = items.Get(slot.ItemType);
        // Order matters: equipment is checked before the torch and before food, so an item with
        // more than one flag takes the first request that fits.
        return type switch
        {
            { IsEquipment: true } => new EquipRequest(index),
            _ when slot.ItemType == ItemTypes.Torch => new TorchRequest(!torchLit),
            { IsFood: true } => new EatRequest(index),
            _ => null,
        };
    }

    /// <summary>
    /// Dropping follows the same rule as Use: an item past Capacity cannot be dropped.
    /// </summary>
    public IMessage? Drop(int index) => this[index] is not null && index < Capacity ? new DropRequest(index) : null;

    /// <summary>Takes off whatever is being worn in a slot.</summary>
    public IMessage? Unequip(EquipSlot slot) => Equipped(slot).Length > 0 ? new UnequipRequest((int)slot) : null;

    /// <summary>What a slot does when clicked, for the panel's tooltip.</summary>
    public string Hint(int index, ItemTypes items, bool torchLit)
    {
        var slot = this[index];
        if (slot == null) return "";
        var item = items.Get(slot.ItemType);
        // An unknown type shows its raw type string instead of a name.
        if (item == null) return slot.ItemType;

        return item.Name +
            (item.IsFood ? $"  (heals {item.Heals}, fills {item.Fills}%: click to eat)" : "") +
            (item.IsWorn ? $"  (armour {item.Armour}: click to wear it)" : "") +
            (item.EquipSlot == EquipSlot.Weapon ? "  (click to hold it)" : "") +
            (item.EquipSlot == EquipSlot.Pouch ? $"  (click to wear it: {PouchSlots} more slots)" : "") +
            (item.Id == ItemTypes.Torch
                ? (torchLit ? "  (lit: click to put it out)" : "  (click to light it)")
                : "  Right-click: drop");
    }

    /// <summary>The worn-slot tooltip: what is there and what clicking it does.</summary>
    public string Hint(EquipSlot slot, ItemTypes items)
    {
        var wearing = Equipped(slot);
        if (wearing.Length == 0) return "";
        var item = items.Get(wearing);
        var name = item?.Name ?? wearing;
        return slot switch
        {
            EquipSlot.Weapon => $"{name}  (in hand: click to put it away)",
            EquipSlot.Pouch => $"{name}  ({PouchSlots} more slots: click to take it off)",
            _ => $"{name}  (armour {item?.Armour ?? 0}: click to take it off)",
        };
    }
}
