/*
 * Native entry point the engine calls to start the game assembly: it points the Godot core
 * assembly's native imports at the engine handle, loads the engine's callback table, writes the
 * managed callbacks back out, then registers this assembly's scripts.
 */
using System;
using System.Runtime.InteropServices;
using Godot.Bridge;
using Godot.NativeInterop;

namespace GodotPlugins.Game;

internal static class Main
{
    [UnmanagedCallersOnly(EntryPoint = "godotsharp_game_main_init")]
    private static godot_bool InitializeFromGameProject(nint godotDllHandle, nint outManagedCallbacks, nint unmanagedCallbacks, int unmanagedCallbacksSize)
    {
        try
        {
            DllImportResolver dllImportResolver = new GodotDllImportResolver(godotDllHandle).OnResolveDllImport;

            var coreAssembly = typeof(global::Godot.GodotObject).Assembly;
            NativeLibrary.SetDllImportResolver(coreAssembly, dllImportResolver);

            NativeFuncs.Initialize(unmanagedCallbacks, unmanagedCallbacksSize);

            ManagedCallbacks.Create(outManagedCallbacks);

#pragma warning disable CS0618
            ScriptManagerBridge.LookupScriptsInAssembly(typeof(Main).Assembly);
#pragma warning restore CS0618

            return godot_bool.True;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            return false.ToGodotBool();
        }
    }
}
