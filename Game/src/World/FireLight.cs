using Godot;

namespace AdventureMMO.World;

// Makes a campfire. Two cones: `clear` cancels the night's colour filter,
// `glow` is a soft wash that grows with the darkness. Both scale from one
// radius and both ride the flicker. Switched off in daylight.
[Tool]
public partial class FireLight : Node2D
{
    private const int Pixels = MapScene.Tile;
    private const float GlowReach = 0.7f;
    private const float GlowStrength = 0.3f;

    // Flicker harder and faster, like a torch, instead of a campfire's
    // slower breath.
    [Export] public bool Torch { get; set; }

    // How big the fire is, in tiles the cone reaches out.
    [Export] public float RadiusTiles { get; set; } = 5f;

    // So two fires do not breathe in lockstep.
    [Export] public float Phase { get; set; }

    private PointLight2D clear;
    private PointLight2D glow;
    private DayNight dayNight;
    private float seconds;

    public override void _Ready()
    {
        clear = GetNode<PointLight2D>("Clear");
        glow = GetNode<PointLight2D>("Glow");

        // In the editor only the light nodes are fetched, so no sound starts while editing.
        if (Engine.IsEditorHint())
            return;

        if (GetNodeOrNull<AudioStreamPlayer2D>("Crackle") is { } crackle)
        {
            SoundBoard.Loop(crackle.Stream);
        }
    }

    public override void _ExitTree() => GetNodeOrNull<AudioStreamPlayer2D>("Crackle")?.Stop();

    public override void _Process(double delta)
    {
        if (Engine.IsEditorHint())
            return;
        seconds += (float)delta;
        // Looked up lazily each frame until found, since the day/night node may enter the tree
        // after this fire.
        dayNight ??= GetTree().GetFirstNodeInGroup(DayNight.Group) as DayNight;
        var darkness = dayNight?.Darkness ?? 0f;
        // A hidden fire or daylight turns both lights off and skips the flicker work below.
        var lit = darkness > 0 && IsVisibleInTree();
        clear.Enabled = lit;
        glow.Enabled = lit;
        if (!lit)
            return;

        // Two sines at unrelated rates so the flicker never repeats visibly; the torch swings up
        // to about ±10%, the campfire ±6.5%.
        var breath = Torch
            ? 1 + 0.06f * Mathf.Sin(seconds * 9 + Phase) + 0.04f * Mathf.Sin(seconds * 17 + Phase)
            : 1 + 0.04f * Mathf.Sin(seconds * 7 + Phase) + 0.025f * Mathf.Sin(seconds * 13 + Phase);
        // Texture scale that makes the cone span the radius both ways: 5 tiles on a 256-pixel
        // texture gives 2*5*32/256 = 1.25, times the breath.
        var scale = 2 * RadiusTiles * Pixels / clear.Texture.GetWidth() * breath;
        clear.TextureScale = scale;
        // Cancel the night tint inside the cone with its complement colour.
        var night = dayNight.Color;
        clear.Color = new Color(1 - night.R, 1 - night.G, 1 - night.B, 1f);
        glow.TextureScale = scale * GlowReach;
        glow.Energy = GlowStrength * darkness;
    }
}
