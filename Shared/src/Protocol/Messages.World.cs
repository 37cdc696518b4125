/*
 * Immutable protocol messages for world state (clock, tiles, plants, poses, inventory, lights) and
 * for player requests that name an inventory slot, a body id or a torch state.
 */
namespace AdventureMMO.Protocol;

public sealed record WorldClock(long MillisIntoDay) : IMessage;
public sealed record TileChanged(int X, int Y, int TileGid) : IMessage;
public sealed record PlantState(int X, int Y, bool Picked) : IMessage;
public sealed record EntityPose(long EntityId, Pose Pose, int Toward) : IMessage;
public sealed record InventorySlot(int Index, string ItemType, int Count);
public sealed record InventoryContents(int Capacity, IReadOnlyList<InventorySlot> Slots) : IMessage
{
    /// <summary>
    /// Compares slots element by element, as the record's default would only compare the list
    /// references.
    /// </summary>
    public bool Equals(InventoryContents? other) =>
        other is not null && Capacity == other.Capacity && Slots.SequenceEqual(other.Slots);

    /// <summary>
    /// Hashes only capacity and slot count, so contents that compare equal always hash alike;
    /// capacity 10 with 3 slots gives 313.
    /// </summary>
    public override int GetHashCode() => Capacity * 31 + Slots.Count;
}
public sealed record ButcherRequest(long BodyId) : IMessage;
public sealed record EatRequest(int Slot) : IMessage;
public sealed record DropRequest(int Slot) : IMessage;
public sealed record TorchRequest(bool Lit) : IMessage;
public sealed record EntityLight(long EntityId, bool Lit) : IMessage;
