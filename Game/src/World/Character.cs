using System;
using AdventureMMO.Data;
using AdventureMMO.Protocol;
using Godot;

namespace AdventureMMO.World;

/// <summary>Someone's body: a player, a monster or a dropped item lying around.</summary>
public partial class Character : Node2D
{
    private const int Pixels = MapScene.Tile;
    private const float StopSeconds = 0.12f;
    private static readonly Color OtherPlayerTint = new(0.6f, 0.8f, 1f);
    private static readonly Color UnknownTint = new(1f, 0.3f, 1f);
    private static readonly Color BodyTint = new(0.5f, 0.5f, 0.5f);
    private static readonly Color DamageColor = new(1f, 0.9f, 0.4f);
    private static readonly Color HurtColor = new(1f, 0.35f, 0.3f);
    private static readonly Color MissColor = new(0.75f, 0.75f, 0.75f);

    /// <summary>How long one butchering lasts, which the bar copies.</summary>
    public float ButcherSeconds { get; set; } = 2f;
    /// <summary>How long the craft in hand takes (0, its bar stays off).</summary>
    public float CraftSeconds { get; set; } = 0;

    /// <summary>What it is doing - a thing that lasts, server times it.</summary>
    public Pose Pose => pose;
    /// <summary>How long the current pose has lasted, which the work bar fills from.</summary>
    public float PoseSeconds => poseSeconds;
    /// <summary>Where a strike comes from - the middle of the feet, which is
    /// the point a noise reaches in a direction.</summary>
    public Vector2 SoundTile =>
        GlideTile + new Vector2(SpriteSize.X / Pixels / 2f, 0.5f);

    private AnimatedSprite2D body = null!;
    private Sprite2D spear = null!;
    private AnimatedSprite2D torch = null!;
    private Control bars = null!;
    private ProgressBar hunger = null!, thirst = null!, stamina = null!, work = null!;
    private ScreenText nameTag = null!;
    private ProgressBar health = null!;
    private ReferenceRect targetFrame = null!;
    private Area2D pick = null!;
    private RectangleShape2D pickShape = null!;
    private int healthNow, maxHealth;
    private int staminaNow = -1;
    private bool targeted;
    public long EntityId { get; private set; }
    public Kind What { get; private set; }
    public string Appearance { get; private set; } = "";
    public string DisplayName { get; private set; } = "";
    public bool Dead { get; private set; }
    /// <summary>The tile it is standing on, not the pixel it has drifted to.</summary>
    public Vector2I Tile { get; private set; }
    public Vector2 SpriteSize { get; private set; } = new(Pixels, Pixels);

    private Tween? glide;
    private float stepSeconds;
    private float walkStepSeconds;
    private float sinceMoved = StopSeconds;
    private string facing = "down";
    private bool facingLeft;
    // What it is doing - a thing that lasts, server times it.
    private Pose pose;
    private float poseSeconds;
    private bool lit;
    private string held = "";

    /// <summary>Whether the stamina bar is shown above this body.</summary>
    public bool ShowStamina { get; set; }

    /// <summary>Whether a left-click can be an attack on it.</summary>
    public bool CanBeTargeted => What == Kind.Animal && !Dead;

    /// <summary>A body from the character scene, filled in before it enters the tree.</summary>
    /// <param name="what">Which kind of body this is.</param>
    /// <param name="appearance">The appearance it was made from.</param>
    /// <param name="name">What to call them on screen (blank for nobody).</param>
    /// <param name="tile">The tile to stand it on, snapped and not glided.</param>
    /// <param name="frames">The frames this body shows.</param>
    public static Character Make(
        long id, Kind what, string appearance, string name, Vector2I tile, SpriteFrames? frames,
        float walkStepSeconds, int health = 0, int maxHealth = 0)
    {
        // Make runs before the node enters the tree, so child nodes are not fetched yet; the
        // frames wait in pendingFrames until _Ready can show them.
        var character = GD.Load<PackedScene>("res://scenes/Character.tscn").Instantiate<Character>();
        character.EntityId = id;
        character.healthNow = health;
        character.maxHealth = maxHealth;
        character.What = what;
        character.Appearance = appearance;
        character.DisplayName = name;
        character.Tile = tile;
        character.walkStepSeconds = walkStepSeconds;
        character.stepSeconds = walkStepSeconds;
        character.Position = Feet(tile);
        character.pendingFrames = frames;
        return character;
    }

