namespace RaftResourceMultiplier;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PlayFab.Party;
using UnityEngine;

internal static class SettingsSync
{
    private static Multipliers? settings;
    private static float nextRequest;
    /// <summary>
    /// The host loads its settings on first use in each session and keeps them. A client uses
    /// vanilla rates until the host's values arrive. Spawn is never sent, so it stays 100 on
    /// clients.
    /// </summary>
    internal static Multipliers Current => Raft_Network.IsHost && settings == null
        ? (settings = MultiplierRuntime.Instance.ReadSettings()).Value
        : settings ?? Multipliers.Vanilla;

    internal static void Reset()
    {
        settings = null;
        nextRequest = 0;
        SpawnPatch.Reset();
        RewardPatches.Reset();
    }

    internal static void RequestIfNeeded()
    {
        // Clients ask again every 2 seconds of unscaled time until the settings are accepted.
        if (Raft_Network.IsHost || settings != null || Time.unscaledTime < nextRequest) return;
        nextRequest = Time.unscaledTime + 2;
        Raft_Network network = ComponentManager<Raft_Network>.Value;
        if (network != null && network.IsConnectedToHost && !GameManager.IsLeavingGame)
        {
            // A packet with both values 0 is the request form.
            SendTo(network.HostID, SettingsPacket.Create(0, 0));
        }
    }

    private static void SendHostSettings(Network_UserId recipient)
    {
        Multipliers values = Current;
        SendTo(recipient, SettingsPacket.Create(values.Flotsam, values.Harvest));
    }

    private static void SendTo(Network_UserId recipient, byte[] packet)
    {
        PlayFabMultiplayerManager manager = PlayFabMultiplayerManager.Get();
        if (manager == null || manager.State != PlayFabMultiplayerManagerState.ConnectedToNetwork) return;
        foreach (PlayFabPlayer player in manager.RemotePlayers)
        {
            // Sends to the first remote player whose entity id matches the recipient. If none
            // matches, nothing is sent.
            if ((Network_UserId)player.EntityKey.Id != recipient) continue;
            manager.SendDataMessage(packet, new[] { player }, DeliveryOption.Guaranteed);
            return;
        }
    }

    internal static void BeforeSendWorld(Network_UserId id)
    {
        // The host pushes its values before the world data, so a joining player has them when the
        // world loads.
        if (Raft_Network.IsHost) SendHostSettings(id);
    }

    internal static void WorldReceived()
    {
        // Reading Current makes a host load its settings when the world arrives.
        _ = Current;
    }

    internal static bool ReceivePacket(Raft_Network network, PlayFabPlayer from, IntPtr ptr, uint size)
    {
        // Returning true passes packets that aren't ours on to the game; false consumes them.
        if (!SettingsPacket.TryRead(ptr, size, out int flotsam, out int harvest)) return true;
        if (!network.IsConnectedToHost || GameManager.IsLeavingGame) return false;

        Network_UserId sender = (Network_UserId)from.EntityKey.Id;
        // Clients accept only the first reply, only from the host and only within 20 to 500.
        if (Raft_Network.IsHost && flotsam == 0 && harvest == 0) SendHostSettings(sender);
        else if (!Raft_Network.IsHost && sender == network.HostID && settings == null &&
            flotsam >= 20 && flotsam <= 500 && harvest >= 20 && harvest <= 500)
        {
            settings = new Multipliers(100, flotsam, harvest);
            MultiplierRuntime.Instance.LogSynced(settings.Value);
        }
        return false;
    }
}

internal static class SettingsPacket
{
    private static readonly byte[] Header = { 0xe0, 0x26, 1, 1, 0, 0, 0, (byte)'Y', (byte)'R', (byte)'M', 1 };

    /// <summary>
    /// The header is followed by two 16-bit little-endian values. Anything above 65535 is
    /// truncated.
    /// </summary>
    internal static byte[] Create(int flotsam, int harvest)
    {
        byte[] packet = new byte[Header.Length + 4];
        Header.CopyTo(packet, 0);
        packet[Header.Length] = (byte)flotsam;
        packet[Header.Length + 1] = (byte)(flotsam >> 8);
        packet[Header.Length + 2] = (byte)harvest;
        packet[Header.Length + 3] = (byte)(harvest >> 8);
        return packet;
    }

    internal static bool TryRead(IntPtr packet, uint size, out int flotsam, out int harvest)
    {
        flotsam = harvest = 0;
        // Exact size and a full header match are required before any value is read.
        if (size != Header.Length + 4 || packet == IntPtr.Zero) return false;
        for (int i = 0; i < Header.Length; i++)
        {
            if (Marshal.ReadByte(packet, i) != Header[i]) return false;
        }
        flotsam = Marshal.ReadByte(packet, Header.Length) | (Marshal.ReadByte(packet, Header.Length + 1) << 8);
        harvest = Marshal.ReadByte(packet, Header.Length + 2) | (Marshal.ReadByte(packet, Header.Length + 3) << 8);
        return true;
    }
}

internal static class SpawnPatch
{
    private static readonly FractionalAmounts<ObjectSpawner_RaftDirection> Amounts =
        new FractionalAmounts<ObjectSpawner_RaftDirection>();

    internal static void Reset()
    {
        Amounts.Clear();
    }

    internal static bool IsFlotsamSpawner(ObjectSpawner spawner)
    {
        ObjectSpawnerManager manager = ComponentManager<ObjectSpawnerManager>.Value;
        return spawner != null && manager != null &&
            (spawner == manager.plankSpawner || spawner == manager.itemSpawner);
    }

    internal static int ScaleSpawn(int amount, ObjectSpawner_RaftDirection spawner)
    {
        int percent = SettingsSync.Current.Spawn;
        // Only the plank and item spawners are scaled.
        if (percent == 100 || !IsFlotsamSpawner(spawner)) return amount;

        int scaled = Amounts.Scale(spawner, amount, percent);
        // Capped at remaining capacity, so max 10 with 8 spawned turns 4 into 2. The carried
        // remainder is not adjusted by the cap.
        if (spawner.maxSpawnedObjects >= 0)
        {
            scaled = Math.Min(scaled, Math.Max(0, spawner.maxSpawnedObjects - spawner.spawnedObjects.Count));
        }
        return scaled;
    }
}
