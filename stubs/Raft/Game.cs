// Stand-in for the game itself: one player, a network, the flotsam spawners, played from commands.
namespace Raft;

using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using PlayFab.Party;
using UnityEngine;

internal sealed class Game
{
    private readonly Raft_Network network = new Raft_Network();
    private readonly ObjectSpawnerManager spawners = new ObjectSpawnerManager
    {
        plankSpawner = new ObjectSpawner_RaftDirection(),
        itemSpawner = new ObjectSpawner_RaftDirection(),
    };
    /// <summary>A raft-direction spawner that the manager doesn't hold.</summary>
    private readonly ObjectSpawner_RaftDirection other = new ObjectSpawner_RaftDirection();
    private readonly PlayerInventory inventory = new PlayerInventory();
    private readonly PlayFabMultiplayerManager party = PlayFabMultiplayerManager.Get();

    internal void Run()
    {
        ComponentManager<Raft_Network>.Value = network;
        ComponentManager<ObjectSpawnerManager>.Value = spawners;
        for (string line; (line = Console.ReadLine()) != null;)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            try
            {
                Console.WriteLine(Do(words));
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
            {
                Console.WriteLine($"{(e is IndexOutOfRangeException ? "missing argument" : "bad number")}: {line}");
            }
        }
    }

    private string Do(string[] words)
    {
        switch (words[0])
        {
            case "host":
                return Start(true, "hosting");
            case "client":
                network.HostID = (Network_UserId)words[1];
                party.RemotePlayers.Add(new PlayFabPlayer(words[1]));
                return Start(false, $"client of {words[1]}");
            case "join":
                party.RemotePlayers.Add(new PlayFabPlayer(words[1]));
                network.SendWorld((Network_UserId)words[1]);
                return $"{words[1]} joined";
            case "world":
                network.ReceiveWorld();
                return "world loaded";
            case "packet":
                byte[] data = Convert.FromHexString(words[2].Replace("-", ""));
                IntPtr buffer = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, buffer, data.Length);
                PlayFabPlayer from = party.RemotePlayers.FirstOrDefault(p => p.EntityKey.Id == words[1]) ?? new PlayFabPlayer(words[1]);
                network.OnDataMessage(null, from, buffer, (uint)data.Length);
                Marshal.FreeHGlobal(buffer);
                return $"packet from {words[1]} handled";
            case "frame":
                Time.unscaledTime += float.Parse(words[1], CultureInfo.InvariantCulture);
                Application.Render();
                return $"time {Time.unscaledTime.ToString(CultureInfo.InvariantCulture)}";
            case "pickup":
                return Pickup(words[1], words[2], int.Parse(words[3], CultureInfo.InvariantCulture), words.Length > 4 && words[4] == "instance");
            case "tree":
                HarvestableTree tree = new HarvestableTree();
                tree.yields[words[1]] = int.Parse(words[2], CultureInfo.InvariantCulture);
                tree.Harvest(inventory);
                return Count(words[1]);
            case "wave":
                ObjectSpawner_RaftDirection spawner = words[1] == "plank" ? spawners.plankSpawner : words[1] == "item" ? spawners.itemSpawner : words[1] == "other" ? other : null;
                if (spawner == null) return $"unknown spawner: {words[1]}";
                int attempts = int.Parse(words[2], CultureInfo.InvariantCulture), before = spawner.spawnedObjects.Count;
                spawner.maxSpawnedObjects = words.Length > 3 ? int.Parse(words[3], CultureInfo.InvariantCulture) : -1;
                spawner.SpawnWave(attempts);
                return $"spawned {spawner.spawnedObjects.Count - before}, total {spawner.spawnedObjects.Count}";
            case "leave":
                network.ResetSession();
                return "session ended";
            case "quit":
                Application.Quit();
                return "quit";
            default:
                return $"unknown command: {words[0]}";
        }
    }

    private string Start(bool host, string what)
    {
        Raft_Network.IsHost = host;
        network.IsConnectedToHost = true;
        party.State = PlayFabMultiplayerManagerState.ConnectedToNetwork;
        return what;
    }

    private string Pickup(string kind, string itemName, int amount, bool instance)
    {
        GameObject body = new GameObject();
        PickupItem item = body.AddComponent<PickupItem>();
        item.name = itemName;
        switch (kind)
        {
            case "flotsam":
            case "other":
                item.networkID = body.AddComponent<PickupItem_Networked>();
                item.networkID.spawner = kind == "flotsam" ? spawners.plankSpawner : null;
                break;
            case "floating":
                item.pickupItemType = PickupItemType.LocalItem;
                body.AddComponent<WaterFloatSemih2>();
                break;
            case "dropped":
                item.isDropped = true;
                break;
            case "hook":
                item.tag = "PickupHook";
                break;
            default:
                return $"unknown pickup kind: {kind}";
        }
        if (instance) item.itemInstance = new ItemInstance { UniqueName = itemName, Amount = amount };
        else item.yields[itemName] = amount;
        new Pickup { inventory = inventory }.PickupItem(item);
        return Count(itemName);
    }

    private string Count(string itemName) => $"{itemName} {inventory.GetItemCount(itemName)}";
}
