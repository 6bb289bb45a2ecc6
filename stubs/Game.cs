// Stand-in for the game's own assemblies: the expedition that the host selects, the level built from
// its seeds, the game states, and the network capture that saves and restores a stand-in world (a
// line of text) as checkpoint buffers. Only what the plug-in patches and calls, and what example/
// needs to play the game. Methods that the plug-in patches are kept from being inlined.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using GameData;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LevelGeneration;
using SNetwork;
using UnityEngine;

public enum eGameStateName { Lobby, InLevel }

public struct ActiveExpeditionData
{
    public int hostIDSeed;
    public int sessionSeed;
}

public sealed class RundownManager
{
    private ActiveExpeditionData _activeExpeditionData;

    public static RundownManager Current { get; } = new RundownManager();
    public static ExpeditionInTierData ActiveExpedition { get; private set; }
    /// <summary>The title of the selected expedition, which holds its level ID.</summary>
    public static string ActiveExpeditionHeader { get; private set; }

    public static ActiveExpeditionData GetActiveExpeditionData() => Current._activeExpeditionData;

    public void SetActiveExpeditionData(ActiveExpeditionData data) => _activeExpeditionData = data;

    /// <summary>The host picks an expedition in the lobby; its seeds are rolled afresh.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MasterSelectActiveExpedition(string levelId)
    {
        ActiveExpedition = new ExpeditionInTierData();
        ActiveExpedition.SetSeeds(Random.Shared.Next(), Random.Shared.Next());
        ActiveExpeditionHeader = levelId;
        SetActiveExpeditionData(new ActiveExpeditionData
        {
            hostIDSeed = ActiveExpedition.HostIDSeed,
            sessionSeed = ActiveExpedition.SessionSeed
        });
        GameStateManager.SetState(eGameStateName.Lobby);
    }
}

public static class GameStateManager
{
    public static eGameStateName CurrentStateName { get; private set; } = eGameStateName.Lobby;
    public static Il2CppObjectBase CurrentState { get; private set; } = new Il2CppObjectBase(Il2CppObjectBase.NewPointer());

    internal static void SetState(eGameStateName name)
    {
        CurrentStateName = name;
        CurrentState = name == eGameStateName.InLevel
            ? new GS_InLevel(Il2CppObjectBase.NewPointer())
            : new Il2CppObjectBase(Il2CppObjectBase.NewPointer());
    }
}

public sealed class GS_InLevel : Il2CppObjectBase
{
    public const int FAIL_COMMAND_CODE = 1;

    public GS_InLevel(IntPtr pointer) : base(pointer) { }

    /// <summary>Ending the running level as failed restarts it from the checkpoint buffer.</summary>
    public void TryEndPlaying(int commandCode)
    {
        if (GameStateManager.CurrentState.Pointer != Pointer || commandCode != FAIL_COMMAND_CODE)
            return;
        GameStateManager.SetState(eGameStateName.InLevel);
        UnityEngine.Object.FindObjectsOfType<SNet_Capture>()[0].RecallGameState(eBufferType.Checkpoint);
    }
}

namespace GameData
{
    public sealed class ExpeditionInTierData
    {
        public int HostIDSeed { get; private set; }
        public int SessionSeed { get; private set; }

        public void SetSeeds(int hostIDSeed, int sessionSeed)
        {
            HostIDSeed = hostIDSeed;
            SessionSeed = sessionSeed;
        }

        /// <summary>The level's layout follows from its seeds, and so does its checksum.</summary>
        public uint GetChecksum() => unchecked((uint)HostIDSeed * 2654435761u ^ (uint)SessionSeed);
    }
}

namespace LevelGeneration
{
    public sealed class SeedRandom
    {
        public SeedRandom(int seed) { Seed = seed; }

        public int Seed { get; }
    }

    public static class Builder
    {
        public static SeedRandom BuildSeedRandom { get; private set; }
        public static SeedRandom HostIDSeedRandom { get; private set; }
        public static SeedRandom SessionSeedRandom { get; private set; }

