using System.Text.Json;
using Godot;

namespace AdventureMMO.World;

// Pixel art lives in assets/. Where both exist the json wins, it carries the
// animation names and timings, the png alone gets drawn as one animation.
//
// Aseprite's json hash export, one entry per frame:
//   {"frames":[{"frame":{"x":0,"y":0,"w":48,"h":48},"duration":120}],
//    "meta":{"frameTags":[{"name":"idle","from":0,"to":3}]}}
public static class Art
{
    public const string Root = "res://assets/";

    public static Texture2D? Texture(string path) =>
        ResourceLoader.Exists(Root + path)
            ? ResourceLoader.Load<Texture2D>(Root + path, null, ResourceLoader.CacheMode.Reuse)
            : null;

    // Single pngs come out as "idle" so a caller can ask for the resting
    // animation without knowing which kind it wears.
    public static SpriteFrames? Frames(string pngPath)
    {
        var sidecar = Root + Path.ChangeExtension(pngPath, ".json");
        if (ResourceLoader.Exists(sidecar))
        {
            // The json sidecar wins over the png of the same name, for example "orc.png" loads
            // through "orc.json".
            return ResourceLoader.Load<SpriteFrames>(sidecar, null, ResourceLoader.CacheMode.Reuse);
        }
        var texture = Texture(pngPath);
        if (texture == null)
        {
            return null;
        }
        var frames = new SpriteFrames();
        // A new SpriteFrames starts with one empty "default" animation; renaming it keeps a single
        // animation, called "idle".
        frames.RenameAnimation("default", "idle");
        frames.AddFrame("idle", texture);
        return frames;
    }

    public static Vector2 FrameSize(SpriteFrames frames, string animation)
    {
        var first = frames.HasAnimation(animation) && frames.GetFrameCount(animation) > 0
            ? frames.GetFrameTexture(animation, 0) as Texture2D
            : null;
        // With no such animation or no frames, the size falls back to 32 by 32.
        return first?.GetSize() ?? new Vector2(32, 32);
    }

    // The animation to play at rest: "idle" when there is one, otherwise
    // whatever the first animation is.
    public static string Idle(SpriteFrames frames) =>
        frames.HasAnimation("idle") ? "idle" : frames.GetAnimationNames()[0];

    // One animation per frame tag, a single "idle" over every frame when there
    // are none.
    public static SpriteFrames FromAseprite(Texture2D texture, string json)
    {
        var root = JsonDocument.Parse(json).RootElement;
        var rects = new List<(Rect2 Region, float Seconds)>();
        var frames = root.GetProperty("frames");
        // Aseprite exports frames either as an array or as a hash keyed by frame name; both are
        // read in document order.
        foreach (var entry in frames.ValueKind == JsonValueKind.Array ? frames.EnumerateArray() : Values(frames))
        {
            var frame = entry.GetProperty("frame");
            rects.Add((
                new Rect2(frame.GetProperty("x").GetInt32(), frame.GetProperty("y").GetInt32(), frame.GetProperty("w").GetInt32(), frame.GetProperty("h").GetInt32()),
                entry.TryGetProperty("duration", out var duration) ? duration.GetInt32() / 1000f : 0.1f));
        }
        var tags = new List<(string Name, int From, int To)>();
        if (root.TryGetProperty("meta", out var meta) && meta.TryGetProperty("frameTags", out var all))
        {
            foreach (var tag in all.EnumerateArray())
            {
                tags.Add((tag.GetProperty("name").GetString()!, tag.GetProperty("from").GetInt32(), tag.GetProperty("to").GetInt32()));
            }
        }
        if (tags.Count == 0)
        {
            // Without tags, every frame forms one "idle" animation, for example frames 0 to 3 when
            // there are four.
            tags.Add(("idle", 0, rects.Count - 1));
        }
        var sprite = new SpriteFrames();
        // The built-in "default" animation is removed so that only tagged animations remain.
        sprite.RemoveAnimation("default");
        foreach (var tag in tags)
        {
            sprite.AddAnimation(tag.Name);
            // At a speed of 1 frame per second, each frame's relative duration works out to its
            // length in seconds.
            sprite.SetAnimationSpeed(tag.Name, 1.0);
            sprite.SetAnimationLoop(tag.Name, true);
            // Tag ranges are inclusive, and frames past the end of the exported list are skipped.
            for (var frame = tag.From; frame <= tag.To && frame < rects.Count; frame++)
            {
                sprite.AddFrame(tag.Name, new AtlasTexture { Atlas = texture, Region = rects[frame].Region }, rects[frame].Seconds);
            }
        }
        return sprite;
    }

    private static IEnumerable<JsonElement> Values(JsonElement obj) { foreach (var p in obj.EnumerateObject()) yield return p.Value; }
}
