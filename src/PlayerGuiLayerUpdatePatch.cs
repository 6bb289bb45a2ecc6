/*
 * Adds hotkey save and load of the host's checkpoint capture buffer, run as a Harmony postfix
 * after each PlayerGuiLayer.Update. F5 captures a checkpoint and deep-copies its passes into
 * _clonedCheckpoint. It then writes the passes, the level ID, a timestamp and the generation seeds
 * to one of five slot files. F9 reads a slot back, checks its level and SessionSeed, then installs
 * and recalls it, while F10 swaps the loaded passes into the live checkpoint and ends play with
 * the fail code. F8 arms a slot so that ExecuteQueuedF8 can later write its seeds into the active
 * expedition, and _clonedCheckpoint is the shared hand-off between capture, disk I/O and recall.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GameData;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace GTFOCheckpointPrototype
{
    /// <summary>
    /// Patches PlayerGuiLayer.Update so Postfix runs after every call to it; all state here is
    /// static and shared across frames.
    /// </summary>
    [HarmonyPatch(typeof(PlayerGuiLayer), nameof(PlayerGuiLayer.Update))]
    public static class PlayerGuiLayerUpdatePatch
    {
        /// <summary>
        /// Slot indexes run from 0 to 4 and are shown to players as 1 to 5 through the +1 in
        /// messages.
        /// </summary>
        public const int SaveSlotCount = 5;
        /// <summary>
        /// Buffer in transit: filled by BuildCheckpointClone or LoadCheckpointFromDisk, cleared by
        /// CaptureCheckpointBuffer and at the start of every load, and read by save, install and
        /// replace; HasLoadedCheckpoint is the gate for using it.
        /// </summary>
        private static SNet_CaptureBuffer? _clonedCheckpoint;

        /// <summary>
        /// True between a successful F8 press and ExecuteQueuedF8 consuming it; a failed F8 press
        /// resets it.
        /// </summary>
        private static bool _f8Armed = false;

        /// <summary>
        /// Stops ExecuteQueuedF8 from applying seeds twice for one arming; it is set back to false
        /// each time F8 arms.
        /// </summary>
        private static bool _f8AppliedThisSelection = false;
        /// <summary>
        /// Slot latched when F8 was pressed, so moving the selector afterwards does not change
        /// which save's seeds are applied.
        /// </summary>
        private static int _f8SaveSlot;
        /// <summary>
        /// Slot used by F5, F9 and F10, moved with backquote plus the arrow keys.
        /// </summary>
        private static int _selectedSaveSlot;
        /// <summary>
        /// Together with _forcingSeed, caches the armed slot's SessionSeed for the overlay; only
        /// RefreshSaveSlotCache recomputes them.
        /// </summary>
        private static bool _forcingSeedKnown = false;
        private static int _forcingSeed;
        /// <summary>
        /// Per-slot display strings rebuilt by RefreshSaveSlotCache; entries hold null strings
        /// until that method has run once.
        /// </summary>
        private static readonly SaveSlotInfo[] _saveSlotCache = new SaveSlotInfo[SaveSlotCount];

        /// <summary>
        /// Pre-formatted text for one slot, so the getters return strings without reading files.
        /// </summary>
        private struct SaveSlotInfo
        {
            public string Label;
            public string SessionSeedLabel;
            public string DateTimeLabel;
        }

        public static int SelectedSaveSlot => _selectedSaveSlot;

        /// <summary>
        /// True only while backquote is held; the same key gates slot changes in Postfix.
        /// </summary>
        public static bool IsSaveSlotSelectorVisible => Input.GetKey(KeyCode.BackQuote);

        public static bool IsF8Armed => _f8Armed;



        /// <summary>
        /// Maps a slot index to its file in the SaveAnywhere folder under the plugin path. Slot 0
        /// keeps the plain name checkpoint.dat, and slot 2 gives checkpoint-slot-3.dat, matching
        /// the 1-based number shown to players.
        /// </summary>
        private static string GetCheckpointSavePath(int slot)
        {
            string saveFolder = Path.Combine(BepInEx.Paths.PluginPath, "SaveAnywhere");
            string fileName = slot == 0 ? "checkpoint.dat" : $"checkpoint-slot-{slot + 1}.dat";
            return Path.Combine(saveFolder, fileName);
        }

        private static string GetSelectedCheckpointSavePath() => GetCheckpointSavePath(_selectedSaveSlot);

        /// <summary>
        /// Wraps in both directions, because adding SaveSlotCount before the modulo keeps the sum
        /// non-negative. From slot 0 a delta of -1 gives (0 - 1 + 5) % 5 = 4, and from slot 4 a
        /// delta of +1 gives 0.
        /// </summary>
        private static void ChangeSelectedSaveSlot(int delta)
        {
            _selectedSaveSlot = (_selectedSaveSlot + delta + SaveSlotCount) % SaveSlotCount;
            Plugin.Instance?.Log.LogInfo($"Slot selector: selected save slot {_selectedSaveSlot + 1}.");
        }

        /// <summary>
        /// Reads the header of every slot file and stores its label, seed text and date text. It
        /// must run before the GetSaveSlot* getters return anything but null, and again after any
        /// save or F8 arming so the text matches the disk.
        /// </summary>
        public static void RefreshSaveSlotCache()
        {
            for (int slot = 0; slot < SaveSlotCount; slot++)
            {
                SaveSlotInfo info = default;
                string path = GetCheckpointSavePath(slot);
                // A missing file shows EMPTY. A file that exists but is unreadable still shows
                // SAVED, with the seed marked unavailable.
                if (!File.Exists(path))
                {
                    info.Label = "EMPTY";
                    info.SessionSeedLabel = string.Empty;
                    info.DateTimeLabel = string.Empty;
                }
                else
                {
                    bool hasMetadata = TryReadSavedMetadataFromPath(path, out SavedMetadata metadata);
                    // v1 and v2 files carry no level ID, so they fall back to the generic SAVED
                    // label.
                    info.Label = hasMetadata && !string.IsNullOrEmpty(metadata.LevelId) ? metadata.LevelId : "SAVED";
                    info.SessionSeedLabel = hasMetadata && metadata.HasSeeds ? $"SessionSeed: {metadata.SessionSeed}" : "SessionSeed: unavailable";
                    // The date is shown day first with a 24-hour time; v1 to v3 files have no
                    // stored time and show an empty string.
                    info.DateTimeLabel = hasMetadata && metadata.HasSaveDateTime ? metadata.SaveDateTime.ToString("dd/MM/yyyy HH:mm") : string.Empty;
                }
                _saveSlotCache[slot] = info;
            }

            // The forcing seed is re-read from the armed slot rather than kept from the F8 press,
            // so overwriting that slot with F5 updates the overlay. If the file no longer yields
            // seeds, the seed stops being shown.
            _forcingSeedKnown = false;
            if (_f8Armed && TryReadSavedMetadataFromPath(GetCheckpointSavePath(_f8SaveSlot), out SavedMetadata armedMetadata) && armedMetadata.HasSeeds)
            {
                _forcingSeed = armedMetadata.SessionSeed;
                _forcingSeedKnown = true;
            }
        }

        /// <summary>
        /// The slot getters index the array directly, so slot must be 0 to SaveSlotCount - 1 or an
        /// IndexOutOfRangeException is thrown.
        /// </summary>
        public static string GetSaveSlotLabel(int slot) => _saveSlotCache[slot].Label;

        public static string GetSaveSlotSessionSeedLabel(int slot) => _saveSlotCache[slot].SessionSeedLabel;

        public static string GetSaveSlotDateTimeLabel(int slot) => _saveSlotCache[slot].DateTimeLabel;

        /// <summary>
        /// Text for the overlay's seed line: the live expedition's SessionSeed when an expedition
        /// exists, otherwise the armed F8 seed, otherwise empty. An exception while reading the
        /// expedition is logged at debug level and treated as no expedition.
        /// </summary>
        public static string GetOverlaySeedStatus()
        {
            try
            {
                ExpeditionInTierData? expedition = RundownManager.ActiveExpedition;
                if (expedition != null)
                {
                    return $"Current seed: {expedition.SessionSeed}";
                }
            }
            catch (Exception ex)
            {
                Plugin.Instance?.Log.LogDebug($"Save-slot overlay: current SessionSeed unavailable: {ex.Message}");
            }

            if (_f8Armed && _forcingSeedKnown)
            {
                return $"Currently forcing seed: {_forcingSeed}";
            }

            return string.Empty;
        }

        /// <summary>
        /// Runs after each PlayerGuiLayer.Update, so each GetKeyDown check fires once per press.
        /// Within one frame the hotkeys are handled in a fixed order, and any exception from them
        /// is logged instead of escaping into the game's update.
        /// </summary>
        public static void Postfix()
        {
            try
            {
                if (Input.GetKeyDown(KeyCode.F5))
                {
                    // The cache is rebuilt after every F5 press, whether or not a file was
                    // written.
                    SaveWithF5();
                    RefreshSaveSlotCache();
                }

                // Arrow presses change nothing here unless backquote is held at the same time.
                if (Input.GetKey(KeyCode.BackQuote))
                {
                    if (Input.GetKeyDown(KeyCode.LeftArrow))
                    {
                        ChangeSelectedSaveSlot(-1);
                    }
                    else if (Input.GetKeyDown(KeyCode.RightArrow))
                    {
                        ChangeSelectedSaveSlot(1);
                    }
                }

                if (Input.GetKeyDown(KeyCode.F8))
                {
                    // The slot is latched at press time. Arming only checks that the header is
                    // readable and has seeds; the level match is checked later by
                    // ApplySavedExpeditionSeeds.
                    _f8SaveSlot = _selectedSaveSlot;
                    if (!TryReadSavedMetadataFromPath(GetCheckpointSavePath(_f8SaveSlot), out SavedMetadata savedMetadata) || !savedMetadata.HasSeeds)
                    {
                        _f8Armed = false;
                        GuiBehaviour.ShowTemporary("(F8) No valid save with seeds", 3.0f);
                    }
                    else
                    {
                        _f8Armed = true;
                        _f8AppliedThisSelection = false;
                        // LevelId is null for v2 saves, hence the fallback label.
                        string levelLabel = savedMetadata.LevelId ?? "unknown (v2)";
                        GuiBehaviour.ShowTemporary($"(F8) Forcing level generation for level: {levelLabel}", 10.0f);
                        Plugin.Instance?.Log.LogInfo($"F8 armed for saved level '{levelLabel}' (read from disk).");
                    }

                    RefreshSaveSlotCache();
                }

                if (Input.GetKeyDown(KeyCode.F9))
                    LoadSoloWithF9();

                if (Input.GetKeyDown(KeyCode.F10))
                    LoadMultiplayerWithF10();
            }
            catch (Exception ex)
            {
                Plugin.Instance?.Log.LogError($"Hotkey operation failed: {ex}");
            }
        }

        /// <summary>
        /// Saves the current game into the selected slot, and the three calls must run in this
        /// order. CaptureCheckpointBuffer makes the game fill its checkpoint buffer and clears the
        /// old clone, BuildCheckpointClone copies that buffer into _clonedCheckpoint, and
        /// SaveCheckpointToDisk writes the clone. Success is judged by whether a usable clone
        /// exists afterwards, so an invalid native checkpoint reports failure without writing a
        /// file.
        /// </summary>
        private static void SaveWithF5()
        {
            if (!IsInLevel())
            {
                GuiBehaviour.ShowTemporary("(F5) Only available in level", 2.0f);
                return;
            }

            if (!IsHost())
            {
                GuiBehaviour.ShowTemporary("(F5) Host only", 2.0f);
                return;
            }

            CaptureCheckpointBuffer();
            BuildCheckpointClone();
            SaveCheckpointToDisk();

            if (HasLoadedCheckpoint())
            {
                GuiBehaviour.ShowTemporary("(F5) Game saved", 2.0f);
                Plugin.Instance?.Log.LogInfo($"F5: checkpoint saved to slot {_selectedSaveSlot + 1}.");
            }
            else
            {
                GuiBehaviour.ShowTemporary("(F5) Save failed", 2.0f);
            }
        }

        /// <summary>
        /// Pulls a level code out of free text: the input is trimmed and upper-cased, then the
        /// first run of R, digits, a letter A to E and digits is taken. The lookarounds reject
        /// matches joined to other letters or digits, so "r2b3 main" yields "R2B3", while "XR2B3"
        /// or "R2B3A" yields no match.
        /// </summary>
        private static bool TryExtractLevelId(string? value, out string? levelId)
        {
            levelId = null;

            if (string.IsNullOrEmpty(value))
                return false;

            Match match = Regex.Match(value.Trim().ToUpperInvariant(), @"(?<![A-Z0-9])R\d+[A-E]\d+(?![A-Z0-9])");

            if (!match.Success)
                return false;

            levelId = match.Value;
            return true;
        }

        /// <summary>
        /// Reads the level code from the active expedition header; any exception counts as an
        /// unknown level instead of propagating.
        /// </summary>
        private static bool TryGetCurrentLevelId(out string? levelId)
        {
            levelId = null;
            try { return TryExtractLevelId(RundownManager.ActiveExpeditionHeader, out levelId); } catch { return false; }
        }

        /// <summary>
        /// Returns true when the save may be used on the current level. A save without a level ID
        /// passes unchecked; otherwise the current ID must be identifiable and equal to the saved
        /// one, ignoring case. Each failure shows a message and logs before returning false.
        /// </summary>
        private static bool ValidateSavedLevel(SavedMetadata saved)
        {
            if (string.IsNullOrEmpty(saved.LevelId))
                return true; // v2 has no level ID and must remain loadable.

            if (!TryGetCurrentLevelId(out string? current))
            {
                GuiBehaviour.ShowTemporary("(Load) Could not identify current GTFO level", 3.0f);
                Plugin.Instance?.Log.LogWarning($"Saved level is '{saved.LevelId}', but the current GTFO level could not be identified.");
                return false;
            }

            if (!string.Equals(current, saved.LevelId, StringComparison.OrdinalIgnoreCase))
            {
                GuiBehaviour.ShowTemporary($"(Load) Wrong level. Save: {saved.LevelId}, Current: {current}", 4.0f);
                Plugin.Instance?.Log.LogWarning($"Checkpoint level mismatch. Save={saved.LevelId}, Current={current}.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Requires the save's SessionSeed to equal the active expedition's, so a checkpoint is
        /// only restored into a level with the same seed. Saves without seeds (v1) are always
        /// refused here, which blocks them from F9 and F10 even though LoadCheckpointFromDisk
        /// accepts them.
        /// </summary>
        private static bool ValidateSavedSessionSeed(SavedMetadata saved)
        {
            if (!saved.HasSeeds)
            {
                GuiBehaviour.ShowTemporary("(Load) Save has no SessionSeed", 3.0f);
                Plugin.Instance?.Log.LogWarning("Checkpoint SessionSeed validation failed: save has no stored generation seeds.");
                return false;
            }

            ExpeditionInTierData? expedition = RundownManager.ActiveExpedition;
            if (expedition == null)
            {
                GuiBehaviour.ShowTemporary("(Load) Expedition unavailable", 3.0f);
                Plugin.Instance?.Log.LogWarning("Checkpoint SessionSeed validation failed: no active expedition.");
                return false;
            }

            int currentSessionSeed = expedition.SessionSeed;
            Plugin.Instance?.Log.LogInfo($"Checkpoint SessionSeed validation: saved={saved.SessionSeed}, current={currentSessionSeed}.");

            if (currentSessionSeed != saved.SessionSeed)
            {
                GuiBehaviour.ShowTemporary(
                    $"(Load) SessionSeed mismatch. Save: {saved.SessionSeed}, Current: {currentSessionSeed}",
                    4.0f);
                Plugin.Instance?.Log.LogWarning(
                    $"Checkpoint SessionSeed mismatch. Save={saved.SessionSeed}, Current={currentSessionSeed}. Load refused.");
                return false;
            }

            Plugin.Instance?.Log.LogInfo($"Checkpoint SessionSeed matched: {saved.SessionSeed}.");
            return true;
        }

        /// <summary>
        /// Solo load: reads the selected slot into _clonedCheckpoint, checks the level and then the
        /// seed, and only then installs and recalls the clone. CaptureCheckpointBuffer runs last,
        /// re-capturing right after the recall and clearing _clonedCheckpoint, so a later F5
        /// captures afresh.
        /// </summary>
        private static void LoadSoloWithF9()
        {
            if (!IsInLevel())
            {
                GuiBehaviour.ShowTemporary("(F9) Only available in level", 2.0f);
                return;
            }

            if (!IsHost())
            {
                GuiBehaviour.ShowTemporary("(F9) Host only", 2.0f);
                return;
            }

            // A file that exists but is malformed throws InvalidDataException from here, and
            // Postfix logs it. Only a non-host or a missing file returns false.
            if (!LoadCheckpointFromDisk(out SavedMetadata savedMetadata))
            {
                GuiBehaviour.ShowTemporary("(F9) No savegame found", 2.0f);
                return;
            }

            if (!ValidateSavedLevel(savedMetadata))
                return;

            if (!ValidateSavedSessionSeed(savedMetadata))
                return;

            InstallCloneAndRecall();
            CaptureCheckpointBuffer();
            GuiBehaviour.ShowTemporary("(F9) Game loaded (solo)", 2.0f);
            Plugin.Instance?.Log.LogInfo($"F9: checkpoint loaded from slot {_selectedSaveSlot + 1}.");
        }

        /// <summary>
        /// Multiplayer load: rather than recalling locally, it puts the saved passes into the
        /// game's own checkpoint buffer object and then ends play with the fail command code. A
        /// fresh capture runs first, and the checkpoint buffer is looked up afterwards; if none is
        /// found, the load stops before the file is read.
        /// </summary>
        private static void LoadMultiplayerWithF10()
        {
            Plugin.Instance?.Log.LogInfo("F10: BEGIN");

            if (!IsInLevel())
            {
                GuiBehaviour.ShowTemporary("(F10) Only available in level", 2.0f);
                return;
            }

            if (!IsHost())
            {
                GuiBehaviour.ShowTemporary("(F10) Host only", 2.0f);
                return;
            }

            Plugin.Instance?.Log.LogInfo("F10: before CaptureCheckpointBuffer");
            CaptureCheckpointBuffer();
            Plugin.Instance?.Log.LogInfo("F10: after CaptureCheckpointBuffer");

            SNet_Capture? capture = GetCapture();
            Plugin.Instance?.Log.LogInfo(
                $"F10: capture={(capture == null ? "NULL" : "OK")}, buffers={(capture?.m_buffers == null ? "NULL" : capture.m_buffers.Length.ToString())}");


            // The live buffer is found by type rather than by index. It keeps its identity and
            // data header, and only its passes are replaced below.
            SNet_CaptureBuffer? liveCheckpoint = GetLiveCheckpoint(capture);
            Plugin.Instance?.Log.LogInfo(
                $"F10: nativeCheckpoint={(liveCheckpoint == null ? "NULL" : $"OK valid={liveCheckpoint.isValid} type={liveCheckpoint.type}")}");

            if (liveCheckpoint == null)
            {
                GuiBehaviour.ShowTemporary("(F10) Cannot load save - Try pressing F9 first", 2.0f);
                Plugin.Instance?.Log.LogWarning("F10: native checkpoint is NULL; aborting F10.");
                return;
            }

            Plugin.Instance?.Log.LogInfo("F10: before LoadCheckpointFromDisk");

            // Replaces _clonedCheckpoint with the file's contents; ReplaceCheckpointContents below
            // reads from it.
            if (!LoadCheckpointFromDisk(out SavedMetadata savedMetadata))
            {
                GuiBehaviour.ShowTemporary("(F10) No savegame found", 2.0f);
                return;
            }

            Plugin.Instance?.Log.LogInfo(
                $"F10: disk save loaded level={savedMetadata.LevelId ?? "null"}, hasSeeds={savedMetadata.HasSeeds}, clone={(_clonedCheckpoint == null ? "NULL" : "OK")}");

            Plugin.Instance?.Log.LogInfo("F10: before ValidateSavedLevel");

            if (!ValidateSavedLevel(savedMetadata))
                return;

            Plugin.Instance?.Log.LogInfo("F10: after ValidateSavedLevel");

            if (!ValidateSavedSessionSeed(savedMetadata))
                return;

            Plugin.Instance?.Log.LogInfo("F10: after ValidateSavedSessionSeed");

            Plugin.Instance?.Log.LogInfo(
                $"F10: before ReplaceCheckpointContents target={(liveCheckpoint == null ? "NULL" : "OK")} source={(_clonedCheckpoint == null ? "NULL" : "OK")}");

            // Hands the loaded pass array to the live buffer by reference. The live buffer's data
            // header (checksum, buffer ID, recall count) stays as captured and is not taken from
            // the file.
            ReplaceCheckpointContents(liveCheckpoint, _clonedCheckpoint);

            Plugin.Instance?.Log.LogInfo("F10: after ReplaceCheckpointContents");

            Plugin.Instance?.Log.LogInfo("F10: before TryEndPlayingViaGS");

            // Placed after the swap, so play ends with the replaced passes already in the live
            // buffer.
            TryEndPlayingViaGS();

            Plugin.Instance?.Log.LogInfo("F10: after TryEndPlayingViaGS");
            GuiBehaviour.ShowTemporary("(F10) Ready to load checkpoint (multiplayer)", 3.0f);
            Plugin.Instance?.Log.LogInfo($"F10: multiplayer checkpoint prepared from slot {_selectedSaveSlot + 1}.");
        }

        /// <summary>
        /// Consumes one F8 arming, so seeds are applied at most once per press. Both flags are
        /// cleared before applying, so an exception inside does not lead to a retry; errors are
        /// logged and shown instead of thrown.
        /// </summary>
        public static void ExecuteQueuedF8()
        {
            try
            {
                if (!_f8Armed || _f8AppliedThisSelection)
                    return;

                _f8AppliedThisSelection = true;
                _f8Armed = false;

                ApplySavedExpeditionSeeds();
            }
            catch (Exception ex)
            {
                Plugin.Instance?.Log.LogError($"F8 execution failed: {ex.Message}");
                GuiBehaviour.ShowTemporary("(F8) Failed - see log", 3.0f);
            }
        }

        /// <summary>
        /// Reads the latched slot's seeds from disk again and checks host, expedition and level. It
        /// then writes HostIDSeed and SessionSeed into the expedition object and into the active
        /// expedition data, and refreshes the level checksum. The build seed stored in the file is
        /// skipped on read and never applied.
        /// </summary>
        private static void ApplySavedExpeditionSeeds()
        {
            if (!IsHost())
            {
                GuiBehaviour.ShowTemporary("(F8) Host only", 2.0f);
                return;
            }

            if (!TryReadSavedMetadataFromPath(GetCheckpointSavePath(_f8SaveSlot), out SavedMetadata saved) || !saved.HasSeeds)
            {
                GuiBehaviour.ShowTemporary("(F8) Selected save has no usable seeds", 3.0f);
                Plugin.Instance?.Log.LogWarning("F8: checkpoint.dat missing, invalid, or has no seeds.");
                return;
            }

            ExpeditionInTierData? expedition = RundownManager.ActiveExpedition;
            if (expedition == null)
            {
                GuiBehaviour.ShowTemporary("(F8) No active expedition", 2.0f);
                return;
            }

            if (!ValidateSavedLevel(saved))
            {
                Plugin.Instance?.Log.LogWarning("F8: saved checkpoint belongs to a different level.");
                return;
            }

            expedition.SetSeeds(saved.HostIDSeed, saved.SessionSeed);

            // Both seed fields are set before the data is passed to SetActiveExpeditionData below.
            var activeData = RundownManager.GetActiveExpeditionData();
            activeData.hostIDSeed = saved.HostIDSeed;
            activeData.sessionSeed = saved.SessionSeed;

            RundownManager manager = RundownManager.Current;
            if (manager == null)
                throw new InvalidOperationException("RundownManager.Current is null.");

            manager.SetActiveExpeditionData(activeData);

            RefreshSyncManagerLevelChecksum();

            GuiBehaviour.ShowTemporary("(F8) Seeds applied successfully", 3.0f);
            Plugin.Instance?.Log.LogInfo($"F8: saved expedition seeds applied from slot {_f8SaveSlot + 1}: H={saved.HostIDSeed} S={saved.SessionSeed}.");
        }

        /// <summary>
        /// Recomputes the expedition checksum after the seed change and pushes it to every
        /// SNet_SyncManager found in the scene. If computing the checksum fails, this is logged and
        /// the managers are left unchanged.
        /// </summary>
        private static void RefreshSyncManagerLevelChecksum()
        {
            if (!IsHost()) return;
            ExpeditionInTierData? expedition = RundownManager.ActiveExpedition;
            if (expedition == null) return;
            uint checksum;
            try { checksum = expedition.GetChecksum(); }
            catch (Exception ex) { Plugin.Instance?.Log.LogWarning($"F8: failed to recreate checksum: {ex.Message}"); return; }
            Il2CppArrayBase<SNet_SyncManager>? managers = UnityEngine.Object.FindObjectsOfType<SNet_SyncManager>();
            if (managers == null) return;
            foreach (SNet_SyncManager manager in managers) if (manager != null) manager.SetLevelChecksum(checksum);
            Plugin.Instance?.Log.LogInfo($"F8: refreshed checksum to {checksum}.");
        }

        /// <summary>
        /// Returns the first SNet_Capture found by FindObjectsOfType, or null when there is none;
        /// if several exist, every caller uses the first.
        /// </summary>
        private static SNet_Capture? GetCapture()
        {
            Il2CppArrayBase<SNet_Capture>? captures = UnityEngine.Object.FindObjectsOfType<SNet_Capture>();
            return captures != null && captures.Length > 0 ? captures[0] : null;
        }

        private static bool IsHost() => SNet.IsMaster;

        private static bool IsInLevel() => GameStateManager.CurrentStateName == eGameStateName.InLevel;

        /// <summary>
        /// Returns the first non-null buffer whose type is Checkpoint, or null.
        /// InstallCloneAndRecall instead writes by index, so the two lookups can differ if the
        /// array order differs.
        /// </summary>
        private static SNet_CaptureBuffer? GetLiveCheckpoint(SNet_Capture? capture)
        {
            if (capture?.m_buffers == null)
                return null;

            foreach (SNet_CaptureBuffer? buffer in capture.m_buffers)
            {
                if (buffer != null && buffer.type == eBufferType.Checkpoint)
                    return buffer;
            }

            return null;
        }

        /// <summary>
        /// Makes the game capture its current state into the checkpoint buffer and drops any
        /// previous clone, so HasLoadedCheckpoint stays false until a clone is built or a file is
        /// loaded. A non-host returns silently, and a missing SNet_Capture throws.
        /// </summary>
        private static void CaptureCheckpointBuffer()
        {
            Plugin.Instance?.Log.LogInfo("Checkpoint capture: BEGIN");

            if (!IsHost())
                return;

            SNet_Capture? capture = GetCapture();

            Plugin.Instance?.Log.LogInfo(
                $"Checkpoint capture: SNet_Capture={(capture == null ? "NULL" : "OK")}");

            if (capture == null)
                throw new InvalidOperationException("No SNet_Capture found.");

            // Read only for the buffer count logged below.
            Il2CppArrayBase<SNet_CaptureBuffer>? nativeBuffers = capture.m_buffers;

            Plugin.Instance?.Log.LogInfo(
                $"Checkpoint capture: buffers={(nativeBuffers == null ? "NULL" : nativeBuffers.Length.ToString())}");

            capture.CaptureGameState(eBufferType.Checkpoint);
            Plugin.Instance?.Log.LogInfo("Checkpoint capture: CaptureGameState returned");

            _clonedCheckpoint = null;
        }

        /// <summary>
        /// Copies the native checkpoint into a new buffer: type and data header are assigned
        /// directly, and each pass list is rebuilt with new byte arrays. Null chunks are dropped,
        /// so a pass can end up with fewer chunks than its source. If the checkpoint is missing,
        /// invalid or has no passes, it does nothing and _clonedCheckpoint stays null.
        /// </summary>
        private static void BuildCheckpointClone()
        {
            if (!IsHost()) return;

            SNet_CaptureBuffer? checkpoint = GetLiveCheckpoint(GetCapture());

            if (checkpoint == null || !checkpoint.isValid || checkpoint.m_passes == null)
                return;

            SNet_CaptureBuffer clone = new SNet_CaptureBuffer(eBufferType.Checkpoint)
            {
                type = checkpoint.type,
                data = checkpoint.data
            };

            Il2CppReferenceArray<Il2CppSystem.Collections.Generic.List<Il2CppStructArray<byte>>> passes =
                new Il2CppReferenceArray<Il2CppSystem.Collections.Generic.List<Il2CppStructArray<byte>>>(
                    checkpoint.m_passes.Length);

            for (int p = 0; p < checkpoint.m_passes.Length; p++)
            {
                var sourceList = checkpoint.m_passes[p];
                var targetList = new Il2CppSystem.Collections.Generic.List<Il2CppStructArray<byte>>();

                if (sourceList != null)
                {
                    for (int j = 0; j < sourceList.Count; j++)
                    {
                        Il2CppStructArray<byte>? source = sourceList[j];
                        if (source != null)
                            targetList.Add(CopyByteArray(source));
                    }
                }

                // A null source pass becomes an empty list, so the clone contains no null passes.
                passes[p] = targetList;
            }

            clone.m_passes = passes;
            clone.isValid = true;

            _clonedCheckpoint = clone;
        }

        /// <summary>
        /// Ends the in-level state through a GS_InLevel built on the current state's native
        /// pointer; it is skipped unless the caller is host and in level.
        /// </summary>
        private static void TryEndPlayingViaGS()
        {
            if (!IsHost() || GameStateManager.CurrentState == null || !IsInLevel())
                return;

            GS_InLevel inLevel = new GS_InLevel(GameStateManager.CurrentState.Pointer);
            inLevel.TryEndPlaying(GS_InLevel.FAIL_COMMAND_CODE);
        }

        /// <summary>
        /// Does nothing unless the source is a usable buffer; the target's data header and validity
        /// flag are left as they were.
        /// </summary>
        private static void ReplaceCheckpointContents(SNet_CaptureBuffer? target, SNet_CaptureBuffer? source)
        {
            if (!IsHost() || target == null || source == null || !source.isValid || source.m_passes == null)
                return;

            // Keep the native checkpoint object, but replace its captured passes.
            target.m_passes = source.m_passes;
        }

        /// <summary>
        /// Puts _clonedCheckpoint into the capture's buffer array at the index equal to the
        /// Checkpoint enum value, replacing the native buffer object, then recalls from it. It
        /// returns silently if no clone is loaded or the array is too short for that index.
        /// </summary>
        private static void InstallCloneAndRecall()
        {
            if (!IsHost() || !HasLoadedCheckpoint()) return;
            SNet_Capture? capture = GetCapture();
            if (capture?.m_buffers == null || capture.m_buffers.Length <= (int)eBufferType.Checkpoint) return;
            capture.m_buffers[(int)eBufferType.Checkpoint] = _clonedCheckpoint;
            capture.RecallGameState(eBufferType.Checkpoint);
        }

        /// <summary>
        /// File layout: signature string, version 4, level ID, local save time, then the build,
        /// host-ID and session seeds, the buffer type byte and the five data header fields. These
        /// are followed by the pass count, then per pass a chunk count (-1 for a null pass) and per
        /// chunk a length (-1 for null) plus its bytes. Field order and types must match
        /// LoadCheckpointFromDisk and TryReadSavedMetadataFromPath, and FileMode.Create overwrites
        /// the slot's earlier save.
        /// </summary>
        private static void SaveCheckpointToDisk()
        {
            if (!IsHost() || !HasLoadedCheckpoint())
                return;

            SeedRandom buildSeed = Builder.BuildSeedRandom;
            SeedRandom hostIDSeed = Builder.HostIDSeedRandom;
            SeedRandom sessionSeed = Builder.SessionSeedRandom;

            // These throws happen before the file is opened, so a failed seed or level lookup
            // leaves the old slot file as it was.
            if (buildSeed == null || hostIDSeed == null || sessionSeed == null)
                throw new InvalidOperationException("GTFO generation seeds are unavailable.");

            if (!TryGetCurrentLevelId(out string? levelId))
                throw new InvalidOperationException("Could not identify the current GTFO level.");

            string? dir = Path.GetDirectoryName(GetSelectedCheckpointSavePath());
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            using (var fs = new FileStream(GetSelectedCheckpointSavePath(), FileMode.Create, FileAccess.Write, FileShare.None))
            using (var bw = new BinaryWriter(fs))
            {
                // BinaryWriter length-prefixes strings, and both readers compare this signature
                // exactly.
                bw.Write("GTFOCP");
                bw.Write(4);

                bw.Write(levelId ?? string.Empty);
                // Stored with ToBinary so that FromBinary can rebuild the value together with its
                // DateTimeKind.
                bw.Write(DateTime.Now.ToBinary());
                bw.Write(buildSeed.Seed);
                bw.Write(hostIDSeed.Seed);
                bw.Write(sessionSeed.Seed);

                bw.Write((byte)_clonedCheckpoint!.type);

                pBufferData data = _clonedCheckpoint.data;
                bw.Write(data.sendingPlayerLookup);
                bw.Write(data.levelChecksum);
                bw.Write(data.bufferID);
                bw.Write(data.progressionTime);
                bw.Write(data.recallCount);

                bw.Write(_clonedCheckpoint.m_passes!.Length);

                for (int p = 0; p < _clonedCheckpoint.m_passes!.Length; p++)
                {
                    var passList = _clonedCheckpoint.m_passes[p];

                    if (passList == null)
                    {
                        bw.Write(-1);
                        continue;
                    }

                    bw.Write(passList.Count);

                    for (int j = 0; j < passList.Count; j++)
                    {
                        Il2CppStructArray<byte>? bytes = passList[j];
                        if (bytes == null)
                        {
                            bw.Write(-1);
                            continue;
                        }

                        bw.Write(bytes.Length);
                        // Written one byte per call; the loader mirrors this with one ReadByte per
                        // byte.
                        for (int k = 0; k < bytes.Length; k++)
                            bw.Write(bytes[k]);
                    }
                }
            }
        }

        /// <summary>
        /// Fills _clonedCheckpoint and the metadata from the selected slot. It returns false only
        /// for a non-host or a missing file; a bad signature, unknown version, malformed level ID
        /// or out-of-range count throws InvalidDataException. Version 4 stores level and time, 3
        /// only the level, 2 only seeds and 1 none of these, and every version then shares the same
        /// buffer layout.
        /// </summary>
        private static bool LoadCheckpointFromDisk(out SavedMetadata saved)
        {
            saved = default;
            // Cleared first, so a throw partway through leaves no half-loaded clone behind.
            _clonedCheckpoint = null;

            if (!IsHost() || !File.Exists(GetSelectedCheckpointSavePath()))
                return false;

            using (var fs = new FileStream(GetSelectedCheckpointSavePath(), FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var br = new BinaryReader(fs))
            {
                string magic = br.ReadString();
                if (magic != "GTFOCP")
                    throw new InvalidDataException("Invalid checkpoint file.");

                int version = br.ReadInt32();

                if (version == 4 || version == 3)
                {
                    string levelId = br.ReadString();

                    // Unlike TryExtractLevelId, this requires the whole string to be an upper-case
                    // code with no surrounding text.
                    if (!Regex.IsMatch(levelId ?? "", @"^R\d+[A-E]\d+$"))
                        throw new InvalidDataException($"Invalid saved GTFO level ID: '{levelId}'.");

                    saved.LevelId = levelId;

                    if (version == 4)
                    {
                        saved.SaveDateTime = DateTime.FromBinary(br.ReadInt64());
                        saved.HasSaveDateTime = true;
                    }

                    saved.HasSeeds = true;
                    // The build seed is read only to advance the stream and is then discarded.
                    br.ReadInt32();
                    saved.HostIDSeed = br.ReadInt32();
                    saved.SessionSeed = br.ReadInt32();
                }
                else if (version == 2)
                {
                    // Legacy files have no stored level ID.
                    saved.HasSeeds = true;
                    br.ReadInt32();
                    saved.HostIDSeed = br.ReadInt32();
                    saved.SessionSeed = br.ReadInt32();
                }
                else if (version == 1)
                {
                    // Legacy file; gameplay data can load, but seeds are unavailable.
                    Plugin.Instance?.Log.LogInfo("Loaded v1 checkpoint: generation seeds are unavailable; F8 is disabled for this save.");
                }
                else
                {
                    throw new InvalidDataException($"Unsupported checkpoint file version: {version}.");
                }

                // Every accepted version reaches this point with the stream at the buffer type
                // byte.
                eBufferType bufferType = (eBufferType)br.ReadByte();
                SNet_CaptureBuffer buffer = new SNet_CaptureBuffer(bufferType);
                buffer.data = new pBufferData
                {
                    sendingPlayerLookup = br.ReadUInt64(),
                    levelChecksum = br.ReadUInt64(),
                    bufferID = br.ReadUInt16(),
                    progressionTime = br.ReadSingle(),
                    recallCount = br.ReadUInt64()
                };
                buffer.type = bufferType;

                int passCount = br.ReadInt32();
                // Sanity limits: more than 100 passes, more than 100000 chunks in a pass or more
                // than 100 MiB in a chunk is treated as a corrupt file rather than allocated.
                if (passCount < 0 || passCount > 100)
                    throw new InvalidDataException("Invalid pass count.");

                var passes = new Il2CppReferenceArray<Il2CppSystem.Collections.Generic.List<Il2CppStructArray<byte>>>(passCount);

                for (int p = 0; p < passCount; p++)
                {
                    int chunkCount = br.ReadInt32();
                    // A -1 count marks a null pass on write, and it loads as an empty list.
                    if (chunkCount < 0)
                    {
                        passes[p] = new Il2CppSystem.Collections.Generic.List<Il2CppStructArray<byte>>();
                        continue;
                    }

                    if (chunkCount > 100000)
                        throw new InvalidDataException("Invalid chunk count.");

                    var list = new Il2CppSystem.Collections.Generic.List<Il2CppStructArray<byte>>();

                    for (int j = 0; j < chunkCount; j++)
                    {
                        int length = br.ReadInt32();
                        // Null chunks (-1) are skipped, matching BuildCheckpointClone, which drops
                        // them.
                        if (length < 0)
                            continue;

                        if (length > 100 * 1024 * 1024)
                            throw new InvalidDataException("Invalid chunk length.");

                        var arr = new Il2CppStructArray<byte>(length);
                        for (int k = 0; k < length; k++)
                            arr[k] = br.ReadByte();

                        list.Add(arr);
                    }

                    passes[p] = list;
                }

                buffer.m_passes = passes;
                buffer.isValid = true;
                _clonedCheckpoint = buffer;
            }

            return true;
        }

        /// <summary>
        /// Copies element by element into a new array of the same length; null input gives null
        /// output.
        /// </summary>
        private static Il2CppStructArray<byte>? CopyByteArray(Il2CppStructArray<byte>? source)
        {
            if (source == null) return null;
            var copy = new Il2CppStructArray<byte>(source.Length);
            for (int i = 0; i < source.Length; i++) copy[i] = source[i];
            return copy;
        }

        /// <summary>
        /// Header values shared by the loaders and the slot cache. HasSeeds and HasSaveDateTime
        /// record whether the seed and time fields were actually read, since otherwise they hold
        /// default zero values.
        /// </summary>
        private struct SavedMetadata
        {
            public string? LevelId;
            public bool HasSeeds;
            public int HostIDSeed;
            public int SessionSeed;
            public bool HasSaveDateTime;
            public DateTime SaveDateTime;
        }

        /// <summary>
        /// Reads only a slot's header, for the overlay and F8, without touching _clonedCheckpoint
        /// and without requiring host. Any failure, including a truncated file, is logged and
        /// returned as false with default metadata, so callers never see an exception.
        /// </summary>
        private static bool TryReadSavedMetadataFromPath(string path, out SavedMetadata saved)
        {
            saved = default;

            try
            {
                if (!File.Exists(path))
                    return false;

                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var br = new BinaryReader(fs))
                {
                    string magic = br.ReadString();
                    if (magic != "GTFOCP")
                        throw new InvalidDataException("Invalid checkpoint file signature.");

                    int version = br.ReadInt32();
                    if (version == 4 || version == 3)
                    {
                        saved.LevelId = br.ReadString();

                        if (!Regex.IsMatch(saved.LevelId ?? "", @"^R\d+[A-E]\d+$"))
                            throw new InvalidDataException("Invalid saved level ID.");

                        if (version == 4)
                        {
                            saved.SaveDateTime = DateTime.FromBinary(br.ReadInt64());
                            saved.HasSaveDateTime = true;
                        }
                    }
                    else if (version != 1 && version != 2)
                    {
                        throw new InvalidDataException($"Unsupported checkpoint version: {version}.");
                    }

                    if (version == 2 || version == 3 || version == 4)
                    {
                        br.ReadInt32();
                        saved.HostIDSeed = br.ReadInt32();
                        saved.SessionSeed = br.ReadInt32();
                        saved.HasSeeds = true;
                    }

                    // Checkpoint header; validate enough to prove the save is readable.
                    br.ReadByte();
                    br.ReadUInt64();
                    br.ReadUInt64();
                    return true;
                }
            }
            catch (Exception ex)
            {
                saved = default;
                Plugin.Instance?.Log.LogWarning($"Checkpoint metadata read failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// True when _clonedCheckpoint is set, marked valid and has passes; saving and installing
        /// both require it.
        /// </summary>
        private static bool HasLoadedCheckpoint() =>
            _clonedCheckpoint != null && _clonedCheckpoint.isValid && _clonedCheckpoint.m_passes != null;
    }

}
