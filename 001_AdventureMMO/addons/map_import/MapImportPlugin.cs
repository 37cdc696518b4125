#if TOOLS
using Godot;

namespace AdventureMMO.Addons;

/// <summary>Registers the .tmx import while the plug-in is on in the editor.</summary>
[Tool]
public partial class MapImportPlugin : EditorPlugin
{
    private TmxImportPlugin import;

    public override void _EnterTree()
    {
        import = new TmxImportPlugin();
        AddImportPlugin(import);
    }

    public override void _ExitTree()
    {
        RemoveImportPlugin(import);
        import = null;
    }
}
#endif
