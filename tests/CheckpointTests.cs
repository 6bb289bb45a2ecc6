using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using GameData;
using LevelGeneration;
using SNetwork;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The plug-in loaded once, as example/ loads it (the patches are process-wide); each test gets a
/// new plug-ins folder and plays frames as typed lines.
/// </summary>
internal static class Host
{
    public static readonly string LoadOutput;

    static Host() => LoadOutput = Capture(() => Program.Start(Directory.CreateTempSubdirectory().FullName));

    public static void NewFolder() => Paths.PluginPath = Directory.CreateTempSubdirectory().FullName;

    public static string SlotPath(string fileName) => Path.Combine(Paths.PluginPath, "SaveAnywhere", fileName);

    public static string Frames(params string[] lines) => string.Concat(lines.Select(line => Capture(() => Program.Step(line))));

    private static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }
}

public sealed class CheckpointTests : IDisposable
{
    private static readonly string NL = Environment.NewLine;

    public CheckpointTests() => Host.NewFolder();

    public void Dispose() => SNet.IsMaster = true;

    [Fact]
    public void Load_PatchesTheFrame_SoF5IsRefusedOutsideALevel()
    {
        Assert.Contains("GTFO Checkpoint Prototype loaded.", Host.LoadOutput);
        Assert.Contains("(F5) Only available in level", Host.Frames("select R1A1", "F5"));
    }
}
