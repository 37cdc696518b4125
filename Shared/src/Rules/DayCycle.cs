namespace AdventureMMO.Rules;

/// <summary>A day in 20 minutes: 13 minutes of light, then dusk, night and dawn.</summary>
public static class DayCycle
{
    public const long Minute = 60_000;
    public const long DayMillis = 1_200_000;

    public const long DuskStart = 780_000;     // the light goes out over a minute and a half
    public const long NightStart = 870_000;
    public const long DawnStart = 1_110_000;   // and comes back, over the same span
    /// <summary>
    /// Midnight is 990,000 ms, halfway through full dark.
    /// </summary>
    public const long Midnight = (NightStart + DawnStart) / 2;

    /// <summary>
    /// The double modulo maps times before the epoch into 0..DayMillis too.
    /// </summary>
    public static long MillisIntoDay(long epochMillis) => (epochMillis % DayMillis + DayMillis) % DayMillis;

    /// <summary>1 in the dark, 0 in the day, and eased between.</summary>
    public static double Darkness(double millisIntoDay)
    {
        var m = (millisIntoDay % DayMillis + DayMillis) % DayMillis;
        // Smoothstep: 0 at 0, 1 at 1, with a flat slope at both ends. Halfway through dusk, at
        // 825,000 ms, it gives 0.5.
        static double Smooth(double x) => x * x * (3 - 2 * x);
        return m < DuskStart ? 0
             : m < NightStart ? Smooth((m - DuskStart) / (NightStart - DuskStart))
             : m < DawnStart ? 1
             : 1 - Smooth((m - DawnStart) / (DayMillis - DawnStart));
    }
}
