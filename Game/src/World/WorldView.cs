using System;
using System.Collections.Generic;
using System.Linq;
using AdventureMMO.Map;
using AdventureMMO.Data;
using Godot;
using AdventureMMO.Protocol;
using AdventureMMO.Rules;

namespace AdventureMMO.World;

/// <summary>
/// The world around your character, drawn on screen.
/// Its map is there in full; the camera shows only part of it.
/// </summary>
public partial class WorldView : Node2D
{
    const int Tile = MapScene.Tile;
    const float BehindAlpha = 0.45f;
    const float NameTiles = 3;
    const float MinZoom = 0.5f;

    // The most ground that may be on screen at all.
    const int MaxViewTilesWide = 48;
    const int MaxViewTilesHigh = 28;

    // A character walks a tile in this long.
    const float WalkStepSeconds = 0.35f;

    readonly Dictionary<long, Character> others = new();
    TiledMap map = null!;
    MapScene scene = null!;
    Node2D lying = null!;
    Camera2D camera = null!;
    Character player = null!;
    long playerId;
    float zoom = 1f;
    MonsterTypes monsters = null!;
    ItemTypes items = null!;
    readonly List<TileSprite> tallSprites = [];
    readonly Dictionary<Vector2I, TileSprite> plants = new();
    readonly List<(int X, int Y)> trees = [];
    readonly List<(int X, int Y, string Station)> stations = [];
    long targetId;
    SoundBoard sounds = null!;
    WildlifeView wildlife = null!;
    readonly HashSet<Character> underMouse = new();
    AiDebugView aiDebug = null!;

    /// What the player clicked at: zero when nothing.
    public long TargetId => targetId;

    /// <summary>The closest thing in view that can be targeted.</summary>
    public Character? NearestAnimal => others.Values
        .Where(c => c.CanBeTargeted)
        .OrderBy(c => c.GlideTile.DistanceTo(player.GlideTile))
        .FirstOrDefault();

    /// <summary>What the mouse is over that can be targeted.</summary>
    public Character? AnimalUnderMouse =>
        underMouse.FirstOrDefault(c => c.CanBeTargeted && IsInstanceValid(c));

    /// <summary>The body on the ground the mouse is over.</summary>
    public Character? BodyUnderMouse =>
        underMouse.FirstOrDefault(c => c.Dead && IsInstanceValid(c));

    /// <summary>What the player can do from where they stand: a body, a plant or a tree in reach.</summary>
    public Reach.Action Reachable()
    {
        var at = player.Tile;
        return Reach.Choose(at.X, at.Y,
            others.Values
                .Where(o => o.Dead && o.What == Character.Kind.Animal)
                .Select(o => new Reach.Body(o.EntityId, o.Tile.X, o.Tile.Y,
                    Math.Max(1, (int)Math.Round(o.SpriteSize.X / Tile)))),
            plants.Values.Select(p => (p.Tile.X, p.Tile.Y, p.IsPicked)),
            trees);
    }

    // What is near enough to shape a blade on or light a fire with,
    // wherever it came from.
    public bool NearStation(string station) =>
        Recipe.Near(station, player.Tile.X, player.Tile.Y, stations);

    /// <summary>
    /// The monsters the server sends this client, and what they are
    /// called and look like.
    /// </summary>
    public MonsterTypes Monsters => monsters;

    /// <summary>What a thing you can carry or wear looks like.</summary>
    public ItemTypes Items => items;

    /// <summary>The map the world was built from.</summary>
    public TiledMap Map => map;

    /// <summary>The player's own character.</summary>
    public Character Player => player;

    /// <summary>Everyone and everything else that is in view now.</summary>
    public int OthersInView => others.Count;

    /// <summary>Only players, never a monster.</summary>
    public int PlayersInView => others.Values.Count(o => o.What == Character.Kind.Player);

    /// <summary>Only living animals; bodies on the ground are not counted.</summary>
    public int AnimalsInView =>
        others.Values.Count(o => o.What == Character.Kind.Animal && !o.Dead);

