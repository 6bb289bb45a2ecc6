using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace GTFOCheckpointPrototype
{
    [BepInPlugin("com.example.gtfocheckpointprototype", "GTFO Checkpoint Prototype", "1.0.0")]
    public class Plugin : BasePlugin
    {
        public static Plugin Instance { get; private set; }

        public override void Load()
        {
            Instance = this;
            AddComponent<GuiBehaviour>();
            var harmony = new Harmony("com.example.gtfocheckpointprototype");
            harmony.PatchAll();
            Log.LogInfo("GTFO checkpoint mod loaded.");
        }
    }
}
