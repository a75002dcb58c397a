namespace RaftResourceMultiplier;

using UnityEngine;

internal static class RewardPatches
{
    private static readonly FractionalAmounts<string> Flotsam = new FractionalAmounts<string>();
    private static readonly FractionalAmounts<string> Harvest = new FractionalAmounts<string>();
    private static int pickupLogs;
    private static int pickupPathLogs;

    internal static void Reset()
    {
        Flotsam.Clear();
        Harvest.Clear();
        pickupLogs = 0;
        pickupPathLogs = 0;
    }

    private static int ScalePickup(PickupItem pickup, string itemName, int amount)
    {
        // Items a player dropped are never scaled, so dropping and re-picking cannot multiply
        // them.
        if (pickup.isDropped) return LogReward(itemName, "player drop", amount, amount);
        if (pickup.CompareTag("PickupHook")) return LogReward(itemName, "hook harvest", amount, Harvest.Scale(itemName, amount, SettingsSync.Current.Harvest));

        // Flotsam is anything from a raft-direction spawner, or a local floating item with no
        // spawner.
        PickupItem_Networked networked = pickup.networkID;
        if (networked == null) networked = pickup.GetComponent<PickupItem_Networked>();
        ObjectSpawner spawner = networked != null ? networked.spawner : null;
        bool flotsam = spawner is ObjectSpawner_RaftDirection ||
            (spawner == null && pickup.pickupItemType == PickupItemType.LocalItem &&
             pickup.GetComponent<WaterFloatSemih2>() != null);
        int scaled = flotsam ? Flotsam.Scale(itemName, amount, SettingsSync.Current.Flotsam) : amount;
        return LogReward(itemName, flotsam ? "flotsam" : "other", amount, scaled);
    }

    private static int LogReward(string itemName, string source, int amount, int scaled)
    {
        // Only the first 8 rewards per session are logged; Reset starts the count again.
        if (pickupLogs < 8)
        {
            pickupLogs++;
            MultiplierRuntime.Instance.LogPickup(itemName, source, amount, scaled);
        }
        return scaled;
    }

    internal static int AddPickupReward(PlayerInventory inventory, string itemName, int amount, PickupItem pickup) =>
        inventory.AddItem(itemName, ScalePickup(pickup, itemName, amount));

    internal static void AddPickupInstance(PlayerInventory inventory, ItemInstance item, bool dropIfFull, PickupItem pickup)
    {
        int scaled = ScalePickup(pickup, item.UniqueName, item.Amount);
        // Fractional carry can scale a small amount to 0, for example 1 at 50%. Then nothing is
        // added.
        if (scaled == 0) return;
        // The new amount is set on a clone, not on the item that was passed in.
        if (scaled != item.Amount) { item = item.Clone(); item.Amount = scaled; }
        inventory.AddItem(item, dropIfFull);
    }

    internal static int AddTreeReward(PlayerInventory inventory, string itemName, int amount) =>
        inventory.AddItem(itemName, Harvest.Scale(itemName, amount, SettingsSync.Current.Harvest));

    internal static void PickupEntered(PickupItem item)
    {
        if (item != null && pickupPathLogs < 8)
        {
            pickupPathLogs++;
            MultiplierRuntime.Instance.LogPickupEntered(item);
        }
    }
}
