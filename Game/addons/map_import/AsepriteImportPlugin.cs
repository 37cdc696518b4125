#if TOOLS
using AdventureMMO.World;
using Godot;

namespace AdventureMMO.Addons;

/// <summary>
/// Turns a sprite's sidecar res://assets/sprites/NAME.json, Aseprite's export, into the
/// SpriteFrames that Art.Frames loads under that path: the PNG beside it cut by Art.FromAseprite.
/// </summary>
[Tool]
public partial class AsepriteImportPlugin : EditorImportPlugin
{
    public override string _GetImporterName() => "adventuremmo.aseprite";
    public override string _GetVisibleName() => "Sprite frames";
    public override string[] _GetRecognizedExtensions() => ["json"];
    public override string _GetSaveExtension() => "res";
    public override string _GetResourceType() => "SpriteFrames";
    public override int _GetPresetCount() => 1;
    public override string _GetPresetName(int presetIndex) => "Default";
    public override Godot.Collections.Array<Godot.Collections.Dictionary> _GetImportOptions(string path, int presetIndex) => [];
    public override bool _GetOptionVisibility(string path, StringName optionName, Godot.Collections.Dictionary options) => true;
    // Above the default of 1, so a sidecar imports as sprite frames rather than as Godot's own JSON.
    public override float _GetPriority() => 2;
    // After the textures, which the frames are cut from.
    public override int _GetImportOrder() => (int)ResourceImporter.ImportOrder.Default + 1;

    public override Error _Import(string sourceFile, string savePath, Godot.Collections.Dictionary options,
        Godot.Collections.Array<string> platformVariants, Godot.Collections.Array<string> genFiles)
    {
        // The sheet is the PNG of the same name, for example torch.png beside torch.json.
        var texture = ResourceLoader.Load<Texture2D>(sourceFile.GetBaseName() + ".png");
        SpriteFrames frames = Art.FromAseprite(texture, FileAccess.GetFileAsString(sourceFile));
        return ResourceSaver.Save(frames, $"{savePath}.{_GetSaveExtension()}");
    }
}
#endif
