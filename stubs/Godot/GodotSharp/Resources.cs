// Part of the stand-in for the Godot engine (see Core.cs): resources read from the project's
// files, settings, and the engine's services (files, OS, time, input, audio and rendering).
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Godot;

public partial class Resource : RefCounted
{
    public Resource() { }
}

public partial class Texture : Resource
{
    public Texture() { }
}

public partial class Texture2D : Texture
{
    public Texture2D() { }

    /// <summary>The size in pixels: a PNG's is read from its header.</summary>
    internal virtual Vector2I Dimensions { get; set; }

    public int GetWidth() => Dimensions.X;

    public int GetHeight() => Dimensions.Y;

    public Vector2 GetSize() => new(Dimensions.X, Dimensions.Y);

    /// <summary>
    /// Godot gives the texture's pixels, but this stub gives only a blank image of the texture's
    /// size.
    /// </summary>
    public Image GetImage() => Image.CreateEmpty(GetWidth(), GetHeight(), false, Image.Rgba8);

    internal static Texture2D FromPng(string file)
    {
        var header = new byte[24];
        using (var stream = File.OpenRead(file))
            stream.ReadExactly(header);
        return new Texture2D { Dimensions = new Vector2I(
            BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20))) };
    }
}

public partial class ViewportTexture : Texture2D
{
    public ViewportTexture() { }
}

public partial class ImageTexture : Texture2D
{
    public ImageTexture() { }

    public static ImageTexture CreateFromImage(Image image) => new() { Dimensions = new Vector2I(image.Width, image.Height) };
}

public partial class AtlasTexture : Texture2D
{
    public AtlasTexture() { }

    public Texture2D Atlas { get; set; } = null!;
    public Rect2 Region { get; set; }

    internal override Vector2I Dimensions { get => (Vector2I)Region.Size; set { } }
}

/// <summary>An image of a size and format; its pixels are blank, as nothing is drawn here.</summary>
public partial class Image : Resource
{
    internal const Format Rgba8 = (Format)5;
    internal int Width;
    internal int Height;
    private Format format;

    public Image() { }

    public enum Format : long
    {
    }

    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
        new() { Width = width, Height = height, format = format };

    /// <summary>
    /// The body is empty, so no pixels are copied. Godot copies the source region into this image.
    /// </summary>
    public void BlitRect(Image src, Rect2I srcRect, Vector2I dst) { }

    /// <summary>
    /// Returns Ok without changing anything, and IsCompressed below is always false whatever format
    /// the image was made with. In Godot, compressed formats report true.
    /// </summary>
    public Error Decompress() => Error.Ok;

    public Format GetFormat() => format;

    public bool IsCompressed() => false;

    /// <summary>Writes the image as an RGBA PNG, every pixel the window's clear colour.</summary>
    public Error SavePng(string path)
    {
        byte B(float channel) => (byte)Math.Clamp(MathF.Round(channel * 255), 0, 255);
        var color = RenderingServer.ClearColor;
        var pixel = new[] { B(color.R), B(color.G), B(color.B), B(color.A) };
        var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
        {
            var row = new byte[1 + 4 * Width]; // filter byte 0, then the pixels
            for (var x = 0; x < Width; x++)
                pixel.CopyTo(row, 1 + 4 * x);
            for (var y = 0; y < Height; y++)
                zlib.Write(row);
        }
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, Width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), Height);
        ihdr[8] = 8; // bits per channel
        ihdr[9] = 6; // RGBA
        try
        {
            using var file = File.Create(ProjectSettings.GlobalizePath(path));
            file.Write([137, 80, 78, 71, 13, 10, 26, 10]);
            Chunk(file, "IHDR", ihdr);
            Chunk(file, "IDAT", pixels.ToArray());
            Chunk(file, "IEND", []);
            return Error.Ok;
        }
        catch (IOException)
        {
            return (Error)12; // FileCantOpen
        }
    }

    private static void Chunk(Stream file, string type, byte[] data)
    {
        var buffer = new byte[12 + data.Length];
        BinaryPrimitives.WriteInt32BigEndian(buffer, data.Length);
        Encoding.ASCII.GetBytes(type).CopyTo(buffer, 4);
        data.CopyTo(buffer, 8);
        var crc = 0xFFFFFFFFu;
        foreach (var b in buffer.AsSpan(4, 4 + data.Length))
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(8 + data.Length), ~crc);
        file.Write(buffer);
    }
}

