namespace AdventureMMO.Rules;

/// <summary>The strings and bars around the play area.</summary>
public static class Hud
{
    public const string GameName = "AdventureMMO";

    /// <summary>Place, coordinates and who is in view. In the top-left corner.</summary>
    public static string Info(string mapName, int x, int y, int players, int animals) =>
        $"{GameName}  |  {mapName}  ({x}, {y})  |  in view: {players} players, {animals} animals";

    /// <summary>The keys, in the bottom-left corner.</summary>
    public static string Help(bool aiDebug) =>
        "WASD / arrows: move (Shift: run)     Click a monster: attack     Tab: kills & ranking     Mouse wheel / + - : zoom" +
        (aiDebug ? "     `: AI debug" : "") + "     Esc: log out";

    /// <summary>How a number of either kind is drawn — the same grades for both.</summary>
    public enum Grade { Good, Okay, Bad, Unknown }

    public static string Fps(int fps) => $"{fps} FPS";
    /// <summary>
    /// Thresholds: 50 FPS and up is good, 30–49 is okay, below 30 is bad.
    /// </summary>
    public static Grade FpsGrade(int fps) => fps >= 50 ? Grade.Good : fps >= 30 ? Grade.Okay : Grade.Bad;

    /// <summary><c>millis</c> is &lt; 0 before the first pong.</summary>
    public static string Ping(int millis) => millis < 0 ? "Ping ..." : $"Ping {millis} ms";
    /// <summary>
    /// Below 100 ms is good, and below 250 ms is okay. A negative value means no pong has arrived
    /// yet, so the grade is Unknown.
    /// </summary>
    public static Grade PingGrade(int millis) => millis < 0 ? Grade.Unknown : millis < 100 ? Grade.Good : millis < 250 ? Grade.Okay : Grade.Bad;
}
