// Stand-in for the game process Raft.exe with BepInEx installed: the preloader's and the chainloader's
// part, then the game played from commands on standard input.
namespace Raft;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using BepInEx;
using Mono.Cecil;

internal static class Program
{
    private static void Main()
    {
        // Like the preloader: each patcher rewrites the game assembly before any game type is loaded.
        AssemblyDefinition game = AssemblyDefinition.ReadAssembly(Path.Combine(AppContext.BaseDirectory, "Managed", "Assembly-CSharp.dll"));
        foreach (Type type in Load("patchers").SelectMany(assembly => assembly.GetExportedTypes()))
        {
            MethodInfo patch = type.GetMethod("Patch", new[] { typeof(AssemblyDefinition) });
            if (patch != null && type.GetProperty("TargetDLLs")?.GetValue(null) is IEnumerable<string> targets &&
                targets.Contains("Assembly-CSharp.dll"))
            {
                patch.Invoke(null, new object[] { game });
            }
        }
        MemoryStream patched = new MemoryStream();
        game.Write(patched);
        patched.Position = 0;
        AssemblyLoadContext.Default.LoadFromStream(patched);

        // Like the chainloader: each plug-in is created, and Awake called as Unity calls it.
        foreach (Type type in Load("plugins").SelectMany(assembly => assembly.GetTypes())
            .Where(type => type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.IsDefined(typeof(BepInPlugin))))
        {
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(Activator.CreateInstance(type), null);
        }
        Play();
    }

    private static IEnumerable<Assembly> Load(string folder) =>
        Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "BepInEx", folder))
            .GetFiles("*.dll").Select(file => Assembly.LoadFrom(file.FullName));

    /// <summary>Kept out of Main, so no game type is loaded before the patched assembly.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Play() => new Game().Run();
}
