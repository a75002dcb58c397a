namespace RaftResourceMultiplier;

using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using PlayFab.Party;
using UnityEngine;

[BepInPlugin(PluginGuid, "Raft Resource Multiplier", "0.1.5")]
[BepInProcess("Raft.exe")]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string PluginGuid = "dev.zaldanix.raftresourcemultiplier";

    private void Awake() => MultiplierRuntime.Start(Config, Logger);
}

internal sealed class MultiplierRuntime
{
    internal static MultiplierRuntime Instance { get; private set; }

    private readonly ConfigFile config;
    private readonly ManualLogSource logger;
    private readonly List<FieldInfo> boundFields = new List<FieldInfo>();
    private readonly ConfigEntry<float> spawn;
    private readonly ConfigEntry<float> flotsam;
    private readonly ConfigEntry<float> harvest;

    private MultiplierRuntime(ConfigFile config, ManualLogSource logger)
    {
        this.config = config;
        this.logger = logger;
        spawn = BindMultiplier("FlotsamSpawn", "Ocean flotsam spawn attempts per wave.");
        flotsam = BindMultiplier("FlotsamPickup", "Rewards from the first pickup of ocean flotsam.");
        harvest = BindMultiplier("Harvest", "Rewards from chopping trees and mining with a hook.");
    }

    /// <summary>
    /// Runs once per process. Instance is set before binding because the callbacks read settings
    /// through it.
    /// </summary>
    internal static void Start(ConfigFile config, ManualLogSource logger)
    {
        if (Instance != null) return;
        MultiplierRuntime runtime = new MultiplierRuntime(config, logger);
        Instance = runtime;

        try
        {
            runtime.BindGameCallbacks();
            Application.onBeforeRender += SettingsSync.RequestIfNeeded;
            Application.quitting += runtime.Shutdown;
            logger.LogInfo("Raft Resource Multiplier initialized. Preloader callbacks bound for the game process.");
        }
        catch (Exception exception)
        {
            // Nulls any callback fields already bound, so the game never calls into a half-started
            // runtime.
            runtime.Shutdown();
            logger.LogError(exception);
        }
    }

    private void BindGameCallbacks()
    {
        // The patched game assembly, found through Pickup, holds the callback type. Without it no
        // reward or spawn is ever scaled.
        Type callbacks = typeof(Pickup).Assembly.GetType("RaftResourceMultiplier.GameCallbacks");
        if (callbacks == null)
        {
            throw new InvalidOperationException("Resource multiplier patcher is missing or failed. Install RaftResourceMultiplier.Patcher.dll in BepInEx/patchers and restart.");
        }

        Dictionary<string, Delegate> delegates = new Dictionary<string, Delegate>
        {
            ["PickupNamed"] = new Func<PlayerInventory, string, int, PickupItem, int>(RewardPatches.AddPickupReward),
            ["PickupInstance"] = new Action<PlayerInventory, ItemInstance, bool, PickupItem>(RewardPatches.AddPickupInstance),
            ["TreeReward"] = new Func<PlayerInventory, string, int, int>(RewardPatches.AddTreeReward),
            ["ScaleSpawn"] = new Func<int, ObjectSpawner_RaftDirection, int>(SpawnPatch.ScaleSpawn),
            ["PickupEntered"] = new Action<PickupItem>(RewardPatches.PickupEntered),
            ["WorldReceived"] = new Action(SettingsSync.WorldReceived),
            ["SessionReset"] = new Action(SettingsSync.Reset),
            ["SendWorld"] = new Action<Network_UserId>(SettingsSync.BeforeSendWorld),
            ["ReceivePacket"] = new Func<Raft_Network, PlayFabPlayer, IntPtr, uint, bool>(SettingsSync.ReceivePacket),
        };

        // Each key must name a public static field on that type. Bound fields are recorded so
        // shutdown can null exactly those.
        foreach (KeyValuePair<string, Delegate> item in delegates)
        {
            FieldInfo field = callbacks.GetField(item.Key, BindingFlags.Public | BindingFlags.Static);
            if (field == null) throw new InvalidOperationException($"Missing preloader callback {item.Key}. Install the matching patcher version.");
            field.SetValue(null, item.Value);
            boundFields.Add(field);
        }
    }

    private void ClearGameCallbacks()
    {
        foreach (FieldInfo field in boundFields) field.SetValue(null, null);
        boundFields.Clear();
    }

    private ConfigEntry<float> BindMultiplier(string key, string description)
    {
        // Default 1.0 is vanilla. The range 0.2 to 5.0 becomes 20 to 500 percent, the same bounds
        // a joining player accepts from the host.
        return config.Bind("Multipliers", key, 1.0f,
            new ConfigDescription(
                description + " The host's settings are loaded when a world opens, at 0.01 precision.",
                new AcceptableValueRange<float>(0.2f, 5.0f)));
    }

    internal Multipliers ReadSettings()
    {
        // Reloads so edits to the file take effect the next time a world opens, not only at
        // launch.
        config.Reload();
        Multipliers multipliers = new Multipliers(
            ToPercent(spawn.Value),
            ToPercent(flotsam.Value),
            ToPercent(harvest.Value));
        logger.LogInfo($"Host settings loaded: spawn {multipliers.Spawn / 100.0f:0.##}x, flotsam pickup {multipliers.Flotsam / 100.0f:0.##}x, harvest {multipliers.Harvest / 100.0f:0.##}x.");
        return multipliers;
    }

    internal void LogPickup(string itemName, string source, int original, int scaled) =>
        logger.LogInfo($"Pickup {itemName}: {source}, {original} -> {scaled}.");

    internal void LogPickupEntered(PickupItem item) =>
        logger.LogInfo($"Pickup path called: {item.name}, tag {item.tag}, dropped {item.isDropped}.");

    internal void LogSynced(Multipliers settings) =>
        logger.LogInfo($"Host settings received: flotsam pickup {settings.Flotsam / 100.0f:0.##}x, harvest {settings.Harvest / 100.0f:0.##}x.");

    /// <summary>
    /// Rounds to whole percent, so 1.234 becomes 123 and 1.235 becomes 124. NaN falls back to 100.
    /// </summary>
    private static int ToPercent(float multiplier) =>
        float.IsNaN(multiplier) ? 100 : (int)Math.Round(multiplier * 100.0f, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Unsubscribes before clearing callbacks and session state, so nothing reads a null Instance
    /// afterwards.
    /// </summary>
    private void Shutdown()
    {
        Application.onBeforeRender -= SettingsSync.RequestIfNeeded;
        Application.quitting -= Shutdown;
        ClearGameCallbacks();
        SettingsSync.Reset();
        Instance = null;
    }
}