    public override void _Ready()
    {
        body = GetNode<AnimatedSprite2D>("Body");
        spear = GetNode<Sprite2D>("Spear");
        torch = GetNode<AnimatedSprite2D>("Torch");
        torchLight = GetNode<FireLight>("TorchLight");
        // A per-entity offset so torches lit side by side do not flicker in step; ids 1 and 98
        // share a phase, 97 apart.
        torchLight.Phase = EntityId % 97 * 0.7f;
        bars = GetNode<Control>("Bars");
        hunger = GetNode<ProgressBar>("Bars/Hunger");
        thirst = GetNode<ProgressBar>("Bars/Thirst");
        stamina = GetNode<ProgressBar>("Bars/Stamina");
        work = GetNode<ProgressBar>("Bars/Work");
        nameTag = GetNode<ScreenText>("NameTag");
        health = GetNode<ProgressBar>("Bars/Health");
        targetFrame = GetNode<ReferenceRect>("TargetFrame");
        pick = GetNode<Area2D>("Pick");
        pickShape = (RectangleShape2D)GetNode<CollisionShape2D>("Pick/Shape").Shape;
        pick.InputPickable = What == Kind.Animal;
        nameTag.Label.Text = DisplayName;
        nameTag.Label.ThemeTypeVariation = What == Kind.You
            ? "OwnNameLabel"
            : What == Kind.Animal ? "MonsterNameLabel" : "NameLabel";
        nameTag.Visible = What != Kind.Item;
        if (What == Kind.Item)
        {
            ShowItem(pendingFrames);
        }
        else
        {
            ShowBody(pendingFrames, What == Kind.Player ? OtherPlayerTint : Colors.White);
        }
        Animate();
    }

    /// <summary>The feet of the tile, where a body stands by default.</summary>
    private static Vector2 Feet(Vector2I tile) =>
        new(tile.X * Pixels, (tile.Y + 1) * Pixels);

    /// <summary>Whether the glide to the current tile has finished.</summary>
    public bool Arrived => glide is null || !glide.IsRunning();

    /// <summary>Where a body is drawn while the glide carries it between tiles.</summary>
    public Vector2 GlideTile => new(Position.X / Pixels, Position.Y / Pixels - 1);

    /// <summary>The frames Make was given, shown once the node is ready.</summary>
    private SpriteFrames? pendingFrames;

    private void ShowBody(SpriteFrames? frames, Color tint)
    {
        // A frame set the server names but the data lacks falls back to the player sprite in a
        // loud tint, so the body still shows up.
        if (frames is null)
        {
            // A body the server names but the data no longer does.
            frames = Art.Frames("sprites/player.png");
            tint = UnknownTint;
        }
        body.SpriteFrames = frames;
        body.Modulate = tint;
        if (frames is not null)
        {
            // The first animation's frame size sets the body size, and everything below hangs off
            // it; a 32x48 body has its sprite drawn from y = -48 up from the feet.
            SpriteSize = Art.FrameSize(frames, frames.GetAnimationNames()[0]);
        }
        body.Position = new Vector2(0, -SpriteSize.Y);
        pickShape.Size = SpriteSize;
        pick.Position = new Vector2(SpriteSize.X / 2, -SpriteSize.Y / 2);
        targetFrame.Position = new Vector2(0, -SpriteSize.Y);
        targetFrame.Size = SpriteSize;
        nameTag.Position = new Vector2(SpriteSize.X / 2, -SpriteSize.Y);
    }

    /// <summary>What an item lying on the ground looks like: its icon at a fixed
    /// small size, with the name hovering above.</summary>
    private void ShowItem(SpriteFrames? icon)
    {
        body.SpriteFrames = icon;
        // Icons are scaled to 16x16 whatever their source size: a 32x32 icon gets scale 0.5; a
        // missing icon counts as 16x16, scale 1.
        var size = icon is null ? new Vector2(16, 16) : Art.FrameSize(icon, Art.Idle(icon));
        body.Scale = new Vector2(16, 16) / size;
        body.Position = new Vector2(Pixels / 4f, -0.7f * Pixels);
        // An item's size is fixed rather than read from the icon, so the bars and name tag sit at
        // the same height over every item.
        SpriteSize = new Vector2(Pixels, 0.6f * Pixels);
        nameTag.Position = new Vector2(Pixels / 2f, -0.4f * Pixels);
    }