public partial class SpriteFrames : Resource
{
    private sealed class Animation
    {
        public readonly List<(Texture2D Texture, float Duration)> Frames = new();
        public double Speed = 5;
        public bool Loop = true;
    }

    private readonly Dictionary<string, Animation> animations = new() { ["default"] = new Animation() };

    public SpriteFrames() { }

    public void AddAnimation(StringName anim)
    {
        if (!animations.TryAdd(anim, new Animation()))
            Engine.PrintError($"SpriteFrames already has animation '{anim}'.");
    }

    public void AddFrame(StringName anim, Texture2D texture, float duration = 1f, int atPosition = -1)
    {
        var frames = Get(anim).Frames;
        frames.Insert(atPosition < 0 || atPosition > frames.Count ? frames.Count : atPosition, (texture, duration));
    }

    public string[] GetAnimationNames() => animations.Keys.Order(StringComparer.Ordinal).ToArray();

    public int GetFrameCount(StringName anim) => Get(anim).Frames.Count;

    public Texture2D GetFrameTexture(StringName anim, int idx) => Get(anim).Frames[idx].Texture;

    public bool HasAnimation(StringName anim) => animations.ContainsKey(anim);

    public void RemoveAnimation(StringName anim) => animations.Remove(anim);

    /// <summary>
    /// In this stub a missing name is skipped without a message, and an animation already under the
    /// new name is overwritten. Godot prints an error and renames nothing in both cases.
    /// </summary>
    public void RenameAnimation(StringName anim, StringName newname)
    {
        if (animations.Remove(anim, out var animation))
            animations[newname] = animation;
    }

    public void SetAnimationLoop(StringName anim, bool loop) => Get(anim).Loop = loop;

    public void SetAnimationSpeed(StringName anim, double fps) => Get(anim).Speed = fps;

    /// <summary>
    /// A missing animation throws here. Godot instead prints an error and returns a default, such
    /// as zero frames or a null texture, or changes nothing.
    /// </summary>
    private Animation Get(string anim) =>
        animations.TryGetValue(anim, out var animation) ? animation : throw new KeyError($"Animation '{anim}' doesn't exist.");

    private sealed class KeyError(string message) : Exception(message);
}

/// <summary>A scene: the scene files aren't in this repository, so it knows only its name, and an
/// instance is a new node of the type asked for.</summary>
public partial class PackedScene : Resource
{
    internal string SceneName = "";

    public PackedScene() { }

    public enum GenEditState : long
    {
    }

    public T Instantiate<T>(GenEditState editState = default) where T : class
    {
        var node = (Node)Activator.CreateInstance(typeof(T), nonPublic: true)!;
        node.Name = SceneName;
        return (T)(object)node;
    }
}

public partial class Shape2D : Resource
{
    internal Shape2D() { }
}

public partial class RectangleShape2D : Shape2D
{
    public RectangleShape2D() { }

    public Vector2 Size { get; set; } = new(20, 20);
}

public partial class TileSet : Resource
{
    internal readonly Dictionary<int, TileSetSource> Sources = new();

    public TileSet() { }

    public Vector2I TileSize { get; set; } = new(16, 16);

    /// <summary>
    /// Does nothing, and so do the name and type setters below, so the TileSet holds no custom data
    /// layers. Godot adds and keeps them.
    /// </summary>
    public void AddCustomDataLayer(int toPosition = -1) { }

    public int AddSource(TileSetSource source, int atlasSourceIdOverride = -1)
    {
        var id = atlasSourceIdOverride >= 0 ? atlasSourceIdOverride : Sources.Count == 0 ? 0 : Sources.Keys.Max() + 1;
        Sources[id] = source;
        return id;
    }

    public void SetCustomDataLayerName(int layerIndex, string layerName) { }

    public void SetCustomDataLayerType(int layerIndex, Variant.Type layerType) { }
}

public partial class TileSetSource : Resource
{
    internal TileSetSource() { }
}

public partial class TileSetAtlasSource : TileSetSource
{
    private readonly Dictionary<Vector2I, TileData> tiles = new();

    public TileSetAtlasSource() { }

    public Texture2D Texture { get; set; } = null!;
    public Vector2I TextureRegionSize { get; set; } = new(16, 16);