    /// <summary>What the server sent for the debug display.</summary>
    public AiDebugView AiDebug => aiDebug;
    /// <summary>
    /// Groups are keyed by body, by item, or otherwise by appearance. For example, a result might
    /// read "2 wolf, 1 body".
    /// </summary>
    public string Summary =>
        scene.Summary + "; in view: " + string.Join(", ", others.Values.GroupBy(o =>
            o.Dead ? "body" : o.What == Character.Kind.Item ? "item" : o.Appearance)
            .Select(g => $"{g.Count()} {g.Key}"));

    /// <summary>Where the camera aims instead of following the player, when set.</summary>
    public Vector2I? LookFrom { get; set; }

    /// <summary>Makes the player and everyone in view, and lays the map out around them.</summary>
    public void Build(TiledMap map, EnterWorld enter)
    {
        this.map = map;
        playerId = enter.PlayerId;

        // A character is a thing you can point at — over an animal (to
        // attack it), over a body (to cook it, later). Off by default;
        // the cost is a broad-phase pick per mouse move.
        GetViewport().PhysicsObjectPicking = true;

        monsters = MonsterTypes.Parse(FileAccess.GetFileAsString("res://assets/data/monsters.csv"));
        items = ItemTypes.Parse(FileAccess.GetFileAsString("res://assets/data/items.csv"));
        scene = GD.Load<PackedScene>($"res://assets/maps/{enter.MapName}.tmx").Instantiate<MapScene>();
        AddChild(scene);
        scene.Attach(map);

        wildlife = new WildlifeView { Name = "Wildlife" };
        scene.AddChild(wildlife);
        // This inserts the node at the index Standing holds, which places it just before Standing
        // among the scene's children. Wildlife and bodies are therefore drawn beneath the
        // characters who stand.
        scene.MoveChild(wildlife, scene.Standing.GetIndex());
        aiDebug = new AiDebugView { Name = "AiDebug" };
        AddChild(aiDebug);
        aiDebug.Setup(monsters, id => others.GetValueOrDefault(id));

        lying = new Node2D { Name = "Lying" };
        scene.AddChild(lying);
        // This is moved after wildlife is placed, so it also takes Standing's index and ends up
        // between wildlife and Standing.
        scene.MoveChild(lying, scene.Standing.GetIndex());

        foreach (var sprite in scene.TileSprites)
        {
            if (sprite.IsTall) { tallSprites.Add(sprite); }
            if (sprite.Gives.Length > 0) { plants[sprite.Tile] = sprite; }
            if (sprite.Kind == "tree") { trees.Add((sprite.Tile.X, sprite.Tile.Y)); }
            if (sprite.Station.Length > 0) { stations.Add((sprite.Tile.X, sprite.Tile.Y, sprite.Station)); }
        }

        player = Character.Make(0, Character.Kind.You, "player", enter.PlayerName,
            new Vector2I(enter.X, enter.Y), Art.Frames("sprites/player.png"),
            WalkStepSeconds, 0, 0);
        scene.Standing.AddChild(player);
        camera = GetNode<Camera2D>("Camera");
        // The camera is kept within the map's pixel size. The left and top limits are left as set
        // in the scene.
        camera.LimitRight = map.Width * Tile;
        camera.LimitBottom = map.Height * Tile;
        // Index -1 moves the camera to the last child, after the scene and debug nodes added
        // above.
        MoveChild(camera, -1);

        // Eyes follow feet, and the listener where you actually are.
        player.AddChild(new RemoteTransform2D { Name = "CameraFollows",
            RemotePath = camera.GetPath(), Position = new Vector2(16, -16),
            UpdateRotation = false, UpdateScale = false });
        camera.MakeCurrent();
        // A zoom of zero applies the clamp and sets camera.Zoom before the first frame is drawn.
        ZoomBy(0);

        // The ear sits at the same offset as the camera, at the centre of the player's tile, so
        // that what you hear matches what you see.
        var ears = new AudioListener2D { Name = "Ears", Position = new Vector2(16, -16) };
        player.AddChild(ears);
        ears.MakeCurrent();

        sounds = GetNode<SoundBoard>("Sounds");
        sounds.Setup(map, player, GetNode<DayNight>("DayNight"));
        sounds.Howl += Howl;
        wildlife.Setup(this, scene, sounds, GetNode<DayNight>("DayNight"));
    }

