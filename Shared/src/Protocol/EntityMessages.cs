using System;
using System.Collections.Generic;
using System.Linq;

namespace AdventureMMO.Protocol;

// The server's view of each entity: its needs, its current goal, its anchor
// and what it currently perceives of others.

public sealed record EntityNeeds(long EntityId, int HungerPercent, int ThirstPercent, int StaminaPercent) : IMessage;

public sealed record EntityGoal(long EntityId, string Activity, int X, int Y) : IMessage;

public sealed record EntityAnchor(long EntityId, int X, int Y) : IMessage;

/// <summary>What one entity currently perceives of another.</summary>
public sealed record Perceived(long EntityId, bool Seen, bool Fresh, int X, int Y);

public sealed record EntityPerception(long EntityId, int SightTiles, IReadOnlyList<Perceived> PerceivedList) : IMessage
{
    public const int MaxPerceived = 64;

    /// <summary>
    /// Records compare lists by reference, so this override compares the perceived entries element
    /// by element, in order.
    /// </summary>
    public bool Equals(EntityPerception? other) =>
        other is not null && EntityId == other.EntityId && SightTiles == other.SightTiles
            && PerceivedList.SequenceEqual(other.PerceivedList);

    /// <summary>
    /// Uses only the id, which stays consistent with Equals because equal messages always share an
    /// id.
    /// </summary>
    public override int GetHashCode() => EntityId.GetHashCode();
}
