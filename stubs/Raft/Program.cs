// Stand-in for the game process Raft.exe with BepInEx: its preloader, its chainloader, then the game.
namespace Raft;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using BepInEx;
using Mono.Cecil;
using PlayFab.Party;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        // Like the preloader: the patchers rewrite the game assembly before any game type is loaded.
        AssemblyDefinition game = AssemblyDefinition.ReadAssembly(Path.Combine(AppContext.BaseDirectory, "Managed", "Assembly-CSharp.dll"));
        // Unlike the BepInEx 5 preloader, this never calls a patcher's optional Initialize or
        // Finish methods, and it offers only Assembly-CSharp.dll from Managed.
        foreach (Type type in Load("patchers").SelectMany(assembly => assembly.GetExportedTypes())
            .Where(type => type.GetProperty("TargetDLLs")?.GetValue(null) is IEnumerable<string> targets && targets.Contains("Assembly-CSharp.dll")))
        {
            type.GetMethod("Patch", new[] { typeof(AssemblyDefinition) })?.Invoke(null, new object[] { game });
        }
        MemoryStream patched = new MemoryStream();
        game.Write(patched);
        AssemblyLoadContext.Default.LoadFromStream(new MemoryStream(patched.ToArray()));

        // Like the chainloader: each plug-in is created, and Awake called as Unity calls it.
        foreach (Type type in Load("plugins").SelectMany(assembly => assembly.GetTypes()).Where(type => type.IsDefined(typeof(BepInPlugin))))
        {
            // BepInEx's chainloader instead adds each BaseUnityPlugin as a component so that Unity
            // calls Awake, and it checks BepInProcess and dependencies. Here any attributed type
            // is constructed directly and Awake is invoked by reflection, with no such checks.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(Activator.CreateInstance(type), null);
        }
        Play();
    }

    private static IEnumerable<Assembly> Load(string folder) =>
        Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "BepInEx", folder)).GetFiles("*.dll").Select(file => Assembly.LoadFrom(file.FullName));

    // Kept out of Main, so that no game type is loaded before the patched assembly.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Play() => new Game().Run();
}

internal sealed class Game
{
    private readonly Raft_Network network = new Raft_Network();
    private readonly Pickup player = new Pickup { inventory = new PlayerInventory() };
    private readonly PlayFabMultiplayerManager party = PlayFabMultiplayerManager.Get();
    // The manager holds the plank and item spawners, not "other".
    private readonly Dictionary<string, ObjectSpawner_RaftDirection> spawners =
        new[] { "plank", "item", "other" }.ToDictionary(name => name, name => new ObjectSpawner_RaftDirection());

    internal void Run()
    {
        ComponentManager<Raft_Network>.Value = network;
        ComponentManager<ObjectSpawnerManager>.Value = new ObjectSpawnerManager { plankSpawner = spawners["plank"], itemSpawner = spawners["item"] };
        for (string line; (line = Console.ReadLine()) != null;)
        {
            try
            {
                Console.WriteLine(Do(line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Append("").ToArray()));
            }
            catch (Exception e) when (e is FormatException or OverflowException or IndexOutOfRangeException or KeyNotFoundException)
            {
                Console.WriteLine($"bad command '{line}': {e.Message}");
            }
        }
    }

    private string Do(string[] words)
    {
        switch (words[0])
        {
            case "host":
            case "client":
                Raft_Network.IsHost = words[0] == "host";
                network.IsConnectedToHost = true;
                party.State = PlayFabMultiplayerManagerState.ConnectedToNetwork;
                if (Raft_Network.IsHost) return "hosting";
                network.HostID = (Network_UserId)words[1];
                party.RemotePlayers.Add(new PlayFabPlayer(words[1]));
                return $"client of {words[1]}";
            case "join":
                party.RemotePlayers.Add(new PlayFabPlayer(words[1]));
                network.SendWorld((Network_UserId)words[1]);
                return $"{words[1]} joined";
            case "world":
                network.ReceiveWorld();
                return "world loaded";
            case "packet":
                byte[] data = Convert.FromHexString(words[2].Replace("-", ""));
                GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
                network.OnDataMessage(null, new PlayFabPlayer(words[1]), pinned.AddrOfPinnedObject(), (uint)data.Length);
                pinned.Free();
                return $"packet from {words[1]} handled";
            case "frame":
                Time.unscaledTime += float.Parse(words[1], CultureInfo.InvariantCulture);
                Application.Render();
                return FormattableString.Invariant($"time {Time.unscaledTime}");
            case "pickup":
                string kind = words[1], itemName = words[2];
                if (!"flotsam floating dropped hook other".Split(' ').Contains(kind)) return $"unknown pickup kind: {kind}";
                PickupItem item = new GameObject().AddComponent<PickupItem>();
                item.name = itemName;
                // flotsam and other are networked, flotsam from the plank spawner.
                if (kind is "flotsam" or "other") item.networkID = item.gameObject.AddComponent<PickupItem_Networked>();
                if (kind == "flotsam") item.networkID.spawner = spawners["plank"];
                if (kind == "floating") { item.gameObject.AddComponent<WaterFloatSemih2>(); item.pickupItemType = PickupItemType.LocalItem; }
                item.isDropped = kind == "dropped";
                if (kind == "hook") item.tag = "PickupHook";
                if (words[4] == "instance") item.itemInstance = new ItemInstance { UniqueName = itemName, Amount = int.Parse(words[3]) };
                else item.yields[itemName] = int.Parse(words[3]);
                player.PickupItem(item);
                return Count(itemName);
            case "tree":
                HarvestableTree tree = new HarvestableTree();
                tree.yields[words[1]] = int.Parse(words[2]);
                tree.Harvest(player.inventory);
                return Count(words[1]);
            case "wave":
                ObjectSpawner_RaftDirection spawner = spawners[words[1]];
                int before = spawner.spawnedObjects.Count;
                spawner.maxSpawnedObjects = words[3] == "" ? -1 : int.Parse(words[3]);
                spawner.SpawnWave(int.Parse(words[2]));
                return $"spawned {spawner.spawnedObjects.Count - before}, total {spawner.spawnedObjects.Count}";
            case "leave":
                network.ResetSession();
                return "session ended";
            case "quit":
                Application.Quit();
                return "quit";
            default:
                return words[0] == "" ? "" : $"unknown command: {words[0]}";
        }
    }

    private string Count(string itemName) => $"{itemName} {player.inventory.GetItemCount(itemName)}";
}