    /// <summary>A step onto the next tile, gliding while they walk.</summary>
    public void StepTo(Vector2I tile, float seconds)
    {
        var step = tile - Tile;
        if (step != Vector2I.Zero)
        {
            facing = step.X != 0 ? "side" : step.Y < 0 ? "up" : "down";
            if (step.X != 0)
            {
                facingLeft = step.X < 0;
            }
        }
        Tile = tile;
        // The old glide is killed before a new one starts; two tweens on position would fight and
        // the body would stutter.
        glide?.Kill();
        // A step that is not a step (a block between, a portal)
        if (Math.Abs(step.X) + Math.Abs(step.Y) > 1)
        {
            SnapTo(tile);
            return;
        }
        stepSeconds = seconds;
        glide = CreateTween();
        glide.TweenProperty(this, "position", Feet(tile), seconds);
        // Resetting here keeps the walk animation on from the first frame, before _Process sees
        // the glide running.
        sinceMoved = 0;
    }

    /// <summary>An appearing, a portal, an unreadable step: no transition between tiles.</summary>
    public void SnapTo(Vector2I tile)
    {
        glide?.Kill();
        glide = null;
        Tile = tile;
        Position = Feet(tile);
    }

    /// <summary>Turns to face a direction without moving.</summary>
    public void Face(Direction direction)
    {
        (facing, facingLeft) = direction switch
        {
            Direction.North => ("up", facingLeft),
            Direction.South => ("down", facingLeft),
            Direction.West => ("side", true),
            _ => ("side", false),
        };
    }

    /// <summary>What it is doing, held until the server says otherwise. Restarts
    /// the animation when it changes - one clock, though, so steps that happen in
    /// between do not push it back to the first frame.</summary>
    public void SetPose(Pose next, int toward)
    {
        // Once dead the pose stays as Die left it; later poses from the server are ignored.
        if (Dead)
        {
            return;                    // what the death left on it
        }
        if (next != pose)
        {
            pose = next;
            poseSeconds = 0;
            // Only bodies whose frames have an animation for the pose restart it; others keep the
            // current one and Animate falls back to idle or walk.
            if (body.SpriteFrames?.HasAnimation(Codes.Tag(next)) == true)
            {
                body.Play(Codes.Tag(next));
                body.Frame = 0;
            }
        }
        // Every pose but idle is drawn side-on; toward 0 keeps the side it already faced.
        if (next != Pose.None)
        {
            facing = "side";
            if (toward != 0)
            {
                facingLeft = toward < 0;
            }
        }
    }

    /// <summary>The needs bars (-1 for a body without one).</summary>
    public void SetNeeds(int hungerPercent, int thirstPercent, int staminaPercent)
    {
        // A negative hunger hides both hunger and thirst; thirst's own value does not decide its
        // visibility.
        hunger.Visible = hungerPercent >= 0;
        thirst.Visible = hungerPercent >= 0;
        hunger.Value = hungerPercent;
        thirst.Value = thirstPercent;
        // Stamina is kept apart because its visibility is decided each frame in _Process, together
        // with ShowStamina and death.
        staminaNow = staminaPercent;
        stamina.Value = staminaPercent;
    }

    /// <summary>What it holds in hand (blank for nothing).</summary>
    public void SetHeld(string item, ItemTypes items)
    {
        held = item;
        // An unknown item or missing sprite leaves the last texture in place; the spear only hides
        // once held is blank.
        if (item.Length > 0 && items.Get(item) is { } type &&
            Art.Frames(type.Sprite) is { } frames)
        {
            spear.Texture = frames.GetFrameTexture(Art.Idle(frames), 0);
        }
    }

    /// <summary>Torch lit/unlit, their copy of it.</summary>
    public void SetLit(bool isLit, ItemTypes items)
    {
        lit = isLit;
        torchLight.Visible = lit && !Dead;
        // The torch frames load once, on the first lighting, and are kept after it goes out.
        if (lit && torch.SpriteFrames is null && items.Get(ItemTypes.Torch) is { } type)
        {
            torch.SpriteFrames = Art.Frames(type.Sprite);
            torch.Play("lit");
        }
    }