    /// <summary>
    /// The size argument is ignored and not stored. In Godot a tile can span several atlas cells.
    /// </summary>
    public void CreateTile(Vector2I atlasCoords, Vector2I? size = null) => tiles[atlasCoords] = new TileData();

    public TileData GetTileData(Vector2I atlasCoords, int alternativeTile) => tiles.GetValueOrDefault(atlasCoords)!;

    /// <summary>
    /// Tile animation settings are dropped here and in the two methods below, while Godot stores
    /// them on the tile.
    /// </summary>
    public void SetTileAnimationColumns(Vector2I atlasCoords, int frameColumns) { }

    public void SetTileAnimationFrameDuration(Vector2I atlasCoords, int frameIndex, float duration) { }

    public void SetTileAnimationFramesCount(Vector2I atlasCoords, int framesCount) { }
}

public partial class TileData : GodotObject
{
    private readonly Dictionary<string, Variant> custom = new();

    public TileData() { }

    public Color Modulate { get; set; } = Colors.White;

    public Variant GetCustomData(string layerName) => custom.GetValueOrDefault(layerName);

    /// <summary>
    /// Any layer name is accepted. Godot prints an error for a name that has no custom data layer
    /// in the TileSet.
    /// </summary>
    public void SetCustomData(string layerName, Variant value) => custom[layerName] = value;
}

public partial class AudioStream : Resource
{
    public AudioStream() { }

    /// <summary>Seconds, as read from the file.</summary>
    internal double Length;

    public double GetLength() => Length;

    /// <summary>Moves a playing sound on; true when it has just reached its end.</summary>
    internal static bool Ends(AudioStream? stream, bool playing, ref double played, double seconds)
    {
        if (!playing || stream == null || stream is AudioStreamWav { LoopMode: not AudioStreamWav.LoopModeEnum.Disabled })
            return false;
        played += seconds;
        return played >= stream.GetLength();
    }
}

public partial class AudioStreamWav : AudioStream
{
    public AudioStreamWav() { }

    public enum LoopModeEnum : long
    {
        Disabled = 0,
        Forward = 1,
    }

    public int LoopBegin { get; set; }
    public int LoopEnd { get; set; }
    public LoopModeEnum LoopMode { get; set; }
    public int MixRate { get; set; } = 44100;

    /// <summary>Reads the rate and the length from the RIFF header; the samples stay unread.</summary>
    internal static AudioStreamWav FromFile(string file)
    {
        var wav = new AudioStreamWav();
        var bytes = File.ReadAllBytes(file);
        int channels = 1, bits = 16, size = 0;
        for (var at = 12; at + 8 <= bytes.Length; at += 8 + BitConverter.ToInt32(bytes, at + 4) + (BitConverter.ToInt32(bytes, at + 4) & 1))
        {
            var id = Encoding.ASCII.GetString(bytes, at, 4);
            if (id == "fmt ")
            {
                channels = BitConverter.ToInt16(bytes, at + 10);
                wav.MixRate = BitConverter.ToInt32(bytes, at + 12);
                bits = BitConverter.ToInt16(bytes, at + 22);
            }
            else if (id == "data")
                size = BitConverter.ToInt32(bytes, at + 4);
        }
        wav.Length = wav.MixRate > 0 ? (double)size / Math.Max(1, channels * bits / 8) / wav.MixRate : 0;
        return wav;
    }
}

/// <summary>Godot's settings text: [section] headers, then key=value lines.</summary>
public partial class ConfigFile : RefCounted
{
    private readonly Dictionary<string, Dictionary<string, object?>> sections = new();

    public ConfigFile() { }

