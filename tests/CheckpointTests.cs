/*
 * Loads the plug-in through Program.Start and drives it with Program.Step, then checks the
 * captured console text, the slot files under the plug-ins folder and the game statics that the
 * stubs expose. Paths.PluginPath is swapped for a fresh temp folder before every test, so no slot
 * file carries over between tests. The selected expedition, the world text and the game state do
 * carry over, so each test selects and drops again as it needs. These statics and Console.Out are
 * shared by all tests, which is why parallel runs are switched off.
 */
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
    /// <summary>
    /// Console text printed while the plug-in loaded, kept so that any test can check the load
    /// message, whichever test runs first.
    /// </summary>
    public static readonly string LoadOutput;

    /// <summary>
    /// Runs on first use of Host, which is the first test's NewFolder call, so the load folder
    /// given here is replaced in that same call.
    /// </summary>
    static Host() => LoadOutput = Capture(() => Program.Start(Directory.CreateTempSubdirectory().FullName));

    public static void NewFolder() => Paths.PluginPath = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Slot files sit in a SaveAnywhere subfolder of the current plug-ins folder. Slot 1 is
    /// checkpoint.dat and slot N is checkpoint-slot-N.dat.
    /// </summary>
    public static string SlotPath(string fileName) => Path.Combine(Paths.PluginPath, "SaveAnywhere", fileName);

    /// <summary>
    /// Each line is one Step call, so one frame, and the frames' output is joined in order with
    /// nothing between them.
    /// </summary>
    public static string Frames(params string[] lines) => string.Concat(lines.Select(line => Capture(() => Program.Step(line))));

    private static string Capture(Action action)
    {
        // The old writer is put back in finally, so a step that throws does not leave later output
        // going into this capture.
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
    /// <summary>
    /// Slot labels are checked across lines, so the expected text is joined with the same newline
    /// that Console.WriteLine writes.
    /// </summary>
    private static readonly string NL = Environment.NewLine;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with an empty plug-ins
    /// folder.
    /// </summary>
    public CheckpointTests() => Host.NewFolder();

    /// <summary>
    /// Resets IsMaster after tests that play a client, so a false value does not reach the next
    /// test.
    /// </summary>
    public void Dispose() => SNet.IsMaster = true;

    [Fact]
    public void Load_PatchesTheFrame_SoF5IsRefusedOutsideALevel()
    {
        Assert.Contains("GTFO Checkpoint Prototype loaded.", Host.LoadOutput);
        Assert.Contains("(F5) Only available in level", Host.Frames("select R1A1", "F5"));
    }

    [Fact]
    public void F5_WritesLayout4_ThatTheSlotLabelsReadBack()
    {
        Assert.Contains("(F5) Game saved", Host.Frames("select R1A1", "drop", "F5"));
        // BinaryReader reads back a length-prefixed string and an Int32, which hold the magic and
        // layout 4.
        using (var reader = new BinaryReader(File.OpenRead(Host.SlotPath("checkpoint.dat"))))
        {
            Assert.Equal("GTFOCP", reader.ReadString());
            Assert.Equal(4, reader.ReadInt32());
        }
        int seed = RundownManager.ActiveExpedition.SessionSeed;
        // The slot selector shows today's date, then each slot as SLOT n, its level ID and its
        // session seed, each on its own line.
        string overlay = Host.Frames("BackQuote");
        Assert.Contains($"{DateTime.Now:dd/MM/yyyy} ", overlay);
        Assert.Contains($"SLOT 1{NL}R1A1{NL}SessionSeed: {seed}{NL}", overlay);
        Assert.Contains($"Current seed: {seed}", overlay);
    }

    [Fact]
    public void F5_IsRefusedForAClient()
    {
        Host.Frames("select R1A1", "drop");
        SNet.IsMaster = false;
        Assert.Contains("(F5) Host only", Host.Frames("F5"));
        // A refused save writes no file.
        Assert.False(File.Exists(Host.SlotPath("checkpoint.dat")));
    }

    [Fact]
    public void Selector_LabelsEmptySavedAndUnreadableSlots_AndWraps()
    {
        Host.Frames("select R1A1", "drop", "F5");
        // Slot 3 gets a file that exists but is not a checkpoint, so it reads SAVED with no seed.
        // Slot 2 has no file, so it reads EMPTY.
        File.WriteAllText(Host.SlotPath("checkpoint-slot-3.dat"), "not a checkpoint");
        Assert.Contains($"SLOT 2{NL}EMPTY{NL}SLOT 3{NL}SAVED{NL}SessionSeed: unavailable{NL}SLOT 4", Host.Frames("BackQuote"));
        // LeftArrow from slot 1 wraps to slot 5, and F5 then saves into checkpoint-slot-5.dat.
        Assert.Contains("selected save slot 5.", Host.Frames("BackQuote LeftArrow", "F5"));
        Assert.True(File.Exists(Host.SlotPath("checkpoint-slot-5.dat")));
        Assert.Contains("selected save slot 1.", Host.Frames("BackQuote RightArrow"));
    }

    [Fact]
    public void F8_ThenASelection_AppliesTheSavedSeedsOnce()
    {
        // The seeds the level was built from are read from Builder right after the save.
        Host.Frames("select R1A1", "drop", "F5");
        (int host, int session) = (Builder.HostIDSeedRandom.Seed, Builder.SessionSeedRandom.Seed);
        Assert.Contains("(F8) Forcing level generation for level: R1A1", Host.Frames("F8"));
        // F8 itself only logs. The saved seeds take the place of the seeds that the next selection
        // rolls.
        Assert.Contains("(F8) Seeds applied successfully", Host.Frames("select R1A1"));
        ExpeditionInTierData expedition = RundownManager.ActiveExpedition;
        ActiveExpeditionData data = RundownManager.GetActiveExpeditionData();
        Assert.Equal((host, session), (expedition.HostIDSeed, expedition.SessionSeed));
        Assert.Equal((host, session), (data.hostIDSeed, data.sessionSeed));
        Assert.Equal(expedition.GetChecksum(), UnityEngine.Object.FindObjectsOfType<SNet_SyncManager>()[0].LevelChecksum);

        // A second selection rolls fresh seeds, so the saved seeds are applied once only.
        Host.Frames("select R1A1");
        Assert.NotEqual(session, RundownManager.ActiveExpedition.SessionSeed);
    }

    [Fact]
    public void F8_RefusesASlotWithoutSeeds_AndAnotherLevel()
    {
        // The new folder holds no save yet.
        Assert.Contains("(F8) No valid save with seeds", Host.Frames("F8"));
        Host.Frames("select R1A1", "drop", "F5", "F8");
        int session = Builder.SessionSeedRandom.Seed;
        // F8 is armed for R1A1, so selecting R1B2 is refused and keeps its rolled seeds.
        Assert.Contains("(Load) Wrong level. Save: R1A1, Current: R1B2", Host.Frames("select R1B2"));
        Assert.NotEqual(session, RundownManager.ActiveExpedition.SessionSeed);
    }

    [Fact]
    public void F9_RestoresTheSavedWorld()
    {
        // The world is set before F5 and changed after it, so only a load brings back "door open".
        Host.Frames("select R1A1", "drop", "world door open", "F5", "world door shut");
        Assert.Contains("(F9) Game loaded (solo)", Host.Frames("F9"));
        Assert.Equal("door open", SNet_Capture.World);
    }

    [Fact]
    public void F10_SwapsTheLiveCheckpointsPasses_AndRestartsFromIt()
    {
        Host.Frames("select R1A1", "drop", "world door open", "F5", "world door shut");
        // Kept to show below that F10 replaced the running level state, as the stub's failed-level
        // restart does.
        IntPtr level = GameStateManager.CurrentState.Pointer;
        Assert.Contains("(F10) Ready to load checkpoint (multiplayer)", Host.Frames("F10"));
        Assert.Equal("door open", SNet_Capture.World);
        Assert.NotEqual(level, GameStateManager.CurrentState.Pointer);
    }

    [Fact]
    public void Loads_NeedALevelAndTheHost()
    {
        // The level is selected but not dropped, so the game is still in the lobby.
        Host.Frames("select R1A1");
        Assert.Contains("(F9) Only available in level", Host.Frames("F9"));
        Assert.Contains("(F10) Only available in level", Host.Frames("F10"));
        Host.Frames("drop");
        SNet.IsMaster = false;
        Assert.Contains("(F9) Host only", Host.Frames("F9"));
        Assert.Contains("(F10) Host only", Host.Frames("F10"));
    }

    [Fact]
    public void Load_RefusesNoSaveAnotherLevelAndAnotherSession()
    {
        Assert.Contains("(F9) No savegame found", Host.Frames("select R1A1", "drop", "F9"));
        Host.Frames("F5");
        int saved = RundownManager.ActiveExpedition.SessionSeed;
        Assert.Contains("(Load) Wrong level. Save: R1A1, Current: R1B2", Host.Frames("select R1B2", "drop", "F9"));
        // The level is the same, but the new selection rolls a new session seed that no longer
        // matches the save.
        Host.Frames("select R1A1", "drop");
        Assert.Contains($"(Load) SessionSeed mismatch. Save: {saved}, Current: {RundownManager.ActiveExpedition.SessionSeed}", Host.Frames("F9"));
    }

    [Fact]
    public void Load_ReadsOlderLayouts_AndRefusesUnreadableFiles()
    {
        Host.Frames("select R1A1", "drop");
        int session = RundownManager.ActiveExpedition.SessionSeed;
        // Layout 1 carries no seeds and is refused.
        WriteOldSlot("GTFOCP", 1, session);
        Assert.Contains("(Load) Save has no SessionSeed", Host.Frames("F9"));
        WriteOldSlot("GTFOCP", 2, session);
        // Layout 2 has seeds but no level ID, and it still loads.
        Assert.Contains("(F9) Game loaded (solo)", Host.Frames("world door shut", "F9"));
        Assert.Equal("door open", SNet_Capture.World);
        WriteOldSlot("OTHER!", 2, session);
        Assert.Contains("Invalid checkpoint file.", Host.Frames("F9"));
        WriteOldSlot("GTFOCP", 9, session);
        Assert.Contains("Unsupported checkpoint file version: 9.", Host.Frames("F9"));
    }

    /// <summary>Slot 1 in layout 1 (no seeds) or 2 (seeds, no level ID), holding "door open".</summary>
    private static void WriteOldSlot(string magic, int version, int sessionSeed)
    {
        // A fresh plug-ins folder has no SaveAnywhere folder until something saves.
        Directory.CreateDirectory(Path.GetDirectoryName(Host.SlotPath("checkpoint.dat"))!);
        using var writer = new BinaryWriter(File.Create(Host.SlotPath("checkpoint.dat")));
        writer.Write(magic);
        writer.Write(version);
        // Only layout 2 writes seed fields: two zero Int32s, then the session seed.
        if (version == 2)
        {
            writer.Write(0);
            writer.Write(0);
            writer.Write(sessionSeed);
        }
        // Next comes the buffer: its type byte, then every pBufferData field in declared order,
        // all zero.
        writer.Write((byte)eBufferType.Checkpoint);
        writer.Write(0UL);
        writer.Write(0UL);
        writer.Write((ushort)0);
        writer.Write(0f);
        writer.Write(0UL);
        byte[] world = Encoding.UTF8.GetBytes("door open");
        // Writes 1, 1, then the length and UTF-8 bytes of the world, the shape of one pass holding
        // one chunk as CaptureGameState builds it.
        writer.Write(1);
        writer.Write(1);
        writer.Write(world.Length);
        writer.Write(world);
    }
}