    /// <summary>Dead where they stood - the corpse is its own body.</summary>
    public void Die(SpriteFrames? deadFrames)
    {
        Dead = true;
        pose = Pose.None;
        nameTag.Visible = false;
        bubble?.Hide();
        torchLight.Visible = false;
        bars.Visible = false;
        targeted = false;
        targetFrame.Visible = false;
        if (deadFrames is not null)
        {
            ShowBody(deadFrames, Colors.White);
            // Dead frames replace the body and stop on their first frame; without them the living
            // sprite is greyed and frozen.
            body.Play(Art.Idle(deadFrames));
        }
        else
        {
            body.Modulate = BodyTint;
        }
        body.Pause();
        body.Frame = 0;
    }

    /// <summary>A "!" over their head.</summary>
    public void Alarm()
    {
        Float("!", Colors.White);
    }

    /// <summary>A short text rising from where the name tag sits.</summary>
    public void Float(string text, Color color)
    {
        var floating = FloatingText.Make(text, color);
        floating.Position = nameTag.Position;
        AddChild(floating);
    }

    /// <summary>Someone's words above them (global talk stands out).</summary>
    private ScreenText? bubble;
    private FireLight torchLight = null!;
    private Tween? bubbleFade;
    private const float BubbleSeconds = 6f;

    /// <summary>Anything on their bubble (empty when covered) - a hook for tests.</summary>
    public string Saying => bubble is { Visible: true } ? bubble.Label.Text : "";

    public void Say(string text, bool global)
    {
        if (Dead)
        {
            return;
        }
        if (bubble is null)
        {
            // The bubble is made on the first thing said and reused after, so each body has at
            // most one.
            bubble = GD.Load<PackedScene>("res://scenes/SpeechBubble.tscn").Instantiate<ScreenText>();
            AddChild(bubble);
        }
        bubble.Position = nameTag.Position;
        bubble.Label.Text = text;
        bubble.Label.ThemeTypeVariation = global ? "BubbleGlobalLabel" : "BubbleLabel";
        // Opacity comes back to full because the last fade left it at 0.
        bubble.Modulate = Colors.White;
        bubble.Visible = true;
        // A new line restarts the timer: it shows for five seconds, fades over one, then hides.
        bubbleFade?.Kill();
        bubbleFade = bubble.CreateTween();
        bubbleFade.TweenProperty(bubble, "modulate:a", 0f, 1)
            .SetDelay(BubbleSeconds - 1);
        bubbleFade.TweenCallback(Callable.From(bubble.Hide));
    }

    /// <summary>Damage the server reports, as a floating number - in the hurt
    /// colour on the player's own body. 0 on anyone else is a miss.</summary>
    public void Damaged(int damage, int healthLeft, int max)
    {
        // Zero damage on anyone but the player's own body is a miss with no health change; on the
        // player it shows as -0 and still updates health.
        if (damage == 0 && What != Kind.You)
        {
            Float("miss", MissColor);
            return;
        }
        Float($"-{damage}", What == Kind.You ? HurtColor : DamageColor);
        SetHealth(healthLeft, max);
    }

    /// <summary>Health as the server reports it, which the bar shows.</summary>
    public void SetHealth(int healthLeft, int max)
    {
        healthNow = healthLeft;
        maxHealth = max;
    }

    /// <summary>Who the player has selected - their frame and their health bar show.</summary>
    public void SetTargeted(bool isTarget)
    {
        targeted = isTarget;
    }

    /// <summary>Shows or hides the name tag; the dead and the nameless never show one.</summary>
    public void ShowName(bool show)
    {
        nameTag.Visible = show && !Dead && DisplayName.Length > 0;
    }

