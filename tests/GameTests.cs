/*
 * Launches the built stub game as a separate dotnet process for each scenario, after writing or
 * removing the plug-in's config. It feeds the game newline-separated commands on standard input
 * and checks that expected fragments appear in its output in order. Play closes the input, so the
 * game's read loop ends and ReadToEnd returns the whole run. Each test sets multipliers in the
 * config and reads the resulting counts from the game's replies.
 */
namespace RaftResourceMultiplier.Tests;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.VisualBasic.FileIO;
using Xunit;

// One class, so that no two runs of the game share its config at once.
public class GameTests
{
    /// <summary>
    /// The game's build output is found by swapping tests/bin in this assembly's path for
    /// stubs/Raft/bin, so both projects must be built into the same configuration subfolders.
    /// </summary>
    private static readonly string Folder = AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("stubs", "Raft", "bin"));
    /// <summary>
    /// Packet holds eleven bytes, so Request is fifteen, the length that RuleTests shows the
    /// settings reader accepts.
    /// </summary>
    private const string Packet = "E0-26-01-01-00-00-00-59-52-4D-01-", Request = Packet + "00-00-00-00";

    [Fact]
    public void Start()
    {
        Check(Play(null, "host"), "initialized.");
        // A first run without a config writes one with every multiplier at 1.
        Assert.Equal("[Multipliers]\nFlotsamSpawn = 1\nFlotsamPickup = 1\nHarvest = 1\n", File.ReadAllText(Config(Folder)));

        string unpatched = Directory.CreateTempSubdirectory().FullName;
        FileSystem.CopyDirectory(Folder, unpatched);
        // With the patchers removed, the game runs unpatched: the plug-in must report it, and
        // Plank stays 3 despite FlotsamPickup 2.
        Directory.Delete(Path.Combine(unpatched, "BepInEx", "patchers"), true);
        Check(Play("FlotsamPickup = 2", "host\npickup flotsam Plank 3", unpatched), "patcher is missing", "Plank 3");
        Directory.Delete(unpatched, true);
    }

    /// <summary>
    /// After quit, every amount, spawn and packet passes through as in the plain game.
    /// </summary>
    [Fact]
    public void AfterQuitTheGameRunsUnscaled() => Check(Play("FlotsamSpawn = 2\nFlotsamPickup = 2\nHarvest = 2",
        $"host\nquit\npickup flotsam Plank 3\npickup hook Rope 3 instance\ntree Log 3\nwave plank 3\npacket bob {Request}"),
        "Plank 3", "Rope 3", "Log 3", "spawned 3", "game packet bob 15");

    /// <summary>
    /// 7 is clamped to 5x and 1.235 is rounded to 1.24x, as the host reports when the world loads.
    /// </summary>
    [Fact]
    public void HostSettingsAreRoundedAndClamped() =>
        Check(Play("FlotsamPickup = 7\nHarvest = 1.235", "host\nworld"), "loaded: spawn 1x, flotsam pickup 5x, harvest 1.24x.");

    [Fact]
    public void FlotsamPickupsAreScaledWithCarry()
    {
        // At 1.5, the first plank gives 1 and carries a half, so the second gives 2 (total 3).
        // Floating Rope 2 becomes 3, while the dropped and other Nail pickups stay at 2 each
        // (totals 2, then 4).
        Check(Play("FlotsamPickup = 1.5", "host\npickup flotsam Plank 1\npickup flotsam Plank 1\npickup floating Rope 2 instance\npickup dropped Nail 2\npickup other Nail 2"),
            "Plank 1", "Plank 3", "Rope 3", "Nail 2", "Nail 4");
        // At 0.5, a single rope rounds down to nothing.
        Check(Play("FlotsamPickup = 0.5", "host\npickup floating Rope 1 instance"), "Rope 0");
    }

    /// <summary>
    /// Hook pickups count as harvests: Stone 2 doubles to 4, as Log 3 doubles to 6.
    /// </summary>
    [Fact]
    public void HarvestsAreScaled() => Check(Play("Harvest = 2", "host\ntree Log 3\npickup hook Stone 2"), "Log 6", "Stone 4");

    /// <summary>
    /// Plank waves double, the spawner the manager does not hold does not, and the item spawner
    /// capped at 10 gives 8 and then only the 2 that are left.
    /// </summary>
    [Fact]
    public void FlotsamSpawnsAreScaledAndCapped() =>
        Check(Play("FlotsamSpawn = 2", "host\nwave plank 4\nwave other 4\nwave item 4 10\nwave item 4 10"), "spawned 8", "spawned 4", "spawned 8", "spawned 2");

    [Fact]
    public void HostAndClientSyncSettings()
    {
        // What the host sends in reply to a join and to a request: Packet followed by four value
        // bytes.
        string values = $"send bob {Packet}96-00-C8-00";
        Check(Play("FlotsamPickup = 1.5\nHarvest = 2", $"host\njoin bob\npacket bob {Request}"), values, "world sent", values);

        // Out of range, from another player, accepted, then a second reply that is ignored.
        string client = Play(null, $"client hank\nframe 0\nframe 1\nframe 1\npacket hank {Packet}0A-00-96-00\npacket bob {Packet}96-00-96-00\n" +
            $"packet hank {Packet}C8-00-96-00\npacket hank {Packet}64-00-96-00\nframe 5\npacket hank 01-02");
        // Expects two request sends over the three frames and exactly one accepted reply; the
        // closing two-byte packet is not settings, so it reaches the game's handler.
        Check(client, Request, Request, "received: flotsam pickup 2x, harvest 1.5x.", "game packet hank 2");
        Assert.Equal(3, client.Split("send").Length);
        Assert.Equal(2, client.Split("received").Length);
    }

    [Fact]
    public void LeavingClearsCarryAndLogCount()
    {
        // Nine pickups at 1.5 give 13 with a half carried; after leave, one more gives 14 rather
        // than 15, so the carry was cleared.
        string output = Play("FlotsamPickup = 1.5", $"host\n{string.Concat(Enumerable.Repeat("pickup flotsam Plank 1\n", 9))}leave\nhost\npickup flotsam Plank 1");
        Check(output, "Plank 13", "session ended", "Plank 14");
        // Ten pickups, but exactly nine "Pickup Plank:" lines are expected.
        Assert.Equal(10, output.Split("Pickup Plank:").Length);
    }

    private static string Config(string folder) => Path.Combine(folder, "BepInEx", "config", Plugin.PluginGuid + ".cfg");

    // With null settings the game starts with no config file.
    private static string Play(string settings, string commands, string folder = null)
    {
        // The folder must exist before File.Delete, which throws on a missing directory. Deleting
        // first means each run starts from only the given settings.
        Directory.CreateDirectory(Path.GetDirectoryName(Config(folder ??= Folder)));
        File.Delete(Config(folder));
        if (settings != null) File.WriteAllText(Config(folder), "[Multipliers]\n" + settings);
        using Process game = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(folder, "Raft.dll")) { RedirectStandardInput = true, RedirectStandardOutput = true });
        game.StandardInput.Write(commands + "\n");
        // Closing the input ends the game's ReadLine loop, so the process exits and ReadToEnd
        // returns.
        game.StandardInput.Close();
        return game.StandardOutput.ReadToEnd();
    }

    // Each part must stand in a line of the output, after the one before it.
    private static void Check(string output, params string[] parts)
    {
        int at = 0;
        string[] lines = output.Split(Environment.NewLine);
        foreach (string part in parts)
        {
            // Searching from just after the last match keeps the order and stops two parts from
            // matching one line; a miss gives -1 + 1 = 0. Contains matches substrings, so "Plank
            // 1" also matches a "Plank 13" line.
            at = Array.FindIndex(lines, at, line => line.Contains(part)) + 1;
            Assert.True(at > 0, $"'{part}' not in order in:\n{output}");
        }
    }
}
