/*
 * Builds the inventory grid from a slot scene when the node becomes ready, and wires up the
 * equipment slots already placed in the figure. Their clicks become this window's two signals, and
 * hovering over them updates the hint text. ShowPack stores the pack, item types and torch state,
 * and Refresh redraws the slots from these values. The redraw waits until the node is ready,
 * because _Ready calls Refresh itself once the slots exist. Two hover indices are shared by the
 * slot handlers and ShowHints.
 */
using System;
using System.Linq;
using AdventureMMO.Data;
using AdventureMMO.Protocol;
using AdventureMMO.Rules;
using AdventureMMO.World;
using Godot;

namespace AdventureMMO.Screens;

/// The player's inventory and worn gear: a grid of slots and a figure of slots for equipment.
/// Clicking an inventory slot is passed on, and left clicking equipment asks to put it away.
/// What it holds and which slots are live come from the shared rules.
public partial class PackWindow : HBoxContainer
{
	[Signal]
	public delegate void SlotClickedEventHandler(int index, int button);

	[Signal]
	public delegate void EquipmentClickedEventHandler(int code);

	/// <summary>
	/// A default pack lets the Refresh call in _Ready run before ShowPack has supplied a real one.
	/// </summary>
	private Pack pack = new();
	private ItemSlot[] inventory;
	private ItemSlot[] equipment;
	private Label armour;
	private Label inventoryHint;
	private Label equipmentHint;
	private ItemTypes items;
	/// <summary>
	/// A value of -1 means no slot is hovered, and ShowHints then clears that hint.
	/// </summary>
	private int hoveredSlot = -1;
	private int hoveredEquipment = -1;
	private bool torchLit;

	public override void _Ready()
	{
		armour = GetNode<Label>("%Armour");
		inventoryHint = GetNode<Label>("Inventory/HintSpot/Hint");
		equipmentHint = GetNode<Label>("Equipment/HintSpot/Hint");
		PackedScene scene = GD.Load<PackedScene>("res://scenes/ItemSlot.tscn");
		Node slots = GetNode("%Slots");
		inventory = new ItemSlot[Codes.InventoryMaxSlots];
		for (int index = 0; index < inventory.Length; index++)
		{
			ItemSlot slot = scene.Instantiate<ItemSlot>();
			slot.Index = index;
			slot.Name = "Slot" + index;
			slots.AddChild(slot);
			slot.Clicked += (i, button) => EmitSignal(SignalName.SlotClicked, i, button);
			slot.Hovered += (i, over) =>
			{
				// Entering a slot makes it the hovered one. Leaving a slot clears the hover only
				// if it is still the hovered slot, so entering 3, entering 4 and then leaving 3
				// keeps 4 hovered.
				hoveredSlot = over ? i : hoveredSlot == i ? -1 : hoveredSlot;
				ShowHints();
			};
			inventory[index] = slot;
		}
		equipment = new ItemSlot[Codes.EquipSlotCount];
		Node figure = GetNode("Equipment/Panel/Rows/Figure");
		foreach (ItemSlot slot in figure.GetChildren().OfType<ItemSlot>())
		{
			// Each figure slot is stored at its own Index, so every Index must be distinct and
			// below EquipSlotCount.
			equipment[slot.Index] = slot;
			slot.Clicked += (code, button) =>
			{
				if (button == (int)MouseButton.Left) EmitSignal(SignalName.EquipmentClicked, code);
			};
			slot.Hovered += (code, over) =>
			{
				hoveredEquipment = over ? code : hoveredEquipment == code ? -1 : hoveredEquipment;
				ShowHints();
			};
		}
		Refresh();
	}

	/// Shows what the player is carrying.
	public void ShowPack(Pack pack, ItemTypes items, bool torchLit)
	{
		this.pack = pack;
		this.items = items;
		this.torchLit = torchLit;
		// Before _Ready the slot arrays do not exist yet, so the stored values are drawn by the
		// Refresh call in _Ready.
		if (IsNodeReady()) Refresh();
	}

	private void Refresh()
	{
		bool[] active = pack.ActiveSlots(torchLit);
		for (int index = 0; index < inventory.Length; index++)
		{
			ItemSlot slot = inventory[index];
			// Slots beyond the pack's capacity are hidden, so the grid keeps all InventoryMaxSlots
			// nodes.
			slot.Visible = index < pack.Capacity;
			InventorySlot content = pack[index];
			ItemType type = content == null ? null : items?.Get(content.ItemType);
			SpriteFrames frames = type == null ? null : Art.Frames(type.Sprite);
			// A torch plays its lit animation only in an active slot and only if its sprite has
			// one; otherwise it shows the idle animation.
			bool lit = active[index] && content?.ItemType == ItemTypes.Torch && frames != null && frames.HasAnimation("lit");
			// The last argument is false only when the slot holds an item whose type is not found
			// among the items.
			slot.ShowItem(frames, frames == null ? "" : lit ? "lit" : Art.Idle(frames), content?.Count ?? 0, content == null || type != null);
			slot.SetActive(active[index]);
		}
		foreach (ItemSlot slot in equipment)
		{
			string worn = pack.Equipped((EquipSlot)slot.Index);
			// An empty string from Equipped means nothing is worn in that slot.
			ItemType type = worn.Length == 0 ? null : items?.Get(worn);
			SpriteFrames frames = type == null ? null : Art.Frames(type.Sprite);
			slot.ShowItem(frames, frames == null ? "" : Art.Idle(frames), 1, true);
		}
		armour.Text = $"Armour {pack.Armour}";
		ShowHints();
	}

	/// Shows the hint for the slot under the mouse.
	private void ShowHints()
	{
		inventoryHint.Text = hoveredSlot >= 0 && items != null ? pack.Hint(hoveredSlot, items, torchLit) : "";
		equipmentHint.Text = hoveredEquipment >= 0 && items != null ? pack.Hint((EquipSlot)hoveredEquipment, items) : "";
	}
}
