using System.Numerics;
using System.Runtime.CompilerServices;

namespace AdventureMMO.Rules;

/// <summary>Colour, as 0..1 components (fading and glowing and the client showing sense).</summary>
/// <param name="R">R.</param>
/// <param name="G">G.</param>
/// <param name="B">B.</param>
/// <param name="A">A.</param>
public readonly record struct Rgba(float R, float G, float B, float A = 1)
{
    /// <summary>A colour part way to another.</summary>
    /// <param name="to">To it, at t = 1.</param>
    /// <param name="t">Part way, 0..1.</param>
    public Rgba Lerp(Rgba to, float t) => new(
        R + ((to.R - R) * t), G + ((to.G - G) * t), B + ((to.B - B) * t), A + ((to.A - A) * t));
}

/// <summary>What the overlay colours things by (debugging).</summary>
public static class AiDebug
{
    public const string Legend = "AI debug: line + box = where it heads " +
                                 "    gold diamond = its anchor (home), its line green near it, red when pulled hard";

    public const string InspectLegend =
        "Right-click an animal: what it notices (circle = how far it sees, yellow = sees, orange = hears roughly where, x = remembers) and its leash (gold diamonds: leash, and twice it = how far it goes)";

    /// <summary>Where its activity sends it.</summary>
    /// <param name="activity">Its activity.</param>
    public static Rgba GoalColour(string activity) => activity switch
    {
        "graze" => Graze,
        "drink" => Drink,
        "hunt" or "eat" => Hunt,
        "flee" => Flee,
        "home" => Home,
        _ => Other
    };

    /// <summary>How much it is pulled towards home: green near its anchor, yellow at its leash, red at twice it.</summary>
    /// <param name="x">X.</param>
    /// <param name="y">Y.</param>
    /// <param name="anchorX">AnchorX.</param>
    /// <param name="anchorY">AnchorY.</param>
    /// <param name="leashTiles">LeashTiles.</param>
    public static Rgba PullColour(int x, int y, int anchorX, int anchorY, int leashTiles)
    {
        if (leashTiles <= 0)
        {
            return PullNone;
        }
        float strain = (float)(Math.Abs(x - anchorX) + Math.Abs(y - anchorY)) / leashTiles;
        return strain <= 1 ? PullNone.Lerp(PullLeash, strain) : PullLeash.Lerp(PullFull, Math.Min(1, strain - 1));
    }

    public static readonly Rgba Graze = new(0.45f, 1.0f, 0.35f, 1);
    public static readonly Rgba Drink = new(0.35f, 0.75f, 1.0f, 1);
    public static readonly Rgba Hunt = new(1.0f, 0.30f, 0.25f, 1);
    public static readonly Rgba Flee = new(1.0f, 0.50f, 0.85f, 1);
    public static readonly Rgba Home = new(1.0f, 0.85f, 0.40f, 1);
    public static readonly Rgba Other = new(0.9f, 0.9f, 0.9f, 1);
    public static readonly Rgba PullNone = new(0.35f, 1.0f, 0.35f, 0.5f);
    public static readonly Rgba PullLeash = new(1.0f, 0.95f, 0.30f, 0.6f);
    public static readonly Rgba PullFull = new(1.0f, 0.25f, 0.20f, 0.75f);

    public static readonly Rgba Anchor = new(1.0f, 0.85f, 0.40f, 1);
    public static readonly Rgba Leash = new(1.0f, 0.85f, 0.40f, 0.6f);
    public static readonly Rgba Range = new(1.0f, 0.85f, 0.40f, 0.25f);
    public static readonly Rgba SightRange = new(1.0f, 1.0f, 1.0f, 0.55f);
    public static readonly Rgba Sees = new(1.0f, 0.92f, 0.25f, 1);
    public static readonly Rgba Hears = new(1.0f, 0.55f, 0.15f, 1);
    public static readonly Rgba Remembers = new(0.85f, 0.85f, 0.85f, 0.6f);
}
