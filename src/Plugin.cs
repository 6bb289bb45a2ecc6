/*
 * Plugin entry point: on load it records the instance, registers GuiBehaviour with IL2CPP, binds
 * the RundownID setting, creates a persistent GUI object and applies every Harmony patch in the
 * assembly.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using HarmonyLib;
using SNetwork;
using UnityEngine;

namespace GTFOCheckpointPrototype
{
    [BepInPlugin("com.custom.gtfo.checkpoint", "GTFO Checkpoint Prototype", "0.0.3")]
    [BepInDependency("dev.gtfomodding.gtfo-api", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BasePlugin
    {
        public static Plugin? Instance { get; private set; }
        public static ConfigEntry<string>? RundownIDConfig { get; private set; }

        public override void Load()
        {
            Instance = this;
            // Registration must come before AddComponent in EnsureGuiBehaviour.
            ClassInjector.RegisterTypeInIl2Cpp<GuiBehaviour>();
            RundownIDConfig = Config.Bind<string>("Checkpoint", "RundownID", "Rundown1", "Rundown to spawn new save into");

            EnsureGuiBehaviour();
            var harmony = new Harmony("com.example.gtfocheckpointprototype");
            // Applies each HarmonyPatch class in this assembly, including the expedition-selection
            // postfix.
            harmony.PatchAll();

            Log.LogInfo("GTFO Checkpoint Prototype loaded.");
        }

        private static void EnsureGuiBehaviour()
        {
            var go = new GameObject("GTFOCheckpointPrototypeGui");
            // Keeps the overlay alive across scene loads.
            Object.DontDestroyOnLoad(go);
            go.AddComponent<GuiBehaviour>();
        }
    }
}
