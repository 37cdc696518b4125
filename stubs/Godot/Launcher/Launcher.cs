// The engine's part of running the game on the stand-in for the Godot engine (stubs/Godot): it
// reads the project, calls the game assembly's entry point as the engine does when it loads it,
// adds the main scene under the tree's root and runs 60 frames a second until the game quits.
//   Launcher [--path DIR] [-- the game's own arguments]
// Ctrl+C asks the game to close, as the window's close box does.
#nullable enable
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Godot;
using Godot.Bridge;
using Godot.NativeInterop;

namespace GodotLauncher;

internal static unsafe class Launcher
{
    private static int Main(string[] args)
    {
        var split = Array.IndexOf(args, "--");
        var own = split < 0 ? args : args[..split];
        OS.UserArgs = split < 0 ? [] : args[(split + 1)..];
        var path = Array.IndexOf(own, "--path");
        foreach (var arg in own.Where((_, i) => path < 0 || (i != path && i != path + 1)))
            Console.Error.WriteLine($"Unknown argument: {arg} (the game's own arguments go after --)");
        ProjectSettings.Load(path >= 0 && path + 1 < own.Length ? own[path + 1] : FindProject());

        // The engine finds the game's exported entry point and calls it through its pointer.
        var init = typeof(Launcher).Assembly.GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Single(m => m.GetCustomAttribute<UnmanagedCallersOnlyAttribute>()?.EntryPoint == "godotsharp_game_main_init");
        var entry = (delegate* unmanaged<IntPtr, IntPtr, IntPtr, int, godot_bool>)init.MethodHandle.GetFunctionPointer();
        // The engine's own binary is the game's "__Internal" library; the stand-in has no tables of
        // native or managed callbacks to hand over.
        if (entry(NativeLibrary.GetMainProgramHandle(), IntPtr.Zero, IntPtr.Zero, 0) != godot_bool.True)
        {
            Console.Error.WriteLine("The game assembly failed to initialise.");
            return 1;
        }

        // The main scene's root is the script class the scene is named after.
        var tree = SceneTree.Current;
        tree.Start();
        var mainScene = ProjectSettings.GetSetting("application/run/main_scene").AsString();
        var rootType = ScriptManagerBridge.Scripts.Single(t =>
            t.Name == Path.GetFileNameWithoutExtension(mainScene) && t.IsSubclassOf(typeof(Node)));
        var scene = GD.Load<PackedScene>(mainScene);
        tree.Root.AddChild((Node)typeof(PackedScene).GetMethod(nameof(PackedScene.Instantiate))!
            .MakeGenericMethod(rootType).Invoke(scene, [default(PackedScene.GenEditState)])!);

        var closeAsked = 0;
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            closeAsked = 1;
        };
        var frame = TimeSpan.FromSeconds(1.0 / 60);
        var clock = Stopwatch.StartNew();
        var last = clock.Elapsed - frame;
        while (tree.QuitCode == null)
        {
            if (Interlocked.Exchange(ref closeAsked, 0) == 1)
                tree.CloseRequested();
            var now = clock.Elapsed;
            tree.Iterate((now - last).TotalSeconds);
            last = now;
            var wait = now + frame - clock.Elapsed;
            if (wait > TimeSpan.Zero)
                Thread.Sleep(wait);
        }
        return tree.QuitCode.Value;
    }

    /// <summary>The game's folder, Game/, in the repository this launcher was built in.</summary>
    private static string FindProject()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Game", "project.godot")))
                return Path.Combine(dir.FullName, "Game");
        return "Game";
    }
}
