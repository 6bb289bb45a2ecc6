/*
 * Draws an immediate-mode overlay with two parts: a timed red message banner, and a save slot
 * selector that appears while PlayerGuiLayerUpdatePatch reports it visible. All state is static,
 * so static callers can reach the single live component: ShowTemporary sets the banner text and
 * expiry, and QueueF8Apply defers work through the instance recorded in Awake. When the selector
 * turns visible, the slot cache is refreshed once, and the slot text is then read from
 * PlayerGuiLayerUpdatePatch on each draw. Styles are built lazily inside OnGUI, where GUI.skin can
 * be used.
 */
using System;
using UnityEngine;

namespace GTFOCheckpointPrototype
{
    public class GuiBehaviour : MonoBehaviour
    {
        private static string _message = "";
        /// <summary>
        /// Expiry time in unscaled seconds; the banner shows only while Time.unscaledTime is below
        /// it.
        /// </summary>
        private static float _messageUntil;
        private static GUIStyle _style;
        private static GuiBehaviour _instance;
        /// <summary>
        /// Visibility on the previous OnGUI call, used to spot the hidden-to-visible change.
        /// </summary>
        private static bool _overlayWasVisible;

        private static GUIStyle _headingStyle;
        private static GUIStyle _slotStyle;
        private static GUIStyle _seedStyle;
        private static GUIStyle _dateTimeStyle;
        private static GUIStyle _watermarkStyle;
        private static GUIStyle _footerStyle;

        /// <summary>
        /// Il2CppInterop needs this pointer constructor for a type injected with ClassInjector.
        /// </summary>
        public GuiBehaviour(IntPtr ptr) : base(ptr) { }

        private void Awake()
        {
            // QueueF8Apply uses this static reference, so queuing only works once a component has
            // woken.
            _instance = this;
        }

        public static void QueueF8Apply()
        {
            if (_instance == null)
            {
                Plugin.Instance?.Log.LogWarning("F8: GUI instance unavailable.");
                return;
            }
            // Cancelling first means repeated calls before it fires leave one pending invoke, not
            // several.
            _instance.CancelInvoke("ApplyF8NextFrame");
            // A zero delay moves the call out of the caller's stack into Unity's invoke scheduling
            // on this component.
            _instance.Invoke("ApplyF8NextFrame", 0f);
        }

        private void ApplyF8NextFrame()
        {
            PlayerGuiLayerUpdatePatch.ExecuteQueuedF8();
        }

        private void EnsureStyle()
        {
            if (_style != null) return;
            _style = new GUIStyle(GUI.skin.label)
            {
                fontSize = 24,
                alignment = TextAnchor.UpperCenter
            };
            _style.normal.textColor = Color.red;
        }

        public void OnGUI()
        {
            EnsureStyle();
            bool overlayVisible = PlayerGuiLayerUpdatePatch.IsSaveSlotSelectorVisible;
            // OnGUI runs several times per frame, so the refresh fires only on the edge: hidden
            // last call, visible now, refresh once; still visible later, no refresh.
            if (overlayVisible && !_overlayWasVisible)
            {
                PlayerGuiLayerUpdatePatch.RefreshSaveSlotCache();
            }
            _overlayWasVisible = overlayVisible;

            if (overlayVisible)
            {
                DrawSaveSlotSelector();
            }

            // Unscaled time keeps the banner's countdown running when the game's time scale is
            // changed or zero.
            if (Time.unscaledTime >= _messageUntil || string.IsNullOrEmpty(_message))
            {
                return;
            }

            // The box is the text width plus 10 px and 35 px tall, fixed near the top-left.
            Rect rect = new Rect(10, 25, _style.CalcSize(new GUIContent(_message)).x + 10, 35);
            // The white texture tinted black gives the banner a solid backdrop behind the red
            // text.
            GUI.color = Color.black;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = _style.normal.textColor;
            GUI.Label(rect, _message, _style);
        }

        private static void BuildOverlayStyles()
        {
            _headingStyle = new GUIStyle(GUI.skin.label);
            _headingStyle.fontSize = 22;
            _headingStyle.fontStyle = FontStyle.Bold;
            _headingStyle.normal.textColor = Color.red;
            _headingStyle.alignment = TextAnchor.MiddleCenter;

            _slotStyle = new GUIStyle(GUI.skin.label);
            _slotStyle.fontSize = 20;
            _slotStyle.alignment = TextAnchor.MiddleCenter;
            _slotStyle.normal.textColor = Color.red;
            _slotStyle.wordWrap = true;

            _seedStyle = new GUIStyle(GUI.skin.label);
            _seedStyle.fontSize = 11;
            _seedStyle.alignment = TextAnchor.MiddleCenter;
            _seedStyle.normal.textColor = new Color(1f, 0.35f, 0.35f, 1f);
            _seedStyle.wordWrap = false;

            _dateTimeStyle = new GUIStyle(GUI.skin.label);
            _dateTimeStyle.fontSize = 10;
            _dateTimeStyle.alignment = TextAnchor.MiddleCenter;
            _dateTimeStyle.normal.textColor = new Color(1f, 0.55f, 0.55f, 1f);
            _dateTimeStyle.wordWrap = false;

            _watermarkStyle = new GUIStyle(GUI.skin.label);
            _watermarkStyle.fontSize = 7;
            _watermarkStyle.alignment = TextAnchor.MiddleCenter;
            _watermarkStyle.normal.textColor = Color.red;

            _footerStyle = new GUIStyle(GUI.skin.label);
            _footerStyle.fontSize = 18;
            _footerStyle.alignment = TextAnchor.MiddleCenter;
            _footerStyle.normal.textColor = Color.red;
        }

