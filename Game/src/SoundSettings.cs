/*
 * Holds the master audio volume and mute state, read from a user settings file and written back
 * after every change. Load reads saved values when the file loads and applies them to bus 0;
 * ChangeVolume and ToggleMute update the state and call Save, which reapplies it before writing.
 */
using Godot;

namespace AdventureMMO;

public static class SoundSettings
{
    private const string File = "user://settings.cfg";
    private const string Section = "sound";
    public const float Step = 0.1f;

    public static float Volume { get; private set; } = 0.7f;
    public static bool Muted { get; private set; }

    public static void Load()
    {
        var config = new ConfigFile();
        // When the file is missing or unreadable, the defaults (0.7, unmuted) still get applied.
        if (config.Load(File) == Error.Ok)
        {
            Volume = (float)config.GetValue(Section, "volume", 0.7f);
            Muted = (bool)config.GetValue(Section, "muted", false);
        }

        Apply();
    }

    public static void ChangeVolume(float by)
    {
        // Clamps to 0–1, then rounds to tenths, so 1.0 plus 0.1 stays 1.0. Any volume change also
        // unmutes.
        Volume = Mathf.Round(Mathf.Clamp(Volume + by, 0f, 1f) * 10f) / 10f;
        Muted = false;
        Save();
    }

    public static void ToggleMute()
    {
        Muted = !Muted;
        Save();
    }

    public static string Text =>
        Muted ? "Sound off  (M to turn it on)" : $"Volume {Mathf.RoundToInt(Volume * 100)}%  ([ and ] to change, M to mute)";

    private static void Apply()
    {
        AudioServer.SetBusVolumeLinear(0, Volume);
        AudioServer.SetBusMute(0, Muted);
    }

    private static void Save()
    {
        Apply();
        var config = new ConfigFile();
        // The existing file is loaded first so its other sections are kept; the load result is
        // ignored.
        config.Load(File);
        config.SetValue(Section, "volume", Volume);
        config.SetValue(Section, "muted", Muted);
        config.Save(File);
    }
}