    public Variant GetValue(string section, string key, Variant @default = default) =>
        sections.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var value) ? new Variant(value) : @default;

    public void SetValue(string section, string key, Variant value)
    {
        if (!sections.TryGetValue(section, out var keys))
            sections[section] = keys = new Dictionary<string, object?>();
        if (value.Obj == null)
            keys.Remove(key);
        else
            keys[key] = value.Obj;
    }

    public Error Load(string path)
    {
        var file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file))
            return (Error)7; // FileNotFound
        sections.Clear();
        foreach (var (section, key, value) in Read(File.ReadAllText(file)))
            SetValue(section, key, new Variant(value));
        return Error.Ok;
    }

    public Error Save(string path)
    {
        var text = new StringBuilder();
        foreach (var (section, keys) in sections)
        {
            text.Append(text.Length > 0 ? "\n" : "").Append('[').Append(section).Append("]\n\n");
            foreach (var (key, value) in keys)
                text.Append(key).Append('=').Append(Write(value)).Append('\n');
        }
        try
        {
            File.WriteAllText(ProjectSettings.GlobalizePath(path), text.ToString());
            return Error.Ok;
        }
        catch (IOException)
        {
            return (Error)12; // FileCantOpen
        }
    }

    /// <summary>Every key with its section; a value may run over lines while brackets are open.</summary>
    internal static IEnumerable<(string Section, string Key, object? Value)> Read(string text)
    {
        var section = "";
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                continue;
            if (line[0] == '[' && line[^1] == ']')
            {
                section = line[1..^1];
                continue;
            }
            var equals = line.IndexOf('=');
            if (equals < 0)
                continue;
            var value = line[(equals + 1)..].Trim();
            while (Open(value) && i + 1 < lines.Length)
                value += "\n" + lines[++i].TrimEnd();
            yield return (section, line[..equals].Trim(), Parse(value));
        }
    }

    private static bool Open(string value)
    {
        int depth = 0;
        var quoted = false;
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (quoted) { if (c == '\\') i++; else if (c == '"') quoted = false; }
            else if (c == '"') quoted = true;
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') depth--;
        }
        return depth > 0 || quoted;
    }

    /// <summary>A value's text as a value: strings, numbers, booleans, colours and vectors; any
    /// other construct is kept as its text.</summary>
    private static object? Parse(string value)
    {
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
            return value[1..^1].Replace("\\\"", "\"").Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\\\", "\\");
        if (value is "true" or "false")
            return value == "true";
        if (value == "null")
            return null;
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
            return integer;
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var real))
            return real;
        var open = value.IndexOf('(');
        if (open > 0 && value[^1] == ')')
        {
            var numbers = value[(open + 1)..^1].Split(',').Select(n => float.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : float.NaN).ToArray();
            switch (value[..open], numbers.Length)
            {
                case ("Color", 3 or 4): return new Color(numbers[0], numbers[1], numbers[2], numbers.Length == 4 ? numbers[3] : 1);
                case ("Vector2", 2): return new Vector2(numbers[0], numbers[1]);
                case ("Vector2i", 2): return new Vector2I((int)numbers[0], (int)numbers[1]);
            }
        }
        return value;
    }

    private static string Write(object? value)
    {
        string N(float f) => Write(f);
        return value switch
        {
            null => "null",
            string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"",
            bool b => b ? "true" : "false",
            float or double => Convert.ToDouble(value, CultureInfo.InvariantCulture) switch
            {
                var d when double.IsFinite(d) && d == Math.Floor(d) && Math.Abs(d) < 1e15 => d.ToString("0", CultureInfo.InvariantCulture) + ".0",
                var d => (value is float f ? f.ToString(CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture)),
            },
            Color c => $"Color({N(c.R)}, {N(c.G)}, {N(c.B)}, {N(c.A)})",
            Vector2 v => $"Vector2({N(v.X)}, {N(v.Y)})",
            Vector2I v => $"Vector2i({v.X}, {v.Y})",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "",
        };
    }
}

public partial class FileAccess : RefCounted
{
    internal FileAccess() { }

    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

    public static string GetFileAsString(string path)
    {
        var file = ProjectSettings.GlobalizePath(path);
        if (File.Exists(file))
            return File.ReadAllText(file);
        Engine.PrintError($"Can't open file from path '{path}'.");
        return "";
    }
}

public static class ResourceLoader
{
    private static readonly Dictionary<string, Resource> cache = new();

    public enum CacheMode : long
    {
        Reuse = 1,
    }

    public static bool Exists(string path, string typeHint = "") => File.Exists(ProjectSettings.GlobalizePath(path));

    public static T Load<T>(string path, string typeHint = null!, CacheMode cacheMode = CacheMode.Reuse) where T : class =>
        (T)(object)Load(path, cacheMode == CacheMode.Reuse)!;

