// For the stand-in for the Godot engine (stubs/Godot): what Godot's C# source generator writes
// for the game's own [Signal] delegates, as far as the game uses it: each signal's event, and
// its name in SignalName. EmitSignal raises the event of that name.
using Godot;

// The events are raised through EmitSignal, by name.
#pragma warning disable CS0067

namespace AdventureMMO.Screens
{
    partial class ChatPanel
    {
        public new class SignalName : VBoxContainer.SignalName
        {
            public static readonly StringName Said = "Said";
        }

        public event SaidEventHandler Said;
    }

    partial class CraftingWindow
    {
        public new class SignalName : PanelContainer.SignalName
        {
            public static readonly StringName CraftPressed = "CraftPressed";
        }

        public event CraftPressedEventHandler CraftPressed;
    }

    partial class DeathScreen
    {
        public new class SignalName : ColorRect.SignalName
        {
            public static readonly StringName RespawnAsked = "RespawnAsked";
        }

        public event RespawnAskedEventHandler RespawnAsked;
    }

    partial class ItemSlot
    {
        public new class SignalName : PanelContainer.SignalName
        {
            public static readonly StringName Clicked = "Clicked";
            public static readonly StringName Hovered = "Hovered";
        }

        public event ClickedEventHandler Clicked;
        public event HoveredEventHandler Hovered;
    }

    partial class LeaveBox
    {
        public new class SignalName : ColorRect.SignalName
        {
            public static readonly StringName LogoutPressed = "LogoutPressed";
        }

        public event LogoutPressedEventHandler LogoutPressed;
    }

    partial class PackWindow
    {
        public new class SignalName : HBoxContainer.SignalName
        {
            public static readonly StringName SlotClicked = "SlotClicked";
            public static readonly StringName EquipmentClicked = "EquipmentClicked";
        }

        public event SlotClickedEventHandler SlotClicked;
        public event EquipmentClickedEventHandler EquipmentClicked;
    }

    partial class RecipeRow
    {
        public new class SignalName : HBoxContainer.SignalName
        {
            public static readonly StringName CraftPressed = "CraftPressed";
        }

        public event CraftPressedEventHandler CraftPressed;
    }
}

namespace AdventureMMO.World
{
    partial class SoundBoard
    {
        public new class SignalName : Node2D.SignalName
        {
            public static readonly StringName Howl = "Howl";
        }

        public event HowlEventHandler Howl;
    }
}
