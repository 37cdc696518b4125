#if TOOLS
using AdventureMMO.Map;
using AdventureMMO.World;
using Godot;

namespace AdventureMMO.Addons;

/// <summary>
/// Turns res://assets/maps/NAME.tmx into the PackedScene that WorldView loads under that path:
/// the map read as WorldScreen reads it, built by MapScene.
/// </summary>
[Tool]
public partial class TmxImportPlugin : EditorImportPlugin
{
    public override string _GetImporterName() => "adventuremmo.tmx";
    public override string _GetVisibleName() => "Map scene";
    public override string[] _GetRecognizedExtensions() => ["tmx"];
    public override string _GetSaveExtension() => "scn";
    public override string _GetResourceType() => "PackedScene";
    public override int _GetPresetCount() => 1;
    public override string _GetPresetName(int presetIndex) => "Default";
    public override Godot.Collections.Array<Godot.Collections.Dictionary> _GetImportOptions(string path, int presetIndex) => [];
    public override bool _GetOptionVisibility(string path, StringName optionName, Godot.Collections.Dictionary options) => true;
    public override float _GetPriority() => 1;
    // After the textures, which the tile sets and sprites are made of.
    public override int _GetImportOrder() => (int)ResourceImporter.ImportOrder.Scene;

    public override Error _Import(string sourceFile, string savePath, Godot.Collections.Dictionary options,
        Godot.Collections.Array<string> platformVariants, Godot.Collections.Array<string> genFiles)
    {
        // TiledMap.Load finds the map as maps/NAME.tmx under res://assets/.
        string name = sourceFile.GetFile().GetBaseName();
        TiledMap map = TiledMap.Load(path => FileAccess.GetFileAsString("res://assets/" + path), name);
        MapScene scene = MapScene.Build(map, name);
        var packed = new PackedScene();
        Error error = packed.Pack(scene);
        scene.Free();
        return error != Error.Ok ? error : ResourceSaver.Save(packed, $"{savePath}.{_GetSaveExtension()}");
    }
}
#endif
