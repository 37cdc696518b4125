using System;
using System.Collections.Generic;
using AdventureMMO.Data;
using AdventureMMO.Protocol;
using AdventureMMO.Rules;
using Godot;

namespace AdventureMMO.Screens;

/// <summary>The recipe list. Each row asks to craft through the CraftPressed signal.</summary>
public partial class CraftingWindow : PanelContainer
{
	[Signal] public delegate void CraftPressedEventHandler(string recipeId);

	// Space kept between the panel and the top and bottom of the screen.
	private const float Margin = 72;

	// Saved so the size can be worked out from them.
	private ScrollContainer scroll = null!;
	private VBoxContainer list = null!;

	private readonly List<RecipeRow> rows = new();

	public override void _Ready()
	{
		scroll = GetNode<ScrollContainer>("%Scroll");
		list = GetNode<VBoxContainer>("%Recipes");
		list.Resized += FitHeight;
		GetViewport().SizeChanged += FitHeight;
	}

	public void Setup(Recipes recipes, ItemTypes items)
	{
		var rowScene = GD.Load<PackedScene>("res://scenes/RecipeRow.tscn");
		foreach (var recipe in recipes.All)
		{
			var row = rowScene.Instantiate<RecipeRow>();
			list.AddChild(row);
			row.Setup(recipe, items);
			// Each row's request is passed on unchanged, so listeners connect once to the window.
			row.CraftPressed += id => EmitSignal(SignalName.CraftPressed, id);
			rows.Add(row);
		}
	}

	/// <summary>Your pose is passed in for the craft check.</summary>
	public void Refresh(Pack pack, ItemTypes items, Pose yourPose, Func<string, bool> nearStation)
	{
		foreach (var row in rows)
		{
			// Rows whose recipe needs no station always count as near.
			var near = !row.Recipe.NeedsStation || nearStation(row.Recipe.At);
			row.Refresh(pack, items, near, pack.CanCraft(row.Recipe, yourPose, near));
		}
	}

	/// <summary>Sized by the list itself, which is fully laid out by the time it is Resized:
	/// the scroll takes as much height as the list needs, up to what the screen leaves, and
	/// the panel is then centred vertically.</summary>
	private void FitHeight()
	{
		const float bottomMargin = 60;
		// With a 720-high screen, room is 720 - 144 - 60 = 516.
		var room = GetViewportRect().Size.Y - 2 * Margin - bottomMargin;
		var wanted = list.GetCombinedMinimumSize().Y;
		// A list shorter than the room keeps its own height, and a taller one scrolls. The 120
		// floor holds on very short screens even if the panel then overflows them.
		var height = Mathf.Min(wanted, Mathf.Max(120f, room));
		scroll.CustomMinimumSize = new Vector2(scroll.CustomMinimumSize.X, height);
		// ResetSize shrinks the panel back to its minimum so Size.Y holds the new height before
		// the offsets are set.
		ResetSize();
		// Offsets are split evenly around the anchor, so the panel stays centred vertically.
		OffsetTop = -Size.Y / 2;
		OffsetBottom = Size.Y / 2;
	}
}
