/*
 * Draws one animated sprite lifted above a ground point in tile units, with an optional ground
 * shadow. Setup runs after _Ready to pick the frames and size the shadow; Place can run every
 * frame to move the node and to lift, turn and fade the body.
 */
using Godot;

namespace AdventureMMO.World;

// One upright sprite drawn at a height over a ground point, with an
// optional shadow left on the ground.
public partial class Flier : Node2D
{
    private const int Tile = MapScene.Tile;
    private AnimatedSprite2D body;
    private Sprite2D shadow;

    public override void _Ready()
    {
        body = GetNode<AnimatedSprite2D>("Body");
        shadow = GetNode<Sprite2D>("Shadow");
    }

    public void Setup(SpriteFrames frames, Vector2 shadowTiles = default, float shadowAlpha = 0)
    {
        body.SpriteFrames = frames;
        shadow.Visible = shadowAlpha > 0;
        if (shadow.Visible)
        {
            // Shadow tiles become pixels, then are divided by texture pixels, so a 2 by 1 tile
            // shadow on a one-tile-square texture scales by (2, 1).
            shadow.Scale = shadowTiles * Tile / shadow.Texture.GetSize();
            shadow.Modulate = new Color(0, 0, 0, shadowAlpha);
        }
    }

    public void Place(Vector2 ground, float height, string tag, bool facingLeft, float alpha = 1)
    {
        Position = ground * Tile;
        if (body.SpriteFrames is { } frames && frames.HasAnimation(tag))
        {
            // Replaying only on a new tag or a stopped animation keeps per-frame calls from
            // restarting it.
            if (body.Animation != tag || !body.IsPlaying())
                body.Play(tag);
            var feet = Art.FrameSize(frames, tag);
            // Puts the frame's bottom centre on the node origin, so the height lift is measured
            // from the feet.
            body.Offset = new Vector2(-feet.X / 2, -feet.Y);
        }
        body.Position = new Vector2(0, -height * Tile);
        body.FlipH = facingLeft;
        body.Modulate = new Color(1, 1, 1, alpha);
        shadow.SelfModulate = new Color(1, 1, 1, alpha);
    }
}
