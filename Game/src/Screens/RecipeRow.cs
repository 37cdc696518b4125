using AdventureMMO.Data;
using AdventureMMO.Rules;
using AdventureMMO.World;
using Godot;

namespace AdventureMMO.Screens;

/// One line of the crafting window.
public partial class RecipeRow : HBoxContainer
{
	[Signal]
	public delegate void CraftPressedEventHandler(string recipeId);

	public Recipe Recipe { get; private set; }
	private Label needs;
	private Label where;
	private Button craft;

	/// Names the line for a recipe and shows what it makes.
	public void Setup(Recipe recipe, ItemTypes items)
	{
		Recipe = recipe;
		// The node is named after the recipe id so the crafting window can find this line by id.
		Name = recipe.Id;
		// A recipe making more than one item shows its count, for example "Rope  (x3)".
		GetNode<Label>("Texts/RecipeName").Text = recipe.Count > 1 ? $"{recipe.Name}  (x{recipe.Count})" : recipe.Name;
		needs = GetNode<Label>("Texts/Needs");
		where = GetNode<Label>("Texts/Where");
		where.Text = recipe.WhereText;
		where.Visible = where.Text.Length > 0;
		craft = GetNode<Button>("Craft");
		// Setup subscribes each time it runs, so calling it twice on one line sends two requests
		// per press.
		craft.Pressed += () => EmitSignal(SignalName.CraftPressed, recipe.Id);
		ItemType type = items.Get(recipe.Makes);
		SpriteFrames frames = type == null ? null : Art.Frames(type.Sprite);
		GetNode<ItemSlot>("Icon").ShowItem(frames, frames == null ? "" : Art.Idle(frames), 0, frames != null);
	}

	/// Says what the recipe needs and whether it could be crafted now.
	public void Refresh(Pack pack, ItemTypes items, bool atStation, bool canCraft)
	{
		needs.Text = pack.NeedsText(Recipe, items);
		// Needs and place are coloured separately, so either one can show what is missing.
		needs.ThemeTypeVariation = pack.HasNeeds(Recipe) ? "CanCraftLabel" : "CantCraftLabel";
		where.ThemeTypeVariation = Recipe.NeedsStation && !atStation ? "CantCraftLabel" : "CanCraftLabel";
		craft.Disabled = !canCraft;
	}
}
