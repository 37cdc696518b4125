using System.Collections.Generic;
using System.Linq;

namespace AdventureMMO.Protocol;

/// <summary>Asks the server to craft a recipe.</summary>
public sealed record CraftRequest(string RecipeId) : IMessage;

/// <summary>Asks the server to have the player gather at (X, Y).</summary>
public sealed record GatherRequest(int X, int Y) : IMessage;

/// <summary>Asks the server to wield an item from the inventory (put it in the hand).</summary>
public sealed record WieldRequest(string Item) : IMessage;

/// <summary>One entity's held item.</summary>
public sealed record EntityHolding(long EntityId, string Item) : IMessage;

/// <summary>Asks the server to move an inventory item into its equipment slot.</summary>
public sealed record EquipRequest(int Slot) : IMessage;

/// <summary>Asks the server to move a worn item back into the inventory.</summary>
public sealed record UnequipRequest(int SlotCode) : IMessage;

/// <summary>The player's equipment: what they wear, and total armour.</summary>
public sealed record EquipmentContents(IReadOnlyList<string?> Worn, int Armour) : IMessage
{
    /// <summary>
    /// Records compare collections by reference, so equality is overridden to compare the worn
    /// items element by element. Two messages built from separate lists with the same items in the
    /// same order are then equal, and a different order is not equal.
    /// </summary>
    public bool Equals(EquipmentContents? other) =>
        other != null && Armour == other.Armour && Worn.SequenceEqual(other.Worn);

    /// <summary>
    /// The hash uses only Armour, which is enough because equal messages always have equal Armour.
    /// Messages that differ only in Worn share a hash, so the equality check separates them.
    /// </summary>
    public override int GetHashCode() => Armour;
}

/// <summary>How full the player's hunger is, as an integer percentage.</summary>
public sealed record PlayerHunger(int Percent) : IMessage;

/// <summary>The player's level in one skill, and the percentage through the current level.</summary>
public sealed record PlayerSkill(string Skill, int Level, int Percent) : IMessage;

/// <summary>Things the client can say: local talk when <see cref="Global"/> is false, or to all when true.</summary>
public sealed record ChatSend(string Text, bool Global) : IMessage;

/// <summary>A line of chat, with who said it and where it was heard.</summary>
public sealed record ChatMessage(long SenderId, string SenderName, string Text, ChatChannel Channel) : IMessage;
