using System.Collections.Generic;
using System.Linq;

namespace AdventureMMO.Protocol;

/// <summary>An entity took damage; carries its new and maximum health.</summary>
public sealed record EntityDamaged(long EntityId, int Damage, int Health, int MaxHealth) : IMessage;

/// <summary>An entity's current and maximum health.</summary>
public sealed record EntityHealth(long EntityId, int Health, int MaxHealth) : IMessage;

/// <summary>The player died; names what killed them.</summary>
public sealed record PlayerDied(string KilledBy) : IMessage;

/// <summary>The player asks to respawn after dying.</summary>
public sealed record RespawnRequest : IMessage;

/// <summary>The player respawned at a location with the given health.</summary>
public sealed record PlayerRespawned(int X, int Y, int Health) : IMessage;

/// <summary>Another entity died.</summary>
public sealed record EntityDied(long EntityId) : IMessage;

/// <summary>An alarm on another entity.</summary>
public sealed record EntityAlarm(long EntityId) : IMessage;

/// <summary>Kill/death tally by player; up to 64 entries.</summary>
public sealed record PlayerTally(IReadOnlyList<(string Name, int Kills)> Kills, IReadOnlyList<(string Name, int Deaths)> Deaths) : IMessage
{
    public const int MaxEntries = 64;
    public bool Equals(PlayerTally? other) =>
        other is not null && Same(Kills, other.Kills) && Same(Deaths, other.Deaths);
    /// <summary>
    /// The hash uses only the list lengths, so it ignores entry order just as Equals does and stays
    /// consistent with it.
    /// </summary>
    public override int GetHashCode() => Kills.Count * 31 + Deaths.Count;
    /// <summary>
    /// Kills and Deaths compare as sets, so the same entries in a different order count as equal;
    /// the tuples compare by name and count.
    /// </summary>
    private static bool Same<T>(IReadOnlyList<T> a, IReadOnlyList<T> b) =>
        a.Count == b.Count && new HashSet<T>(a).SetEquals(b);
}

/// <summary>The player requests the global kill ranking.</summary>
public sealed record RankingRequest : IMessage;

/// <summary>Ranking (top ten + own place and kills).</summary>
public sealed record Ranking(IReadOnlyList<RankingEntry> Top, int YourRank, int YourKills) : IMessage
{
    public const int MaxTop = 10;
    /// <summary>
    /// Unlike PlayerTally, Top compares in order, because position in the ranking matters.
    /// </summary>
    public bool Equals(Ranking? other) =>
        other is not null && YourRank == other.YourRank && YourKills == other.YourKills && Top.SequenceEqual(other.Top);
    /// <summary>
    /// Top is left out of the hash; equal rankings always share YourRank and YourKills, so equal
    /// values still hash alike.
    /// </summary>
    public override int GetHashCode() => YourRank * 31 + YourKills;
}

/// <summary>A ranking entry.</summary>
public sealed record RankingEntry(string Name, int Kills);