        private static void DrawSaveSlotSelector()
        {
            // All overlay styles are built together, so one null check covers them.
            if (_headingStyle == null)
            {
                BuildOverlayStyles();
            }

            const int panelWidth = 150;
            const int gap = 12;
            // SaveSlotCount is used in a constant expression; with three slots, for example, the
            // width is 150*3 + 12*2 = 474 px.
            const int totalWidth = panelWidth * PlayerGuiLayerUpdatePatch.SaveSlotCount
                + gap * (PlayerGuiLayerUpdatePatch.SaveSlotCount - 1);
            float centerX = (Screen.width - totalWidth) * 0.5f;
            // The row sits at 48% of screen height but never above 150 px: 1080 px gives 518.4,
            // 200 px gives 150.
            float topY = Mathf.Max(150f, Screen.height * 0.48f);

            GUI.Label(new Rect(0f, topY - 48f, Screen.width, 34f),
                "Select a save slot with the arrow keys", _headingStyle);

            GUI.Label(
                new Rect(Screen.width - 40f, Screen.height - 35f, 50f, 45f),
                "MT",
                _watermarkStyle);

            for (int i = 0; i < PlayerGuiLayerUpdatePatch.SaveSlotCount; i++)
            {
                float x = centerX + i * (panelWidth + gap);
                Rect panelRect = new Rect(x, topY, panelWidth, 112f);

                // The selected slot gets a dark red fill, the others near-opaque black.
                GUI.color = i == PlayerGuiLayerUpdatePatch.SelectedSaveSlot
                    ? new Color(0.30f, 0.02f, 0.02f, 0.96f)
                    : new Color(0f, 0f, 0f, 0.92f);
                GUI.DrawTexture(panelRect, Texture2D.whiteTexture);

                GUI.color = Color.red;
                GUI.Box(panelRect, GUIContent.none);

                // Rows inside the 112 px panel: date at +2, slot number at +18, slot label at +50,
                // seed at +91; empty date or seed rows are skipped.
                string wallClock = PlayerGuiLayerUpdatePatch.GetSaveSlotDateTimeLabel(i);
                if (!string.IsNullOrEmpty(wallClock))
                {
                    GUI.Label(new Rect(x + 5f, topY + 2f, panelWidth - 10f, 16f),
                        wallClock, _dateTimeStyle);
                }
                GUI.Label(new Rect(x + 5f, topY + 18f, panelWidth - 10f, 34f),
                    "SLOT " + (i + 1), _slotStyle);
                GUI.Label(new Rect(x + 5f, topY + 50f, panelWidth - 10f, 42f),
                    PlayerGuiLayerUpdatePatch.GetSaveSlotLabel(i), _slotStyle);

                string sessionSeed = PlayerGuiLayerUpdatePatch.GetSaveSlotSessionSeedLabel(i);
                if (!string.IsNullOrEmpty(sessionSeed))
                {
                    GUI.Label(new Rect(x + 5f, topY + 91f, panelWidth - 10f, 20f),
                        sessionSeed, _seedStyle);
                }
            }

            GUI.color = Color.red;
            // The key hints sit 14 px below the panels, and the seed status 29 px below that.
            GUI.Label(new Rect(0f, topY + 112f + 14f, Screen.width, 30f),
                "F5 - Save     F8 - Force Seed     F9 - Load Solo     F10 - Load Multiplayer",
                _footerStyle);

            string seedStatus = PlayerGuiLayerUpdatePatch.GetOverlaySeedStatus();
            if (!string.IsNullOrEmpty(seedStatus))
            {
                GUI.Label(new Rect(0f, topY + 112f + 14f + 29f, Screen.width, 26f),
                    seedStatus, _footerStyle);
            }

            // Resetting the tint keeps later GUI drawing from being coloured red.
            GUI.color = Color.white;
        }

        /// <summary>
        /// Replaces any message already showing; a zero or negative duration means it is never
        /// drawn.
        /// </summary>
        public static void ShowTemporary(string message, float seconds)
        {
            _message = message;
            _messageUntil = Time.unscaledTime + seconds;
        }
    }
}
