using AdventureMMO.Map;
using AdventureMMO.Protocol;

namespace AdventureMMO.Rules;

/// <summary>A sound to play, how loud, and the range its pitch is picked from.</summary>
public readonly record struct Noise(string Sound, float Loudness = 1,
    float PitchLow = 1, float PitchHigh = 1);

/// <summary>The ear turned on the rules: which sounds are made, how loud and at what pitch.</summary>
public sealed class Hearing
{
    public const float DayLoudness = 0.45f;
    public const float NightLoudness = 0.55f;
    public const int WaterTiles = 8;
    public const float WaterLoudness = 0.6f;

    public const double Dusk = 0.05;
    public const float NightHowlSeconds = 120;  // mean rest between wolf cries

    private readonly Random random;
    private double lastDarkness = -1;
    private float nightHowlIn = NightHowlSeconds;

    public Hearing(Random random) { this.random = random; }

    /// <summary>Whether a howl is due: once as dusk falls, then at random intervals through the night.</summary>
    public bool HowlDue(float delta, double darkness)
    {
        // Fires only on an upward crossing of Dusk. The first call after construction cannot fire,
        // because lastDarkness starts at −1.
        var first = lastDarkness >= 0 && lastDarkness < Dusk && darkness >= Dusk;
        lastDarkness = darkness;
        if (first)
        {
            // The next cry comes between 120 and 240 seconds later.
            nightHowlIn = NightHowlSeconds * (1 + random.NextSingle());
            return true;
        }
        // The countdown is frozen, not reset, while darkness is below 0.5.
        if (darkness < 0.5) return false;   // the interval runs at night
        nightHowlIn -= delta;
        if (nightHowlIn > 0) return false;
        nightHowlIn = NightHowlSeconds * (1 + random.NextSingle());
        return true;
    }

    /// <summary>How close a heard sound is: 1 within a tile, 0 at the range and beyond.</summary>
    public static float Nearness(float distance, int range) =>
        distance <= 1 ? 1 : distance >= range ? 0 : 1 - (distance - 1) / (range - 1);

    /// <returns>Which tiles hold water, in any layer.</returns>
    public static bool[] WaterOf(TiledMap map)
    {
        // One flag per cell, indexed y·Width + x. Every layer's data must have that same length.
        var water = new bool[map.Width * map.Height];
        foreach (var (_, data) in map.Layers)
            for (var i = 0; i < data.Length; i++)
                if (map.KindOf(data[i])?.Type.EndsWith("water") == true) water[i] = true;
        return water;
    }

    /// <summary>
    /// Searches only the square within WaterTiles of the cell. It returns float.MaxValue when no
    /// water is found there.
    /// </summary>
    public static float NearestWater(bool[] water, int width, int height, int x, int y)
    {
        var nearest = float.MaxValue;
        for (var yy = Math.Max(0, y - WaterTiles); yy <= Math.Min(height - 1, y + WaterTiles); yy++)
            for (var xx = Math.Max(0, x - WaterTiles); xx <= Math.Min(width - 1, x + WaterTiles); xx++)
                if (water[yy * width + xx])
                    nearest = Math.Min(nearest, float.Sqrt((xx - x) * (xx - x) + (yy - y) * (yy - y)));
        return nearest;
    }

    /// <summary>The animal's whole voice is one sound, higher or lower.</summary>
    public static float PitchOf(string appearance) => appearance switch
    {
        "rabbit" => 1.15f,
        "wolf" or "boar" => 0.85f,
        "bear" => 0.65f,
        _ => 1,
    };

    /// <summary>The sounds of a change of pose: a rustle as picking or gathering starts, a snapped
    /// branch when gathering ends, and the animal's voice as it starts to bite.</summary>
    public static IEnumerable<Noise> PoseChanged(
        string appearance, Pose was, Pose now, float wasSeconds)
    {
        // A tool rustles once, as the pose begins.
        if (now == Pose.Pick && was != Pose.Pick)
            yield return new Noise("rustle", 0.5f, 1.1f, 1.25f);
        else if (now == Pose.Gather && was != Pose.Gather)
            yield return new Noise("rustle", 0.8f, 0.95f, 1.05f);
        else if (was == Pose.Gather && now == Pose.None && wasSeconds >= 0.85f)
            yield return new Noise("snap_branch", 0.7f, 0.92f, 1.08f);

        // Checked separately from the tool sounds above, so a pose change can yield both a tool
        // sound and a voice.
        if (now == Pose.Bite && was != Pose.Bite)
            switch (appearance)
            {
                case "wolf": yield return new Noise("growl", 0.7f); break;
                case "boar": yield return new Noise("grunt", 0.7f); break;
                case "bear": yield return new Noise("growl", 0.9f, 0.6f, 0.6f); break;
                case "crab": yield return new Noise("click", 0.5f); break;
            }
    }

    /// <summary>The sound an animal makes in a pose, every so often.</summary>
    public static Noise? WhileIn(Pose pose, string appearance) => pose switch
    {
        Pose.Graze => new Noise("munch", 0.3f, PitchOf(appearance), PitchOf(appearance)),
        Pose.Drink => new Noise("lap", 0.3f, PitchOf(appearance), PitchOf(appearance)),
        Pose.Eat => new Noise("tear", 0.45f, PitchOf(appearance), PitchOf(appearance)),
        Pose.Fish => new Noise("splash", 0.5f, 0.9f, 1.1f),
        _ => null,
    };

    /// <summary>Until the sound again (seconds).</summary>
    public static float WhileInEvery(Pose pose, Random random) =>
        pose == Pose.Fish ? FishSeconds : 1.1f + random.NextSingle() * 0.6f;

    public const float GatherSeconds = 1;
    public const float FishSeconds = 2.15f;

    /// <summary>The sound of a death: rabbits squeal, crabs click — the rest, a fall.</summary>
    public static Noise Died(string appearance) => appearance switch
    {
        "rabbit" => new Noise("squeal", 0.6f),
        "crab" => new Noise("click", 0.5f, 0.7f, 0.7f),
        _ => new Noise("fall", 0.6f, PitchOf(appearance), PitchOf(appearance)),
    };

    public static Noise? Step(string appearance, bool running)
    {
        // crabs make no footsteps
        if (appearance == "crab") return null;
        // Running steps are louder and 8% higher in pitch. The low and high pitch are equal, so
        // the pitch is fixed.
        return new Noise("step", running ? 0.3f : 0.14f,
            PitchOf(appearance) * (running ? 1.08f : 1), PitchOf(appearance) * (running ? 1.08f : 1));
    }
}
