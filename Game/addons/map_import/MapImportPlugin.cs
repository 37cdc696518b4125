#if TOOLS
using Godot;

namespace AdventureMMO.Addons;

/// <summary>Registers the .tmx and the sprites' .json imports while the plug-in is on in the editor.</summary>
[Tool]
public partial class MapImportPlugin : EditorPlugin
{
    private TmxImportPlugin import;
    private AsepriteImportPlugin spriteImport;

    public override void _EnterTree()
    {
        import = new TmxImportPlugin();
        AddImportPlugin(import);
        spriteImport = new AsepriteImportPlugin();
        AddImportPlugin(spriteImport);
    }

    public override void _ExitTree()
    {
        RemoveImportPlugin(import);
        RemoveImportPlugin(spriteImport);
        import = null;
        spriteImport = null;
    }
}
#endif
