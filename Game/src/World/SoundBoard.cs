using System;
using System.Collections.Generic;
using AdventureMMO.Map;
using AdventureMMO.Rules;
using Godot;

namespace AdventureMMO.World;

/// <summary>Plays what the game has decided is audible.</summary>
public partial class SoundBoard : Node2D
{
    /// <summary>How far, in tiles, a noise made in the world can be heard.</summary>
    public const float HearingTiles = 14f;
    /// <summary>
    /// Pixels per tile; converts between tile and pixel positions.
    /// </summary>
    private const int Tile = MapScene.Tile;
    private const float RecheckSeconds = 0.3f;

    /// <summary>
    /// Emitted when a howl is due; this class plays nothing for it itself.
    /// </summary>
    [Signal] public delegate void HowlEventHandler();

    private readonly Dictionary<string, AudioStream> streams = new Dictionary<string, AudioStream>();
    /// <summary>
    /// Hearing has its own Random, separate from the one used for pitch.
    /// </summary>
    private readonly Hearing hearing = new Hearing(new Random());
    private readonly Random random = new Random();

    /// <summary>
    /// Filled in _Ready, so every other method assumes _Ready has already run.
    /// </summary>
    private AudioStreamPlayer day, night, water;
    private bool[] waterTiles = Array.Empty<bool>();
    private int width, height;
    private Node2D listener;
    private DayNight dayNight;
    private float recheckIn;
    /// <summary>
    /// MaxValue stands for no water known yet, until the first recheck.
    /// </summary>
    private float waterDistance = float.MaxValue;

    public override void _Ready()
    {
        day = GetNode<AudioStreamPlayer>("AmbienceDay");
        night = GetNode<AudioStreamPlayer>("AmbienceNight");
        water = GetNode<AudioStreamPlayer>("Water");

        // The ambience beds are turned into continuous loops and start silent.
        foreach (AudioStreamPlayer loop in new[] { day, night, water })
        {
            // Loop changes the stream resource itself, so every player sharing that stream also
            // loops.
            Loop(loop.Stream);
            loop.VolumeLinear = 0f;
        }
    }

    public override void _ExitTree()
    {
        foreach (AudioStreamPlayer loop in new[] { day, night, water }) loop.Stop();
        streams.Clear();
    }

    /// <summary>Listens from here, with the daylight read from there.</summary>
    public void Setup(TiledMap map, Node2D you, DayNight dayNight)
    {
        waterTiles = Hearing.WaterOf(map);
        width = map.Width;
        height = map.Height;
        listener = you;
        this.dayNight = dayNight;
    }

    public override void _Process(double delta)
    {
        if (listener == null) return;
        // With no DayNight set, the bed is treated as full day.
        float darkness = dayNight != null ? dayNight.Darkness : 0f;

        // The distance to the nearest water changes only as the listener crosses tiles,
        // so it is recomputed a few times a second rather than every frame.
        recheckIn -= (float)delta;
        if (recheckIn <= 0f)
        {
            // recheckIn starts at zero, so the first frame after Setup computes the distance at
            // once.
            recheckIn = RecheckSeconds;
            // Reverses the half-tile offset added in ListenerTile before rounding to a cell. A
            // listener at pixel (48, 48) gives (2.0, 1.0) and rounds to cell (2, 1).
            Vector2I tile = (Vector2I)(ListenerTile - new Vector2(0.5f, 0.5f)).Round();
            waterDistance = Hearing.NearestWater(waterTiles, width, height, tile.X, tile.Y);
        }

        SetLoop(day, (1f - darkness) * Hearing.DayLoudness);
        SetLoop(night, darkness * Hearing.NightLoudness);
        // The water bed falls off with distance over WaterTiles, far shorter than HearingTiles.
        SetLoop(water, Hearing.Nearness(waterDistance, Hearing.WaterTiles) * Hearing.WaterLoudness);

        if (hearing.HowlDue((float)delta, darkness)) EmitSignal(SignalName.Howl);
    }

    /// <summary>Where the player is, in tiles rather than pixels: that is the unit a sound falls off in.</summary>
    public Vector2 ListenerTile => listener != null
        ? new Vector2(listener.GlobalPosition.X / Tile + 0.5f, listener.GlobalPosition.Y / Tile - 0.5f)
        : Vector2.Zero;

    /// <summary>A noise made at a point in the world, heard if it is within earshot.</summary>
    public void At(Noise noise, Vector2 tiles)
    {
        // Compares squared distances, so no square root is taken. A noise exactly 14 tiles away is
        // not heard.
        if (tiles.DistanceSquaredTo(ListenerTile) >= HearingTiles * HearingTiles) return;
        AudioStream stream = Stream(noise.Sound);
        if (stream == null) return;

        var sound = new AudioStreamPlayer2D
        {
            Stream = stream,
            Position = tiles * Tile,
            // Heard out to the same reach as the check above.
            MaxDistance = HearingTiles * Tile,
            Attenuation = 2f,
            VolumeLinear = noise.Loudness,
            PitchScale = Pitch(noise),
        };
        AddChild(sound);
        // Each one-shot player removes itself when done, so the child list does not grow.
        sound.Finished += sound.QueueFree;
        sound.Play();
    }

    /// <summary>A noise made in the player's own hand: an interface sound, not a sound in the world.</summary>
    public void Here(Noise noise)
    {
        AudioStream stream = Stream(noise.Sound);
        if (stream == null) return;
        var sound = new AudioStreamPlayer
        {
            Stream = stream,
            VolumeLinear = noise.Loudness,
            PitchScale = Pitch(noise),
        };
        AddChild(sound);
        sound.Finished += sound.QueueFree;
        sound.Play();
    }

    private float Pitch(Noise noise) => noise.PitchLow + random.NextSingle() * (noise.PitchHigh - noise.PitchLow);

    private AudioStream Stream(string name)
    {
        if (!streams.TryGetValue(name, out AudioStream stream))
        {
            // A missing sound is remembered as null, so each name is looked up only once.
            string path = $"res://assets/sounds/{name}.wav";
            // GD.Load runs only when the file exists, so a missing sound is not an error.
            streams[name] = stream = ResourceLoader.Exists(path) ? GD.Load<AudioStream>(path) : null;
        }
        return stream;
    }

    private static void SetLoop(AudioStreamPlayer loop, float loudness)
    {
        loop.VolumeLinear = loudness;
        // Players are started but never stopped, so a loop at zero volume keeps running silently.
        if (loudness > 0f && !loop.Playing) loop.Play();
    }

    /// <summary>Turns a one-shot wav into a forward loop over its whole length.</summary>
    public static void Loop(AudioStream stream)
    {
        if (stream is AudioStreamWav wav && wav.LoopMode == AudioStreamWav.LoopModeEnum.Disabled)
        {
            wav.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
            wav.LoopBegin = 0;
            // LoopEnd is in frames: a 2-second wav at 44100 Hz ends at frame 88200.
            wav.LoopEnd = (int)(wav.GetLength() * wav.MixRate);
        }
    }
}
