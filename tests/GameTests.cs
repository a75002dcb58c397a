namespace RaftResourceMultiplier.Tests;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Runs the game stand-in as a user does: its config written first, commands on standard input,
/// its output read. One class, so no two runs share the config at once.
/// </summary>
public class GameTests
{
    private static readonly string Folder = AppContext.BaseDirectory
        .Replace(Path.Combine("tests", "bin"), Path.Combine("stubs", "Raft", "bin"));

    [Fact]
    public void Start()
    {
        string output = Play(WithoutPatchers(), "FlotsamPickup = 2", "host", "pickup flotsam Plank 3");
        Assert.Contains("Resource multiplier patcher is missing or failed", output);
        Assert.Contains("Plank 3", output);
    }

    /// <summary>Settings are config lines under [Multipliers]; null starts with no config file.</summary>
    private static string Play(string folder, string settings, params string[] commands)
    {
        string config = Path.Combine(folder, "BepInEx", "config", Plugin.PluginGuid + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        if (settings == null) File.Delete(config);
        else File.WriteAllText(config, "[Multipliers]\n" + settings);
        ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(folder, "Raft.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using Process game = Process.Start(start);
        game.StandardInput.Write(string.Join("\n", commands) + "\n");
        game.StandardInput.Close();
        string output = game.StandardOutput.ReadToEnd();
        game.WaitForExit();
        return output;
    }

    /// <summary>A copy of the game folder with no patcher installed.</summary>
    private static string WithoutPatchers()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        foreach (string file in Directory.GetFiles(Folder, "*", SearchOption.AllDirectories).Where(f => !f.Contains("patchers")))
        {
            string copy = Path.Combine(folder, Path.GetRelativePath(Folder, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        return folder;
    }
}
