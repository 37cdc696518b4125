/*
 * Draws one actor's AI debug overlay as Line2D shapes in pixel space, recomputed from the actor's
 * fractional tile position. Setup must supply the character before Refresh draws anything, and
 * _Ready must have fetched the child nodes. SetGoal, SetAnchor and SetPerception store state and
 * redraw. _Process then calls Refresh every frame so lines follow the moving actor. Shapes under
 * Inspect are only recomputed while Inspected is true.
 */
using System;
using System.Collections.Generic;
using AdventureMMO.Protocol;
using AdventureMMO.Rules;
using Godot;

namespace AdventureMMO.World;

/// <summary>One actor's AI markings. <see cref="Inspected"/> gates the clutter behind
/// inspection: the goal, the activity and the line home are always present, while the frame,
/// the sight, the leash and what the actor perceives appear on a pick.</summary>
public partial class AiDebugMarks : Node2D
{
    const int Tile = MapScene.Tile;
    const int CircleSides = 64;
    const int HeardSides = 24;

    public string Activity { get; private set; } = "";

    public bool Inspected
    {
        get => inspect.Visible;
        set => inspect.Visible = value;
    }

    Character who = null!;
    int leashTiles;

    Line2D anchorLine = null!, anchorDiamond = null!, goalLine = null!, goalBox = null!;
    Line2D frame = null!, sight = null!, leash = null!, range = null!;
    Node2D inspect = null!, perceivedMarks = null!;
    /// <summary>
    /// Each seen or heard target's line with its fixed pixel end; Refresh rewrites the start to the
    /// actor's current centre, while remembered X marks are not stored because they never touch the
    /// actor.
    /// </summary>
    readonly List<(Line2D Line, Vector2 To)> toPerceived = new();
    // One marker, moved rather than recreated.
    ScreenText activityText = null!;

    /// <summary>
    /// Null means none. SetGoal and SetAnchor map a negative x to null without checking y.
    /// </summary>
    Vector2I? anchor, goal;
    int sightTiles;

    public void Setup(Character character, int leash)
    {
        this.who = character;
        this.leashTiles = leash;
    }

    public override void _Ready()
    {
        anchorLine = GetNode<Line2D>("AnchorLine");
        anchorDiamond = GetNode<Line2D>("AnchorDiamond");
        anchorDiamond.DefaultColor = ToColor(AiDebug.Anchor);
        goalLine = GetNode<Line2D>("GoalLine");
        goalBox = GetNode<Line2D>("GoalBox");

        inspect = GetNode<Node2D>("Inspect");
        frame = GetNode<Line2D>("Inspect/Frame");
        sight = GetNode<Line2D>("Inspect/Sight");
        leash = GetNode<Line2D>("Inspect/Leash");
        leash.DefaultColor = ToColor(AiDebug.Leash);
        range = GetNode<Line2D>("Inspect/Range");
        range.DefaultColor = ToColor(AiDebug.Range);
        perceivedMarks = GetNode<Node2D>("Inspect/Perceived");
        activityText = GetNode<ScreenText>("Activity");

        Refresh();
    }

    public void SetGoal(string activity, int x, int y)
    {
        Activity = activity;
        goal = x >= 0 ? new Vector2I(x, y) : null;
        var colour = ToColor(AiDebug.GoalColour(activity));
        goalLine.DefaultColor = colour;
        goalBox.DefaultColor = colour;
        activityText.Label.Text = activity;
        activityText.Label.Modulate = colour;
        Refresh();
    }

    public void SetAnchor(int x, int y)
    {
        anchor = x >= 0 ? new Vector2I(x, y) : null;
        Refresh();
    }

    public void SetPerception(int sightRange, IReadOnlyList<Perceived> perceived)
    {
        sightTiles = sightRange;

        // Each call rebuilds the marks from scratch. Clearing toPerceived stops Refresh from
        // writing points to lines that are already queued for freeing.
        foreach (var child in perceivedMarks.GetChildren(false))
            child.QueueFree();
        toPerceived.Clear();

        foreach (var p in perceived)
        {
            var at = Centre(p.X, p.Y);
            if (!p.Fresh)
            {
                // An X, not a line to it. They cross at the tile centre, which is the fact.
                const float arm = 9.6f; // 0.3 tiles
                Mark(AiDebug.Remembers, at + new Vector2(-arm, -arm), at + new Vector2(arm, arm));
                Mark(AiDebug.Remembers, at + new Vector2(-arm, arm), at + new Vector2(arm, -arm));
            }
            else if (p.Seen)
            {
                // A line, not a ring with a line in it.
                toPerceived.Add((Mark(AiDebug.Sees), at));
            }
            else
            {
                toPerceived.Add((Mark(AiDebug.Hears), at));
                // Heard targets also get a closed 24-sided ring of radius 1.5 tiles around them.
                // Closed joins the last point back to the first, since Circle does not repeat it.
                Mark(AiDebug.Hears, Circle(at, 1.5f, HeardSides)).Closed = true;
            }
        }

        Refresh();
    }

