// Stand-in for BepInEx's config file: "key = value" lines under [section] headers.
namespace BepInEx.Configuration;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

public sealed class ConfigFile
{
    private readonly string path;
    // Values by section and key, bound or not, so that writing the file keeps them all.
    private readonly Dictionary<(string Section, string Key), string> values = new Dictionary<(string, string), string>();
    private readonly List<Action> entries = new List<Action>();

    public ConfigFile(string path) => this.path = path;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
        ConfigEntry<T> entry = new ConfigEntry<T>();
        entries.Add(() =>
        {
            // A value that doesn't parse counts as the default, one out of range as the nearest bound.
            try { entry.Value = (T)Convert.ChangeType(values[(section, key)], typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { entry.Value = defaultValue; }
            entry.Value = (T)(description.AcceptableValues?.Clamp(entry.Value) ?? entry.Value);
            values[(section, key)] = Convert.ToString(entry.Value, CultureInfo.InvariantCulture);
        });
        values[(section, key)] = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
        Reload();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllLines(path, values.GroupBy(value => value.Key.Section)
            .SelectMany(group => group.Select(value => $"{value.Key.Key} = {value.Value}").Prepend($"[{group.Key}]")));
        return entry;
    }

    public void Reload()
    {
        string section = "";
        foreach (string line in File.Exists(path) ? File.ReadAllLines(path).Select(line => line.Trim()) : new string[0])
        {
            int equals = line.IndexOf('=');
            if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
            else if (equals > 0) values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
        }
        foreach (Action read in entries) read();
    }
}

public sealed class ConfigEntry<T>
{
    /// <summary>
    /// The setter is internal here; in BepInEx the Value setter is public, clamps the value and
    /// raises SettingChanged.
    /// </summary>
    public T Value { get; internal set; }
}

public sealed class ConfigDescription
{
    /// <summary>
    /// The description text is dropped here, while BepInEx keeps it as Description and writes it as
    /// a comment above the entry.
    /// </summary>
    public ConfigDescription(string description, AcceptableValueBase acceptableValues) => AcceptableValues = acceptableValues;

    public AcceptableValueBase AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
}

public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    private readonly T min, max;

    public AcceptableValueRange(T minValue, T maxValue) => (min, max) = (minValue, maxValue);

    public override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
}