    /// <summary>The sounds of the world.</summary>
    public SoundBoard Sounds => sounds;

    /// <summary>The wildlife drawn in the world.</summary>
    public WildlifeView Wildlife => wildlife;

    /// <summary>Where, in sound terms, each animal's body lies.</summary>
    public IReadOnlyDictionary<long, (float X, float Y)> Bodies => others
        .Where(o => o.Value.Dead && o.Value.What == Character.Kind.Animal)
        .ToDictionary(o => o.Key, o => (o.Value.SoundTile.X, o.Value.SoundTile.Y));

    /// <summary>
    /// Where in sound terms every living body is — yours too.
    /// </summary>
    public IReadOnlyList<(float X, float Y)> Scarers => others.Values.Append(player)
        .Where(o => !o.Dead && o.What != Character.Kind.Item)
        .Select(o => (o.SoundTile.X, o.SoundTile.Y))
        .ToList();

    public override void _Process(double delta)
    {
        PoseSounds((float)delta);
        // This runs every frame so that a resized window re-clamps the zoom to its new limits.
        ZoomBy(0);

        // The eyes. A place to look from, when set, wins over the player.
        var eyes = LookFrom ?? player.GlideTile;
        // When a spot is set, the camera is aimed at the centre of that tile. For example, tile
        // (3,4) gives the position (112,144). Clearing LookFrom makes the camera follow the player
        // again.
        player.GetNode<RemoteTransform2D>("CameraFollows").UpdatePosition = LookFrom is null;
        if (LookFrom is { } spot)
        {
            camera.GlobalPosition = new Vector2((spot.X + .5f) * Tile, (spot.Y + .5f) * Tile);
        }

        // Roofs over where the eyes are fade away.
        scene.Roofs?.Update(LookFrom ?? player.Tile, (float)delta);

        foreach (var sprite in tallSprites)
        {
            var wanted = sprite.IsBehind(eyes) ? BehindAlpha : 1;
            // The colour is written only when the alpha differs, so unchanged sprites are not
            // assigned a new colour every frame.
            if (sprite.Modulate.A != wanted)
            {
                sprite.Modulate = new Color(1, 1, 1, wanted);
            }
        }

        // Stamina shows only while the server sends debug data.
        foreach (var o in others.Values)
        {
            o.ShowStamina = aiDebug.ServerSends;

            // An item on the ground is named when you are near it; anyone
            // else is named unless a roof hides them.
            o.ShowName(o.What == Character.Kind.Item ? o.GlideTile.DistanceTo(eyes) <= NameTiles : !(scene.Roofs?.Roofs.Hides(o.Tile.X, o.Tile.Y) ?? false));
        }

        foreach (var plant in plants.Values)
        {
            plant.ShowName(!plant.IsPicked
                && new Vector2(plant.Tile.X, plant.Tile.Y).DistanceTo(eyes) <= NameTiles,
                items.Get(plant.Gives)?.Name ?? "");
        }
    }

    /// <summary>"+" and "-" step it, the wheel does too; the limits stop at what is worth seeing.</summary>
    public override void _UnhandledInput(InputEvent input)
    {
        if (input.IsActionPressed("zoom_in"))
        {
            // The wheel steps in smaller amounts than the keys.
            ZoomBy(input is InputEventMouseButton ? -0.1f : -0.25f);
        }
        else if (input.IsActionPressed("zoom_out"))
        {
            ZoomBy(input is InputEventMouseButton ? 0.1f : 0.25f);
        }
        else { return; }
        GetViewport().SetInputAsHandled();
    }

