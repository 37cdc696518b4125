using AdventureMMO.Rules;
using Godot;

namespace AdventureMMO.World;

public partial class DayNight : CanvasModulate
{
    // The group FireLight finds this node by.
    public const string Group = "day_night";

    private static readonly Color Night = new Color(0.424f, 0.448f, 0.568f, 1f);

    // How far into the day cycle we are, in milliseconds.
    [Export] public double MillisIntoDay { get; set; }

    // 0 = daylight, 1 = midnight. FireLight reads this.
    public float Darkness { get; private set; }

    public override void _Ready() => AddToGroup(Group);

    public override void _Process(double delta)
    {
        // Wraps every 1,200,000 ms, so one full day and night cycle lasts twenty minutes of real
        // time.
        MillisIntoDay = (MillisIntoDay + delta * 1000) % DayCycle.DayMillis;
        Darkness = (float)DayCycle.Darkness(MillisIntoDay);
        // Darkness 0 gives plain white (no tint); 1 gives the full Night colour; values between
        // blend linearly.
        Color = Colors.White.Lerp(Night, Darkness);
        Visible = Darkness > 0; // idle in daylight
    }
}
