/*
 * After the rundown manager selects the active expedition, the session master queues the armed F8
 * action on the GUI component.
 */
using HarmonyLib;

namespace GTFOCheckpointPrototype
{
    [HarmonyPatch(typeof(RundownManager), "MasterSelectActiveExpedition")]
    public static class RundownManagerMasterSelectActiveExpeditionPatch
    {
        public static void Postfix()
        {
            try
            {
                if (!PlayerGuiLayerUpdatePatch.IsF8Armed || !SNetwork.SNet.IsMaster)
                    return;
                GuiBehaviour.QueueF8Apply();
            }
            catch (System.Exception ex)
            {
                // Errors are logged here so they do not spread out of the patched method.
                Plugin.Instance?.Log.LogError($"F8 scheduling failed: {ex.Message}");
            }
        }
    }
}