    /// <summary>Changes how much ground is seen; a positive amount shows more.</summary>
    public void ZoomBy(float amount)
    {
        // Zoom here is the size of the view in screen units per pixel, so the camera's Zoom is its
        // inverse. For example, a zoom of 2 gives a camera Zoom of 0.5, which shows twice the
        // ground.
        var window = GetViewportRect().Size;
        // This is the largest zoom that keeps the view within 48 by 28 tiles, taking whichever
        // axis is tighter. For example, a 1920x1080 window is 60 by 33.75 tiles at zoom 1, so the
        // limit is min(0.8, 0.83), which is 0.8.
        var widest = Mathf.Min(MaxViewTilesWide / (window.X / Tile),
            MaxViewTilesHigh / (window.Y / Tile));
        zoom = Mathf.Clamp(zoom + amount,
            Mathf.Min(MinZoom, widest), widest);
        camera.Zoom = Vector2.One / zoom;
    }

    /// <summary>How much ground is on screen right now, in tiles.</summary>
    public Vector2 TilesInView => GetViewportRect().Size * zoom / Tile;

    /// <summary>A message from the server about anything in view.</summary>
    public void Handle(IMessage message)
    {
        switch (message)
        {
            case EntityAppeared appeared:
                // The player is never one of the others.
                if (appeared.EntityId == playerId)
                {
                    break;
                }
                // Whatever stood for it before, gone.
                if (others.Remove(appeared.EntityId, out var old))
                {
                    old.QueueFree();
                    aiDebug.Forget(appeared.EntityId);
                }
                others[appeared.EntityId] = Appear(appeared);
                break;
            case EntityMoved moved:
                if (others.TryGetValue(moved.EntityId, out var mover))
                {
                    // Steps are counted in server ticks at 20 per second. For example, 7 ticks is
                    // 0.35 seconds, the same as WalkStepSeconds.
                    mover.StepTo(new Vector2I(moved.X, moved.Y), moved.StepTicks / (float)Codec.TicksPerSecond);
                    // An animal with no type on file, or a player, falls back to a 7-tick walk.
                    var step = monsters.Get(mover.Appearance)?.WalkTicks ?? 7;
                    // A step quicker than its walk is heard as running.
                    if (!mover.Dead && Hearing.Step(mover.Appearance, moved.StepTicks < step) is { } stepNoise)
                    {
                        // The sound is placed at the middle of the sprite's width and half a tile
                        // down. For example, a 64-pixel sprite at (10,5) is heard at (11,5.5).
                        sounds.At(stepNoise, new Vector2(moved.X, moved.Y) + new Vector2(mover.SpriteSize.X / Tile / 2, .5f));
                    }
                }
                break;
            case EntityDisappeared disappeared:
                if (others.Remove(disappeared.EntityId, out var gone))
                {
                    gone.QueueFree();
                    aiDebug.Forget(disappeared.EntityId);
                }
                break;
            case EntityPose posed:
                // Find also returns the player, so poses change for yourself as well, but dead
                // bodies ignore pose messages.
                if (Find(posed.EntityId) is { Dead: false } somebody)
                {
                    if (posed.Pose != somebody.Pose)
                    {
                        // A change of pose is heard as the body makes it.
                        foreach (var noise in Hearing.PoseChanged(
                            somebody.Appearance, somebody.Pose, posed.Pose, somebody.PoseSeconds))
                        {
                            sounds.At(noise, somebody.SoundTile);
                        }
                        // The sound of holding the new pose comes right away.
                        poseSoundIn[posed.EntityId] = 0;
                    }
                    somebody.SetPose(posed.Pose, posed.Toward);
                }
                break;
            case EntityNeeds needs:
                if (others.TryGetValue(needs.EntityId, out var hungry))
                {
                    hungry.SetNeeds(needs.HungerPercent, needs.ThirstPercent, needs.StaminaPercent);
                }
                break;
            case EntityHolding holding:
                if (Find(holding.EntityId) is { } wielder)
                {
                    wielder.SetHeld(holding.Item, items);
                }
                break;
            case EntityLight light:
                if (Find(light.EntityId) is { } lamp)
                {
                    lamp.SetLit(light.Lit, items);
                }
                break;
            case EntityAlarm alarm:
                if (others.TryGetValue(alarm.EntityId, out var sounder) && !sounder.Dead)
                {
                    sounder.Alarm();
                    // An alarm is heard where it was given.
                    sounds.At(new Noise("thump", 0.8f, 1f), sounder.SoundTile);
                }
                break;
            case TargetChanged targeted:
                // Whatever was targeted before, no longer.
                Find(targetId)?.SetTargeted(false);
                targetId = targeted.EntityId;
                // An id of zero means no target, and Find returns null for it anyway.
                Find(targetId)?.SetTargeted(targetId != 0);
                break;
            case EntityDamaged damaged:
                if (Find(damaged.EntityId) is not { } hurt)
                {
                    break;
                }
                hurt.Damaged(damaged.Damage, damaged.Health, damaged.MaxHealth);
                // A blow is heard: flat for yourself, right there, and out in
                // the room for anyone else, pitched by what was struck.
                if (hurt == player)
                {
                    sounds.Here(new Noise("hurt"));
                }
                else if (damaged.Damage > 0)
                {
                    var pitch = Hearing.PitchOf(hurt.Appearance);
                    sounds.At(new Noise("hit", 0.6f, pitch, pitch), hurt.SoundTile);
                }
                // A wolf biting close by snaps its jaws too.
                if (damaged.Damage > 0 && BiterNear(hurt.GlideTile))
                {
                    sounds.At(new Noise("snap", hurt == player ? .6f : .5f), hurt.SoundTile);
                }
                break;
            case EntityHealth healthChanged:
                if (Find(healthChanged.EntityId) is { } weakened)
                {
                    weakened.SetHealth(healthChanged.Health, healthChanged.MaxHealth);
                }
                break;
            case PlayerDied:
                sounds.Here(new Noise("death"));
                Find(targetId)?.SetTargeted(false);
                targetId = 0;
                break;
            case PlayerRespawned respawned:
                player.SnapTo(new Vector2I(respawned.X, respawned.Y));
                break;
            case EntityDied died:
                if (others.TryGetValue(died.EntityId, out var dying))
                {
                    // Its tick is over, and it cannot be asked about later.
                    aiDebug.Forget(died.EntityId);
                    // Its death is heard where it fell.
                    sounds.At(Hearing.Died(dying.Appearance), dying.SoundTile);
                    var monster = monsters.Get(dying.Appearance);
                    // A type with no dead sprite passes null, and an unknown type does the same.
                    dying.Die(monster == null ? null : Art.Frames(monster.DeadSprite));
                    // The global transform is kept so that the body stays where it fell while it
                    // moves under the Lying layer.
                    dying.Reparent(lying, keepGlobalTransform: true);
                }
                break;
            case PlantState plantState:
                if (plants.TryGetValue(new Vector2I(plantState.X, plantState.Y), out var plant))
                {
                    plant.SetPicked(plantState.Picked);
                }
                break;
            // These messages only feed the debug view and do not change what is drawn here.
            case EntityGoal or EntityAnchor or EntityPerception:
                aiDebug.Handle(message);
                break;
            case TileChanged changed:
                scene.ChangeGround(changed.X, changed.Y, changed.TileGid);
                break;
        }
    }

