// Stand-in for BepInEx's log source: prints to the console.
namespace BepInEx.Logging;

using System;

public sealed class ManualLogSource
{
    private readonly string name;

    public ManualLogSource(string name) => this.name = name;

    public void LogInfo(object data) => Console.WriteLine($"[Info   :{name}] {data}");

    public void LogError(object data) => Console.WriteLine($"[Error  :{name}] {data}");
}
