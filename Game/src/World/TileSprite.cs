using Godot;

namespace AdventureMMO.World;

/// <summary>
/// One sprite in the world: something the player can walk near and act on. It keeps the
/// idle art and can swap it to the picked-clean art.
/// </summary>
[Tool]
public partial class TileSprite : AnimatedSprite2D
{
    /// Pixels per side of one tile.
    const int Pixels = MapScene.Tile;

    /// Art taller than this many tiles counts as a tall model.
    public const float TallTiles = 2f;

    [Export] public Vector2I Tile { get; set; }

    /// The art being walked up to; null until the art does.
    [Export] public SpriteFrames Look { get; set; }

    /// What it looks like once it is picked clean; null and the idle art shows.
    [Export] public SpriteFrames Picked { get; set; }

    /// <summary>What this sprite gives as a noun.</summary>
    [Export] public string Gives { get; set; } = "";

    /// <summary>Which verb the action is (chop / mine / take); the station when it is a
    /// station.</summary>
    [Export] public string Kind { get; set; } = "";
    [Export] public string Station { get; set; } = "";

    public bool IsPicked { get; private set; }

    /// Height of the current art in tiles.
    public float HeightTiles
        => SpriteFrames is null ? 0f : Art.FrameSize(SpriteFrames, Animation).Y / Pixels;

    public bool IsTall => HeightTiles > TallTiles;

    ScreenText nameTag;

    /// Puts the sprite on its feet on its tile and starts it playing.
    public void Stand(SpriteFrames frames)
    {
        SpriteFrames = frames;
        Animation = Art.Idle(frames);

        // The art hangs evenly off the tile horizontally and its feet sit on the bottom
        // edge of the tile.
        Vector2 size = Art.FrameSize(frames, Animation);
        Centered = false;
        // Position is the bottom-centre of the tile: tile (2,3) gives (80, 128) with 32-pixel
        // tiles.
        Position = new Vector2((Tile.X + 0.5f) * Pixels, (Tile.Y + 1) * Pixels);
        // With Centered off, this offset puts the frame's bottom-centre on Position, so art of any
        // size stands on the tile.
        Offset = new Vector2(-size.X / 2f, -size.Y);
        Autoplay = Animation;
    }

    public void SetPicked(bool picked)
    {
        IsPicked = picked;
        // A harvest that has no cleaned-up version keeps its picture.
        if (Picked is not null && Look is not null)
        {
            // Stand re-anchors using the new art's frame size, since picked and idle art may
            // differ in size.
            Stand(picked ? Picked : Look);
            Play();
        }
    }

    /// The word above it.
    public void ShowName(bool show, string name)
    {
        // The tag is created only on first show; hiding before then creates nothing.
        if (show && nameTag is null)
        {
            nameTag = GD.Load<PackedScene>("res://scenes/NameTag.tscn").Instantiate<ScreenText>();
            // The tag is drawn above the sprite it names.
            nameTag.ZIndex = 20;
            AddChild(nameTag);
        }
        if (nameTag is not null)
        {
            nameTag.Visible = show;
            nameTag.Label.Text = name;
            // The tag sits 0.6 tiles (about 19 pixels) above the tile's bottom edge.
            nameTag.Position = new Vector2(0f, -Pixels * 0.6f);
        }
    }

    /// True when the given tile position lies within the art above the sprite's tile,
    /// inside the columns the art covers.
    public bool IsBehind(Vector2 at)
    {
        // With no art the sprite counts as one tile wide, so width is never zero.
        float width = SpriteFrames is null ? 1f : Art.FrameSize(SpriteFrames, Animation).X / Pixels;
        float left = Tile.X + 0.5f - width / 2f;
        // Only rows strictly above the sprite's own tile count, and the art's height bounds how
        // far up; the X test uses the position's column centre, so a 3-tile-wide art on tile X=10
        // covers centres between 9.5 and 12.5.
        return at.Y < Tile.Y && at.Y > Tile.Y - HeightTiles && at.X + 0.5f > left && at.X + 0.5f < left + width;
    }
}