    /// <summary>Something spoken aloud, or through the whole world.</summary>
    public void Say(long id, string text, bool global) => Find(id)?.Say(text, global);

    /// The sound of the pose each living body in view holds, on its own
    /// interval, counted down frame by frame.
    readonly Dictionary<long, float> poseSoundIn = new();
    readonly Random random = new();

    void PoseSounds(float delta)
    {
        foreach (var (id, who) in others)
        {
            // Dead bodies keep their countdown entry but are skipped. Entries are never removed,
            // even when the entity goes.
            if (who.Dead)
            {
                continue;
            }
            if (Hearing.WhileIn(who.Pose, who.Appearance) is not { } noise)
            {
                continue;
            }
            // An id with no entry yet counts from zero, so its first sound comes on the first
            // frame it holds a noisy pose.
            var left = poseSoundIn.GetValueOrDefault(id) - delta;
            if (left <= 0)
            {
                left = Hearing.WhileInEvery(who.Pose, random);
                sounds.At(noise, who.SoundTile);
            }
            poseSoundIn[id] = left;
        }
    }

    /// <summary>Is there a wolf biting close to <c>at</c>?</summary>
    bool BiterNear(Vector2 at) => others.Values.Any(o =>
        !o.Dead && o.Pose == Pose.Bite && o.Appearance == "wolf"
        && Math.Abs(o.GlideTile.X - at.X) <= 2.5f
        && Math.Abs(o.GlideTile.Y - at.Y) <= 1.5f);

