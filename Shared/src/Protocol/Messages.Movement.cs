namespace AdventureMMO.Protocol;

//
// Server -> client.
//

/// <summary>Answer to a client ping, carrying the stamp.</summary>
public sealed record Pong(long Stamp) : IMessage;

//
// Client -> server.
//

/// <summary>
/// A single step in a direction. <paramref name="Seq"/> is the client's step number and
/// <paramref name="Run"/> marks a running step.
/// </summary>
public sealed record MoveRequest(int Seq, Direction Direction, bool Run) : IMessage;

//
// Server -> client.
//

/// <summary>
/// Where a client's character is standing. <paramref name="LastSeq"/> refers to the client's
/// step number of a <see cref="MoveRequest"/>.
/// </summary>
public sealed record PlayerPosition(int LastSeq, int X, int Y) : IMessage;

/// <summary>
/// An entity coming into a client's visibility: appearance, name, position, and its current
/// and maximum health.
/// </summary>
public sealed record EntityAppeared(long EntityId, string Appearance, string Name, int X, int Y, int Health, int MaxHealth) : IMessage;

/// <summary>An entity moving to a new position.</summary>
public sealed record EntityMoved(long EntityId, int X, int Y, int StepTicks) : IMessage;

/// <summary>An entity leaving a client's visibility.</summary>
public sealed record EntityDisappeared(long EntityId) : IMessage;

//
// Client -> server.
//

/// <summary>Combat focus on an entity.</summary>
public sealed record SetTarget(long EntityId) : IMessage;

//
// Server -> client.
//

/// <summary>A session's combat focus changed.</summary>
public sealed record TargetChanged(long EntityId) : IMessage;