    /// <summary>By the file's kind: a scene (or a map, which imports as one), a PNG as a texture of
    /// its size, a WAV as a sound of its length.</summary>
    private static Resource? Load(string path, bool reuse)
    {
        if (reuse && cache.TryGetValue(path, out var cached))
            return cached;
        var file = ProjectSettings.GlobalizePath(path);
        Resource? resource = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".tscn" or ".scn" or ".tmx" => new PackedScene { SceneName = Path.GetFileNameWithoutExtension(path) },
            ".png" when File.Exists(file) => Texture2D.FromPng(file),
            ".wav" when File.Exists(file) => AudioStreamWav.FromFile(file),
            _ => null,
        };
        if (resource == null)
            Engine.PrintError($"Failed loading resource: {path}.");
        else
            cache[path] = resource;
        return resource;
    }
}

/// <summary>project.godot's settings, and where res:// and user:// are.</summary>
public static class ProjectSettings
{
    private static readonly Dictionary<string, object?> settings = new();
    private static string resourcePath = "";
    private static string userPath = "";

    public static Variant GetSetting(string name, Variant defaultValue = default) =>
        settings.TryGetValue(name, out var value) ? new Variant(value) : defaultValue;

    public static string GlobalizePath(string path) =>
        path.StartsWith("res://") ? Path.Combine(resourcePath, path[6..])
        : path.StartsWith("user://") ? Path.Combine(userPath, path[7..])
        : path;

    /// <summary>res:// is the folder of project.godot; user:// is the user's data folder for
    /// the project, where Godot keeps it.</summary>
    internal static void Load(string projectFolder)
    {
        resourcePath = Path.GetFullPath(projectFolder) + Path.DirectorySeparatorChar;
        foreach (var (section, key, value) in ConfigFile.Read(File.ReadAllText(Path.Combine(resourcePath, "project.godot"))))
            settings[section.Length == 0 ? key : section + "/" + key] = value;
        var name = GetSetting("application/config/name", "Unnamed project").AsString();
        userPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "godot", "app_userdata", name) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(userPath);
    }
}

public static class OS
{
    internal static string[] UserArgs = [];

    public static string[] GetCmdlineUserArgs() => UserArgs.ToArray();

    /// <summary>No browser or file manager is opened from here.</summary>
    public static Error ShellOpen(string uri) => (Error)2; // Unavailable
}

public static class Time
{
    private static readonly Stopwatch clock = Stopwatch.StartNew();

    /// <summary>
    /// Counts from this class's first use rather than from engine start, as Godot does.
    /// </summary>
    public static ulong GetTicksMsec() => (ulong)clock.ElapsedMilliseconds;
}

public static class Input
{
    /// <summary>There is no keyboard here: no action is ever pressed.</summary>
    public static bool IsActionPressed(StringName action, bool exactMatch = false) => false;
}

public partial class InputEvent : Resource
{
    internal InputEvent() { }

    /// <summary>
    /// Always false, whatever the event. Godot matches the event against the action's entries in
    /// the input map.
    /// </summary>
    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) => false;
}

public partial class InputEventFromWindow : InputEvent
{
    internal InputEventFromWindow() { }
}

public partial class InputEventWithModifiers : InputEventFromWindow
{
    internal InputEventWithModifiers() { }
}

public partial class InputEventKey : InputEventWithModifiers
{
    public InputEventKey() { }

    public bool Pressed { get; set; }
}

public partial class InputEventMouse : InputEventWithModifiers
{
    internal InputEventMouse() { }
}

public partial class InputEventMouseButton : InputEventMouse
{
    public InputEventMouseButton() { }

    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
}

public partial class TextServer : RefCounted
{
    internal TextServer() { }

    public enum AutowrapMode : long
    {
        WordSmart = 3,
    }
}

public static class AudioServer
{
    /// <summary>
    /// Mute here and volume below are ignored, unlike Godot, which changes the bus.
    /// </summary>
    public static void SetBusMute(int busIdx, bool enable) { }

    public static void SetBusVolumeLinear(int busIdx, float volumeLinear) { }
}

public static class RenderingServer
{
    internal static Color ClearColor = new(0.3f, 0.3f, 0.3f);

    /// <summary>
    /// The colour is only stored, for SavePng to fill its pixels with. Godot uses it to clear the
    /// rendered screen.
    /// </summary>
    public static void SetDefaultClearColor(Color color) => ClearColor = color;
}