    /// <summary>Somewhere a wolf is: the server does not say where, so answer
    /// at the nearest one known, and make up somewhere near you if there is
    /// not one visible.</summary>
    void Howl()
    {
        // Distance is measured in tiles along the axes rather than in a straight line. It only
        // picks which wolf is nearest.
        var wolf = others.Values
            .Where(o => !o.Dead && o.Appearance == "wolf")
            .OrderBy(o => Math.Abs(o.GlideTile.X - player.GlideTile.X)
                + Math.Abs(o.GlideTile.Y - player.GlideTile.Y))
            .FirstOrDefault();
        if (wolf != null)
        {
            sounds.At(new Noise("howl", 1f), wolf.SoundTile);
            return;
        }
        // With no wolf in view, the howl is placed 8 tiles to the left or right at random, a
        // little quieter and with a pitch range.
        var side = random.Next(2) == 0 ? 1 : -1;
        sounds.At(new Noise("howl", .8f, .92f, 1.05f), player.SoundTile + new Vector2(side * 8f, 0));
    }

    /// <summary>
    /// An id of zero is never anyone, and the player's id resolves to the player rather than to the
    /// others.
    /// </summary>
    Character? Find(long id) => id == 0 ? null : id == playerId ? player : others.GetValueOrDefault(id);

    Character Appear(EntityAppeared appeared)
    {
        var id = appeared.EntityId;
        var appearance = appeared.Appearance;
        var name = appeared.Name;
        var tile = new Vector2I(appeared.X, appeared.Y);

        // What someone has dropped is the thing itself, lying with the
        // bodies; it has no pick area.
        if (appearance.StartsWith("item:"))
        {
            // The text after the "item:" prefix is the item type's key. For example, "item:knife"
            // looks up "knife".
            var itemType = items.Get(appearance["item:".Length..]);
            var item = Character.Make(id, Character.Kind.Item, appearance, name, tile,
                itemType == null ? null : Art.Frames(itemType.Sprite), WalkStepSeconds, 0, 0);
            lying.AddChild(item);
            return item;
        }

        var type = appearance == "player" ? null : monsters.Get(appearance);
        var who = Character.Make(id,
            appearance == "player" ? Character.Kind.Player : Character.Kind.Animal,
            appearance, name, tile,
            // Players all share one sheet; an animal is drawn from its type's.
            appearance == "player" ? Art.Frames("sprites/player.png")
                : type == null ? null : Art.Frames(type.Sprite),
            type?.WalkTicks / (float)Codec.TicksPerSecond ?? WalkStepSeconds, appeared.Health, appeared.MaxHealth);
        scene.Standing.AddChild(who);

        // The pick area is what the mouse points at: an animal to attack,
        // a body on the ground to use.
        var pick = who.GetNode<Area2D>("Pick");
        // The pick area is hooked up only for standing characters. Items return earlier and have
        // none.
        pick.MouseEntered += () => underMouse.Add(who);
        pick.MouseExited += () => underMouse.Remove(who);
        // The node is removed on TreeExiting because a freed node may never raise MouseExited,
        // which would leave a stale entry.
        who.TreeExiting += () => underMouse.Remove(who);
        return who;
    }
}
