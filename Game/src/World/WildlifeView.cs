using System;
using System.Collections.Generic;
using System.Linq;
using AdventureMMO.Map;
using AdventureMMO.Rules;
using static AdventureMMO.Rules.Wildlife;
using Godot;

namespace AdventureMMO.World;

/// <summary>
/// The little animals, drawn over the tiles and the player (z 5): crows, butterflies, fireflies,
/// bats, hawks and leaping fish. Every frame the crow and wildlife rules are stepped and their
/// calls played where they happened. Sprites are just views: they ride whatever the rules say,
/// and go when their animal disappears.
/// </summary>
public partial class WildlifeView : Node2D
{
    const int AirZ = 5;

    readonly Crows crows = new Crows(new Random());
    readonly Wildlife wildlife = new Wildlife(new Random());
    readonly Dictionary<object, Node2D> shown = new Dictionary<object, Node2D>();
    readonly HashSet<object> seen = new HashSet<object>();
    readonly Random random = new Random();

    PackedScene flier, firefly;
    WorldView world;
    MapScene map;
    SoundBoard sounds;
    DayNight dayNight;
    SpriteFrames crow, butterfly, bat, hawk, fish, splash;

    public void Setup(WorldView world, MapScene map, SoundBoard sounds, DayNight dayNight)
    {
        this.world = world;
        this.map = map;
        this.sounds = sounds;
        this.dayNight = dayNight;
        flier = GD.Load<PackedScene>("res://scenes/Flier.tscn");
        firefly = GD.Load<PackedScene>("res://scenes/Firefly.tscn");
        crow = Art.Frames("sprites/crow.png");
        butterfly = Art.Frames("sprites/butterfly.png");
        bat = Art.Frames("sprites/bat.png");
        hawk = Art.Frames("sprites/hawk.png");
        fish = Art.Frames("sprites/fish.png");
        splash = Art.Frames("sprites/splash.png");
    }

    public override void _ExitTree()
    {
        // Dropping the loaded frames and scenes lets them be released once this node leaves the
        // tree.
        crow = butterfly = bat = hawk = fish = splash = null;
        flier = firefly = null;
    }

    public string Summary =>
        $"{crows.All.Count()} crows, {wildlife.Movers.Count(m => m.Kind == Kind.Butterfly)} butterflies, "
        + $"{wildlife.Movers.Count(m => m.Kind == Kind.Firefly)} fireflies, "
        + $"{wildlife.Movers.Count(m => m.Kind == Kind.Bat)} bats, "
        + $"{wildlife.Movers.Count(m => m.Kind == Kind.Hawk)} hawks, {wildlife.Jumps.Count} fish";

    public override void _Process(double delta)
    {
        // Until Setup has run there is nothing to step or draw.
        if (world == null) return;
        float dt = (float)delta;
        double dark = dayNight.Darkness;
        Vector2 player = world.Player.SoundTile;

        foreach (var c in crows.Update(dt, world.Bodies, world.Scarers, dark))
            sounds.At(c.Sound == "caw" ? new Noise("caw", 0.45f, 0.9f, 1.1f) : new Noise(c.Sound, 0.4f, 1f, 1f),
                      new Vector2(c.X, c.Y));

        // The terrain lookup goes to the wildlife rules as a callback, so they can ask about any
        // tile without holding the map.
        foreach (var c in wildlife.Update(dt, player.X, player.Y, dark, (x, y) => map.TerrainAt(x, y)))
            sounds.At(new Noise(c.Sound, c.Sound == "splash" ? 0.4f : c.Sound == "hawk" ? 0.6f : 0.5f, 1f, 1f),
                      new Vector2(c.X, c.Y));

        ShowAll();
    }

    void ShowAll()
    {
        // Cleared at the start of every pass so that only keys touched in this pass survive the
        // stale sweep.
        seen.Clear();
        foreach (var crow in crows.All)
        {
            // A crow barely off the ground counts as walking: it is drawn at z 0 with no shadow.
            bool flies = crow.Height > 0.05f;
            Flier fl = FlierFor(crow, this.crow, new Vector2(.5f, .15f), .22f);
            fl.ZIndex = flies ? AirZ : 0;
            fl.GetNode<Sprite2D>("Shadow").Visible = flies;
            fl.Place(new Vector2(crow.X, crow.Y + .3f), crow.Height, crow.Tag, crow.FacingLeft, 1f);
        }

        foreach (var m in wildlife.Movers)
        {
            if (m.Kind == Kind.Firefly)
            {
                // a firefly is just a light: no Flier, only its place and glow
                var fly = Find(m, () => firefly.Instantiate<Node2D>());
                // Tiles are 32 pixels; height is subtracted from y so a firefly rises on screen as
                // it climbs.
                fly.Position = new Vector2(m.X, m.Y + .3f - m.Height) * MapScene.Tile;
                fly.Modulate = new Color(fly.Modulate, m.Glow); // alpha is the glow
                continue;
            }
            Flier mover =
                m.Kind == Kind.Bat ? FlierFor(m, bat)
                : m.Kind == Kind.Hawk ? FlierFor(m, hawk, new Vector2(1.2f, .4f), .18f)
                : FlierFor(m, butterfly);
            mover.ZIndex = AirZ;
            mover.Place(new Vector2(m.X, m.Y + .3f), m.Height, m.Tag, m.FacingLeft, m.Alpha);
        }

        foreach (var j in wildlife.Jumps)
        {
            if (j.Height >= 0f)
                FlierFor(j, fish).Place(new Vector2(j.X + j.Along, j.Y + .5f), j.Height, "idle", j.FacingLeft, 1f);
            else  // it landed: the fish goes, a ring shows
            {
                // Only the fish sprite is freed here; the ring under its own key stays until a
                // pass no longer sees that jump.
                Forget(j);
                // The ring is keyed by the tuple (jump, "ring"), which compares by value, so the
                // same landed jump keeps finding one splash instead of making a new one each
                // frame.
                FlierFor((j, "ring"), splash).Place(new Vector2(j.X, j.Y + .5f), 0f, "idle", false, 1f);
            }
        }

        // forget whatever this pass did not see, and leak nothing into `shown`.
        // As a list first, because Forget changes the dictionary under the enumerator.
        foreach (var stale in shown.Keys.Where(k => !seen.Contains(k)).ToList())
            Forget(stale);
    }

    /// <summary>
    /// Every flier is keyed by its animal object, so one animal keeps one sprite across frames; the
    /// frames and shadow given here only take effect when the sprite is first made.
    /// </summary>
    Flier FlierFor(object what, SpriteFrames frames, Vector2 shadow = default, float shadowAlpha = 0f) =>
        (Flier)Find(what, () =>
        {
            var f = flier.Instantiate<Flier>();
            AddChild(f);
            f.Setup(frames, shadow, shadowAlpha);
            return f;
        }, added: true);

    /// <summary>
    /// Marks the key as seen this pass even when its node already exists, so the sweep at the end
    /// of ShowAll keeps it.
    /// </summary>
    Node2D Find(object what, Func<Node2D> make, bool added = false)
    {
        seen.Add(what);
        if (!shown.TryGetValue(what, out Node2D node))
        {
            node = make();
            // A maker that adds its own node passes added: true, or the node would be added to the
            // tree twice.
            if (!added) AddChild(node); // fliers are added to the tree by their maker
            shown[what] = node;
        }
        return node;
    }

    void Forget(object what)
    {
        if (shown.Remove(what, out Node2D gone))
            gone.QueueFree();
    }
}
