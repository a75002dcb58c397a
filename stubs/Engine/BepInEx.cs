// Stand-in for the BepInEx 5 members that src/ and the game stand-in call; not BepInEx.
namespace BepInEx;

using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

public sealed class BepInPlugin : Attribute
{
    /// <summary>
    /// Version is dropped here, while BepInEx's BepInPlugin parses it into a Version property.
    /// </summary>
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
    }

    public string GUID { get; }
    public string Name { get; }
}

public sealed class BepInProcess : Attribute
{
    public BepInProcess(string ProcessName)
    {
    }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
        Config = new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", info.GUID + ".cfg"));
        Logger = new ManualLogSource(info.Name);
    }

    protected ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
}