    public override void _Process(double delta)
    {
        var seconds = (float)delta;
        // The pose clock runs through steps too, so the work bar keeps filling while the body
        // glides.
        poseSeconds += seconds;
        // sinceMoved only counts once the glide ends, so short gaps between steps under
        // StopSeconds keep the walk animation going.
        if (Arrived)
        {
            sinceMoved += seconds;
        }
        else
        {
            sinceMoved = 0;
        }
        if (!Dead && What != Kind.Item)
        {
            Animate();
        }
        // The work bar shows for any person butchering, but crafting only on the player's own
        // body, since only its CraftSeconds is known.
        work.Visible = (What == Kind.You || What == Kind.Player) &&
            (pose == Pose.Butcher || pose == Pose.Craft && What == Kind.You && CraftSeconds > 0);
        if (work.Visible)
        {
            // Capped at 100 so a pose the server holds past the expected length stays full; with
            // ButcherSeconds 2 and 1.5 seconds gone it reads 75.
            work.Value = Math.Min(100f,
                poseSeconds / (pose == Pose.Craft ? CraftSeconds : ButcherSeconds) * 100f);
        }
        // Health shows for players and monsters with a known maximum, once hurt or while targeted.
        health.Visible = (What == Kind.Player || What == Kind.Animal) && maxHealth > 0 &&
            (healthNow < maxHealth || targeted);
        health.Value = maxHealth > 0 ? 100.0 * healthNow / maxHealth : 0;
        targetFrame.Visible = targeted && !Dead;
        stamina.Visible = ShowStamina && staminaNow >= 0 && !Dead;
        // The bar stack shrinks to its visible bars before being centred above the head, so hidden
        // bars leave no gap.
        bars.ResetSize();
        bars.Position = new Vector2((SpriteSize.X - bars.Size.X) / 2,
            -SpriteSize.Y - 0.02f * Pixels - bars.Size.Y);
    }

    /// <summary>Picks the animation for what it is doing, which way it looks and
    /// whether it is walking; only people standing still show what they hold.</summary>
    private void Animate()
    {
        var frames = body.SpriteFrames;
        if (frames is null || Dead)
        {
            return;
        }
        // Walking beats a pose, so a body stepping mid-pose shows walk and takes up the pose once
        // it stands.
        var walking = sinceMoved < StopSeconds;
        var upright = pose == Pose.None && (What == Kind.You || What == Kind.Player);
        spear.Visible = upright && held.Length > 0 && spear.Texture is not null;
        torch.Visible = upright && lit && torch.SpriteFrames is not null;
        if (!walking && pose != Pose.None && frames.HasAnimation(Codes.Tag(pose)))
        {
            Play(Codes.Tag(pose), facingLeft, 1f);
            return;
        }
        var plain = walking ? "walk" : "idle";
        var facingName = plain + "_" + facing;
        var hasFacing = frames.HasAnimation(facingName);
        var animation = hasFacing ? facingName : frames.HasAnimation(plain) ? plain : Art.Idle(frames);
        // Side animations face right and are flipped for left; a sheet with no facing animations
        // flips whatever plays.
        var flip = facingLeft && (!hasFacing || facing == "side");
        // Steps shorter than the normal walk speed the animation up: a walk of 0.3 s at 0.15 s
        // plays at 2x. The floor of 0.01 s keeps a zero step finite.
        Play(animation, flip, walking ? walkStepSeconds / Math.Max(0.01f, stepSeconds) : 1f);
        HoldInHand(flip);
    }

    private void Play(string animation, bool flip, float speed)
    {
        body.FlipH = flip;
        body.SpeedScale = speed;
        // Play only restarts on a new animation or a stopped one, so calling it each frame does
        // not reset it to frame 0.
        if (body.Animation != animation || !body.IsPlaying())
        {
            body.Play(animation);
        }
    }

    /// <summary>Moves the held item and the torch to the hand on the side it faces.</summary>
    private void HoldInHand(bool left)
    {
        spear.FlipH = left;
        spear.Position = new Vector2((left ? -0.25f : 0.15f) * Pixels, -1.4f * Pixels);
        torch.FlipH = left;
        torch.Position = new Vector2((left ? 0.05f : 0.5f) * Pixels, -Pixels);
    }

    /// <summary>Which body this is.</summary>
    public enum Kind
    {
        /// <summary>The player's own body.</summary>
        You,

        /// <summary>Someone else: the server names them.</summary>
        Player,

        /// <summary>A monster, which can be targeted and attacked.</summary>
        Animal,

        /// <summary>An item lying on the ground.</summary>
        Item,
    }
}