    // Tracks the actor every frame.
    public override void _Process(double delta) => Refresh();

    void Refresh()
    {
        // Refresh runs from _Ready, the setters and _Process. It returns early until Setup has
        // given a character, if that character has been freed, or before _Ready has fetched the
        // nodes.
        if (who is null || !GodotObject.IsInstanceValid(who) || anchorLine is null)
            return;

        // Pixel centre of the actor's tile. For example, GlideTile (3, 4) becomes (3.5·Tile,
        // 4.5·Tile), and fractional values during a glide give a moving point.
        var me = (who.GlideTile + new Vector2(0.5f, 0.5f)) * Tile;

        anchorLine.Visible = anchorDiamond.Visible = anchor.HasValue;
        leash.Visible = range.Visible = anchor.HasValue && leashTiles > 0;
        if (anchor is { } placed)
        {
            var centre = Centre(placed.X, placed.Y);
            // The pull colour is judged from the actor's nearest whole tile, not its fractional
            // position.
            var nearest = new Vector2I(Mathf.RoundToInt(who.GlideTile.X), Mathf.RoundToInt(who.GlideTile.Y));
            anchorLine.DefaultColor = ToColor(AiDebug.PullColour(nearest.X, nearest.Y, placed.X, placed.Y, leashTiles));
            anchorLine.Points = new[] { me, centre };
            anchorDiamond.Points = Diamond(centre, 0.35f);
            // Diamonds trace equal tile-step distance from the anchor. The extra half tile reaches
            // the outer edge of the farthest tile, so a leash of 5 draws radii of 5.5 and 10.5
            // tiles.
            leash.Points = Diamond(centre, leashTiles + 0.5f);
            range.Points = Diamond(centre, 2 * leashTiles + 0.5f);
        }

        goalLine.Visible = goalBox.Visible = goal.HasValue;
        if (goal is { } g)
        {
            goalLine.Points = new[] { me, Centre(g.X, g.Y) };
            // Offset 0.1 and side 0.8 leave a 0.1-tile margin inside the goal tile.
            goalBox.Points = Box(new Vector2(g.X + 0.1f, g.Y + 0.1f) * Tile, 0.8f);
        }

        activityText.Visible = Activity.Length > 0;
        // Puts the label under the actor, centred on its sprite width and at the bottom edge of
        // its tile row.
        activityText.Position = new Vector2(who.GlideTile.X * Tile + who.SpriteSize.X / 2f, (who.GlideTile.Y + 1) * Tile);

        // The Inspect subtree is hidden, so its geometry is left stale until the next inspected
        // frame.
        if (!Inspected)
            return;

        // The frame overhangs the actor's tile by 0.1 tile on every side, making it 1.2 tiles
        // across.
        frame.Points = Box((who.GlideTile - new Vector2(0.1f, 0.1f)) * Tile, 1.2f);
        sight.Visible = sightTiles > 0;
        sight.Points = Circle(me, sightTiles, CircleSides);
        foreach (var (line, to) in toPerceived)
            line.Points = new[] { me, to };
    }

    Line2D Mark(Rgba colour, params Vector2[] points)
    {
        // Every mark goes under perceivedMarks, so the next SetPerception removes it.
        var line = new Line2D { DefaultColor = ToColor(colour), Width = 2, Points = points };
        line.UseParentMaterial = true; // shares the parent's material
        perceivedMarks.AddChild(line);
        return line;
    }

    static Vector2 Centre(int x, int y) => new((x + 0.5f) * Tile, (y + 0.5f) * Tile);

    static Vector2[] Diamond(Vector2 centre, float tiles)
    {
        var r = tiles * Tile;
        return new[] { centre + new Vector2(-r, 0), centre + new Vector2(0, -r), centre + new Vector2(r, 0), centre + new Vector2(0, r) };
    }

    static Vector2[] Box(Vector2 corner, float tiles)
    {
        var s = tiles * Tile;
        return new[] { corner, corner + new Vector2(s, 0), corner + new Vector2(s, s), corner + new Vector2(0, s) };
    }

    /// <summary>
    /// Points are evenly spaced from angle 0, with radius given in tiles.
    /// </summary>
    static Vector2[] Circle(Vector2 centre, float tiles, int sides)
    {
        var points = new Vector2[sides];
        for (int i = 0; i < sides; i++)
            points[i] = centre + Vector2.FromAngle(2 * MathF.PI * i / sides) * tiles * Tile;
        return points;
    }

    static Color ToColor(Rgba c) => new(c.R, c.G, c.B, c.A);
}
