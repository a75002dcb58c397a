// Stand-in for the game's classes that src/ uses, with the plain behaviour that the patcher hooks.
using System;
using System.Collections.Generic;
using PlayFab.Party;
using UnityEngine;

public static class ComponentManager<T>
{
    public static T Value;
}

public static class GameManager
{
    public static bool IsLeavingGame;
}

public record struct Network_UserId
{
    private string id;

    public static explicit operator Network_UserId(string id) => new Network_UserId { id = id };

    public override string ToString() => id;
}

public sealed class ItemInstance
{
    public string UniqueName;
    public int Amount;

    public ItemInstance Clone() => (ItemInstance)MemberwiseClone();
}

public sealed class PlayerInventory
{
    private readonly Dictionary<string, int> counts = new Dictionary<string, int>();

    public int AddItem(string uniqueName, int amount)
    {
        counts[uniqueName] = GetItemCount(uniqueName) + amount;
        return amount;
    }

    public void AddItem(ItemInstance item, bool dropIfFull) => AddItem(item.UniqueName, item.Amount);

    public int GetItemCount(string uniqueName) => counts.TryGetValue(uniqueName, out int count) ? count : 0;
}

public enum PickupItemType { Networked, LocalItem }

public sealed class WaterFloatSemih2 : MonoBehaviour
{
}

public sealed class PickupItem_Networked : MonoBehaviour
{
    public ObjectSpawner spawner;
}

public sealed class PickupItem : MonoBehaviour
{
    public bool isDropped;
    public PickupItem_Networked networkID;
    public PickupItemType pickupItemType;
    public Dictionary<string, int> yields = new Dictionary<string, int>();
    public ItemInstance itemInstance;
}

public sealed class Pickup : MonoBehaviour
{
    public PlayerInventory inventory;

    public void PickupItem(PickupItem item)
    {
        foreach (KeyValuePair<string, int> yield in item.yields) inventory.AddItem(yield.Key, yield.Value);
        if (item.itemInstance != null) inventory.AddItem(item.itemInstance, true);
    }
}

public sealed class HarvestableTree : MonoBehaviour
{
    public Dictionary<string, int> yields = new Dictionary<string, int>();

    public void Harvest(PlayerInventory inventory)
    {
        foreach (KeyValuePair<string, int> yield in yields) inventory.AddItem(yield.Key, yield.Value);
    }
}

public class ObjectSpawner : MonoBehaviour
{
    public int maxSpawnedObjects = -1;
    public List<GameObject> spawnedObjects = new List<GameObject>();
}

public sealed class ObjectSpawner_RaftDirection : ObjectSpawner
{
    public void SpawnWave(int attempts)
    {
        for (int i = 0; i < attempts; i++) spawnedObjects.Add(new GameObject());
    }
}

public sealed class ObjectSpawnerManager : MonoBehaviour
{
    public ObjectSpawner_RaftDirection plankSpawner;
    public ObjectSpawner_RaftDirection itemSpawner;
}

public sealed class Raft_Network : MonoBehaviour
{
    public static bool IsHost;
    public bool IsConnectedToHost;
    public Network_UserId HostID;

    public void SendWorld(Network_UserId id) => Console.WriteLine($"world sent to {id}");

    public void ReceiveWorld()
    {
    }

    public void ResetSession()
    {
        IsHost = IsConnectedToHost = false;
        PlayFabMultiplayerManager.Get().State = PlayFabMultiplayerManagerState.NotConnected;
        PlayFabMultiplayerManager.Get().RemotePlayers.Clear();
    }

    public void OnDataMessage(object sender, PlayFabPlayer from, IntPtr buffer, uint size) =>
        Console.WriteLine($"game packet {from.EntityKey.Id} {size}");
}
