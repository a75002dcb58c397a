// Stand-in for the BepInEx 5 members that src/ and the game stand-in call; not BepInEx.
namespace BepInEx
{
    using System;
    using System.IO;
    using System.Reflection;
    using BepInEx.Configuration;
    using BepInEx.Logging;
    using UnityEngine;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>The config file lies in BepInEx/config of the game folder, named after the GUID.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    using System;

    public sealed class ManualLogSource
    {
        private readonly string name;

        public ManualLogSource(string name) => this.name = name;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{name}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error  :{name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    /// <summary>An ini-style file of "key = value" lines under [section] headers.</summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly List<(string Section, string Key, Func<string> Text, Action<string> Set)> entries =
            new List<(string, string, Func<string>, Action<string>)>();

        public ConfigFile(string path) => this.path = path;

        /// <summary>Takes the value already in the file, else the default, and writes the file back.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(defaultValue, description.AcceptableValues);
            entries.Add((section, key,
                () => $"\n## {description.Description}\n# Default value: {Text(defaultValue)}\n{key} = {Text(entry.Value)}",
                text =>
                {
                    // A value that doesn't parse leaves the entry as it was.
                    try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                    catch (FormatException) { }
                }));
            Reload();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.GroupBy(e => e.Section)
                .SelectMany(group => group.Select(e => e.Text()).Prepend($"[{group.Key}]")));
            return entry;
        }

        public void Reload()
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (equals > 0 && !line.StartsWith("#"))
                {
                    string key = line.Substring(0, equals).Trim();
                    foreach (var entry in entries.Where(e => e.Section == section && e.Key == key))
                    {
                        entry.Set(line.Substring(equals + 1).Trim());
                    }
                }
            }
        }

        private static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T>
    {
        private readonly AcceptableValueBase acceptableValues;
        private T value;

        internal ConfigEntry(T value, AcceptableValueBase acceptableValues)
        {
            this.acceptableValues = acceptableValues;
            Value = value;
        }

        public T Value
        {
            get => value;
            set => this.value = acceptableValues == null ? value : (T)acceptableValues.Clamp(value);
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min;
        private readonly T max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value) =>
            min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }
}
