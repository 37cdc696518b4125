/*
 * Keeps one AiDebugMarks child per entity id, created lazily when a goal, anchor or perception
 * message names a live entity found through the lookup passed to Setup. Setup must run before
 * Handle or Inspect, because For dereferences the stored lookup and monster types without checks.
 * Each of those three messages sets ServerSends, which Toggle requires before the view can be
 * shown. Forget frees an entity's mark and clears the inspected id when it matches.
 */
using AdventureMMO.Data;
using AdventureMMO.Protocol;
using Godot;

namespace AdventureMMO.World;

public partial class AiDebugView : Node2D
{
    private static readonly PackedScene MarksScene = GD.Load<PackedScene>("res://scenes/AiDebugMarks.tscn")!;
    private readonly Dictionary<long, AiDebugMarks> marks = new();
    private MonsterTypes? monsters;
    private Func<long, Character?>? find;

    public bool ServerSends { get; private set; }
    public bool Shown => Visible;
    public long InspectedId { get; private set; }

    public void Setup(MonsterTypes types, Func<long, Character?> others)
    {
        monsters = types;
        find = others;
        Visible = false;
        ZIndex = 12;
    }

    /// <summary>
    /// While ServerSends is false this always hides the view; once it is true, each call flips
    /// visibility.
    /// </summary>
    public void Toggle() => Visible = ServerSends && !Visible;

    public void Inspect(long id)
    {
        // Clears the flag on the previously inspected mark first, so at most one mark shows as
        // inspected.
        if (marks.TryGetValue(InspectedId, out var before))
        {
            before.Inspected = false;
        }
        InspectedId = id;
        // Going through For means inspecting can create the mark.
        if (For(id) is { } shown)
        {
            shown.Inspected = true;
        }
    }

    public void Handle(IMessage message)
    {
        switch (message)
        {
            case EntityGoal goal:
                ServerSends = true;
                For(goal.EntityId)?.SetGoal(goal.Activity, goal.X, goal.Y);
                break;
            case EntityAnchor anchor:
                ServerSends = true;
                if (For(anchor.EntityId) is { } marked)
                {
                    marked.SetAnchor(anchor.X, anchor.Y);
                }
                break;
            case EntityPerception perception:
                ServerSends = true;
                For(perception.EntityId)?.SetPerception(perception.SightTiles, perception.PerceivedList);
                break;
        }
    }

    public void Forget(long id)
    {
        if (marks.Remove(id, out var mark))
        {
            mark.QueueFree();
        }
        if (id == InspectedId)
        {
            InspectedId = 0;
        }
    }

    public string Summary => $"AI debug: {(ServerSends ? "sent" : "not sent")}, {marks.Count} animals marked";

    private AiDebugMarks? For(long id)
    {
        if (marks.TryGetValue(id, out var existing))
        {
            return existing;
        }
        // Id 0 stands for no entity and skips the lookup.
        var entity = id == 0 ? null : find!(id);
        if (entity == null || entity.Dead)
        {
            return null;
        }
        var mark = MarksScene.Instantiate<AiDebugMarks>();
        // Leash radius comes from the monster type matching the entity's appearance, or 0 when no
        // type matches.
        mark.Setup(entity, monsters!.Get(entity.Appearance)?.LeashTiles ?? 0);
        AddChild(mark);
        marks[id] = mark;
        return mark;
    }
}
