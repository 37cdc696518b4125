/*
 * Drives Pack from snapshot messages: InventoryContents and EquipmentContents replace its state.
 * Use, Drop, Unequip and CanCraft turn slots into protocol requests or a yes/no, and NeedsText and
 * Hint into display strings. Item types and the recipe are parsed from inline CSV, so every case's
 * item data is visible here.
 */
using AdventureMMO.Data;
using AdventureMMO.Protocol;
using AdventureMMO.Rules;

namespace AdventureMMO.Tests.Rules;

public class PackTests
{
    /// <summary>
    /// Columns are id, name, stack size, heals, fills percent, equip slot and armour. Rock, fibre,
    /// shell and cloak have no row, so they have no item type.
    /// </summary>
    static readonly ItemTypes Items = ItemTypes.Parse("""
        id,name,stack,heals,fills,slot,armour
        torch,Torch,1,0,0,,0
        bone_knife,Bone knife,1,0,0,weapon,0
        berries,Berries,20,2,5,,0
        hat,Hat,1,0,0,head,2
        pouch,Pouch,1,0,0,pouch,0
        log,Log,10,0,0,,0
        """);

    // Slots 0..6: torch, bone_knife, berries, hat, log, torch, log; 21: bone_knife in the pouch row.
    static Pack Full(int capacity = 20)
    {
        var pack = new Pack();
        // This first snapshot only proves that the next one replaces it: rock and slot 7 are gone
        // afterwards. The five logs in slot 30 are never counted, so Have("log") is 2 + 1 = 3.
        pack.Set(new InventoryContents(20, [new(0, "rock", 9), new(7, "log", 1)]));
        pack.Set(new InventoryContents(capacity, [new(0, "torch", 1), new(1, "bone_knife", 1), new(2, "berries", 3),
            new(3, "hat", 1), new(4, "log", 2), new(5, "torch", 1), new(6, "log", 1), new(21, "bone_knife", 1), new(30, "log", 5)]));
        // Worn items are listed by slot index, with the weapon at 5. With six entries the pouch
        // slot stays empty, and the last argument becomes Armour.
        pack.Set(new EquipmentContents(["hat", "", "", "", "", "bone_knife"], 4));
        return pack;
    }

    [Fact]
    public void Set_replaces_everything_and_drops_what_does_not_fit()
    {
        var pack = Full();

        Assert.Equal((3, 0, 4), (pack.Have("log"), pack.Have("rock"), pack.Armour));
        Assert.Null(pack[7]);
        Assert.Equal("", pack.Equipped(EquipSlot.Pouch));
        Assert.Equal("bone_knife", pack.Equipped(EquipSlot.Weapon));
    }

    [Theory]
    [InlineData(3, false, "EquipRequest { Slot = 3 }")]
    [InlineData(0, false, "TorchRequest { Lit = True }")]
    [InlineData(0, true, "TorchRequest { Lit = False }")]
    [InlineData(2, false, "EatRequest { Slot = 2 }")]
    [InlineData(4, false, null)]
    [InlineData(9, false, null)]
    [InlineData(21, false, null)]
    public void Use(int index, bool lit, string? request) => Assert.Equal(request, Full().Use(index, Items, lit)?.ToString());

    [Fact]
    public void Drop_and_Unequip_only_what_is_there()
    {
        var pack = Full();

        Assert.Equal([new DropRequest(4), null, null, null], new[] { 4, 9, 21, -1 }.Select(pack.Drop));
        // Slot 21 can only be dropped once the capacity reaches past it, as with 25.
        Assert.Equal(new DropRequest(21), Full(25).Drop(21));
        Assert.Equal([new UnequipRequest(5), null], new[] { EquipSlot.Weapon, EquipSlot.Body }.Select(pack.Unequip));
    }

    [Theory]
    [InlineData(true, 20, new[] { 0, 1 })]
    [InlineData(false, 20, new[] { 1 })]
    [InlineData(true, 1, new[] { 0 })]
    public void ActiveSlots_marks_the_first_lit_torch_and_knife(bool lit, int capacity, int[] active) =>
        Assert.Equal(active, Full(capacity).ActiveSlots(lit).Select((on, i) => on ? i : -1).Where(i => i >= 0));

    /// <summary>
    /// A need without a count, like fibre, needs one.
    /// </summary>
    static readonly Recipe Stew = Recipes.Parse("id,name,makes,count,needs,at\nstew,Stew,stew,1,log:3 berries:3 fibre,pot").All[0];

    [Theory]
    [InlineData(Pose.None, true, "fibre", true)]
    [InlineData(Pose.Craft, true, "fibre", true)]
    [InlineData(Pose.None, false, "fibre", false)]
    [InlineData(Pose.None, true, null, false)]
    [InlineData(Pose.Gather, true, "fibre", false)]
    [InlineData(Pose.Fish, true, "fibre", false)]
    public void CanCraft(Pose pose, bool atStation, string? extra, bool can)
    {
        var pack = Full();
        // This snapshot holds exactly the stew's needs; Full alone has no fibre.
        if (extra is not null) pack.Set(new InventoryContents(20, [new(0, "log", 3), new(1, "berries", 3), new(2, extra, 1)]));

        Assert.Equal(can, pack.CanCraft(Stew, pose, atStation));
    }

    [Fact]
    public void NeedsText_shows_every_count() =>
        Assert.Equal("3 log (3), 3 berries (3), 1 fibre (0)", Full().NeedsText(Stew, Items));

    [Theory]
    [InlineData(2, false, "Berries  (heals 2, fills 5%: click to eat)  Right-click: drop")]
    [InlineData(3, false, "Hat  (armour 2: click to wear it)  Right-click: drop")]
    [InlineData(1, false, "Bone knife  (click to hold it)  Right-click: drop")]
    [InlineData(0, true, "Torch  (lit: click to put it out)")]
    [InlineData(0, false, "Torch  (click to light it)")]
    [InlineData(9, false, "")]
    public void Hint_for_a_slot(int index, bool lit, string hint) => Assert.Equal(hint, Full().Hint(index, Items, lit));

    [Fact]
    public void Hint_for_worn_slots()
    {
        var pack = new Pack();
        pack.Set(new InventoryContents(20, [new(0, "shell", 1), new(1, "pouch", 1)]));
        pack.Set(new EquipmentContents(["hat", "cloak", "", "", "", "bone_knife", "pouch"], 2));

        // Unknown items such as cloak and shell show their bare id, and an empty worn slot gives
        // an empty hint.
        Assert.Equal(["Hat  (armour 2: click to take it off)", "cloak  (armour 0: click to take it off)", "",
                "Bone knife  (in hand: click to put it away)", "Pouch  (5 more slots: click to take it off)"],
            new[] { EquipSlot.Head, EquipSlot.Body, EquipSlot.Legs, EquipSlot.Weapon, EquipSlot.Pouch }.Select(s => pack.Hint(s, Items)));
        Assert.Equal(["shell", "Pouch  (click to wear it: 5 more slots)  Right-click: drop"], new[] { 0, 1 }.Select(i => pack.Hint(i, Items, false)));
    }
}