        /// <summary>The drop: builds the level from the active expedition data and starts play.</summary>
        public static void Build()
        {
            ActiveExpeditionData data = RundownManager.GetActiveExpeditionData();
            BuildSeedRandom = new SeedRandom(Random.Shared.Next());
            HostIDSeedRandom = new SeedRandom(data.hostIDSeed);
            SessionSeedRandom = new SeedRandom(data.sessionSeed);
            if (UnityEngine.Object.FindObjectsOfType<SNet_Capture>().Length == 0)
                new GameObject("SNet_Capture").AddComponent<SNet_Capture>();
            if (UnityEngine.Object.FindObjectsOfType<SNet_SyncManager>().Length == 0)
                new GameObject("SNet_SyncManager").AddComponent<SNet_SyncManager>();
            GameStateManager.SetState(eGameStateName.InLevel);
        }
    }
}

namespace Player
{
    public sealed class PlayerGuiLayer : MonoBehaviour
    {
        public PlayerGuiLayer(IntPtr pointer) : base(pointer) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() { }
    }
}

namespace SNetwork
{
    public static class SNet
    {
        public static bool IsMaster { get; set; } = true;
    }

    public enum eBufferType : byte { Checkpoint }

    public struct pBufferData
    {
        public ulong sendingPlayerLookup;
        public ulong levelChecksum;
        public ushort bufferID;
        public float progressionTime;
        public ulong recallCount;
    }

    public sealed class SNet_CaptureBuffer
    {
        public SNet_CaptureBuffer(eBufferType type) { this.type = type; }

        public eBufferType type;
        public pBufferData data;
        public bool isValid;
        public Il2CppReferenceArray<Il2CppSystem.Collections.Generic.List<Il2CppStructArray<byte>>> m_passes;
    }

    public sealed class SNet_Capture : MonoBehaviour
    {
        private static ushort _lastBufferID;

        public SNet_Capture(IntPtr pointer) : base(pointer) { }

        /// <summary>The stand-in world: what a capture holds and a recall restores.</summary>
        public static string World { get; set; } = "";

        public Il2CppReferenceArray<SNet_CaptureBuffer> m_buffers =
            new Il2CppReferenceArray<SNet_CaptureBuffer>(Enum.GetValues<eBufferType>().Length);

        public void CaptureGameState(eBufferType type)
        {
            byte[] world = Encoding.UTF8.GetBytes(World);
            var chunk = new Il2CppStructArray<byte>(world.Length);
            for (int i = 0; i < world.Length; i++)
                chunk[i] = world[i];
            var passes = new Il2CppReferenceArray<Il2CppSystem.Collections.Generic.List<Il2CppStructArray<byte>>>(1);
            passes[0] = new Il2CppSystem.Collections.Generic.List<Il2CppStructArray<byte>> { chunk };
            m_buffers[(int)type] = new SNet_CaptureBuffer(type)
            {
                data = new pBufferData
                {
                    levelChecksum = RundownManager.ActiveExpedition?.GetChecksum() ?? 0,
                    bufferID = ++_lastBufferID,
                    progressionTime = Time.unscaledTime
                },
                m_passes = passes,
                isValid = true
            };
        }

        public void RecallGameState(eBufferType type)
        {
            SNet_CaptureBuffer buffer = m_buffers[(int)type];
            World = Encoding.UTF8.GetString(buffer.m_passes.SelectMany(pass => pass).SelectMany(chunk => chunk).ToArray());
            buffer.data.recallCount++;
        }
    }

    public sealed class SNet_SyncManager : MonoBehaviour
    {
        public SNet_SyncManager(IntPtr pointer) : base(pointer) { }

        public uint LevelChecksum { get; private set; }

        public void SetLevelChecksum(uint checksum) => LevelChecksum = checksum;
    }
}
