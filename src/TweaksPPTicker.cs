/*
 * Unity component that drives the mod's recurring work from Update. It polls two key combos,
 * passes screen resolution changes to the HUD layout, and runs several refresh jobs, each on its
 * own time or frame interval. OnGUI draws a short on-screen toast, which is raised when
 * designation visuals are toggled. Manager and Window are public fields, and while Manager is
 * null, Update does nothing.
 */
using HarmonyLib;
using Mafi;
using Mafi.Base;
using Mafi.Unity;
using Mafi.Unity.InputControl;
using UnityEngine;

namespace TweaksPP
{
    public class TweaksPPTicker : MonoBehaviour
    {
        public TweaksPPManager Manager;
        public TweaksPPWindow Window;

        // Re-applies the sound multipliers every 3s.
        private float _soundTimer = 0f;

        // Refreshes keybinds, the stuck-truck dump toggle and the primary shipyard every 2s.
        private float _periodicRefreshTimer = 0f;

        /// <summary>
        /// Ticks the pinned products sort, colors, compact and filter helpers once a second.
        /// </summary>
        private float _pinnedSortTimer = 0f;
        // Re-scans the pinned products bar: 5s for the first run, then
        // every 30s.
        private float _pinnedRefreshTimer = 0f;
        private bool _pinnedFirstRun = true;

        private int _lastScreenWidth = 0;
        private int _lastScreenHeight = 0;

        /// <summary>
        /// Records the starting resolution so the first Update sees no change, and loads keybinds
        /// before the first combo check.
        /// </summary>
        private void Start()
        {
            _lastScreenWidth = Screen.width;
            _lastScreenHeight = Screen.height;
            KeybindReader.Refresh();
        }

        private void Update()
        {
            if (Manager == null) return;

            if (KeybindReader.IsOverlordOwner
                && KeybindReader.IsComboDown("Overlord_ToggleWindow", "LeftAlt + W"))
            {
                Manager.ToggleOverlord();
            }

            if (KeybindReader.IsComboDown("Tweaks_ToggleDesignationsVisual", "LeftControl + LeftShift + D"))
            {
                Manager.ToggleDesignationsVisual();
                // DesignationsVisualEnabled is read after the toggle, so the toast shows the new
                // state; the text goes through ModTranslation.
                ShowToast(ModTranslation.Get(TweaksPPManager.DesignationsVisualEnabled
                    ? "Designation visuals: ON"
                    : "Designation visuals: OFF"));
            }

            // HUD anchor layout. On resolution change, pass the old and new
            // screen size to the layout so anchored HUD can follow the
            // screen edges.
            if (_lastScreenWidth != Screen.width || _lastScreenHeight != Screen.height)
            {
                // The old size is copied before the fields are overwritten so the layout receives
                // both sizes; if HudLayout is null the call is skipped but the new size is still
                // recorded.
                int oldW = _lastScreenWidth;
                int oldH = _lastScreenHeight;
                _lastScreenWidth = Screen.width;
                _lastScreenHeight = Screen.height;
                Manager.HudLayout?.OnResolutionChanged(oldW, oldH, _lastScreenWidth, _lastScreenHeight);
            }

            _soundTimer += Time.deltaTime;
            if (_soundTimer >= 3f)
            {
                // Timers reset to zero rather than subtracting the interval, so leftover time is
                // dropped and intervals run slightly long at low frame rates.
                _soundTimer = 0f;
                TweaksPPManager.ApplySoundMultipliers();
            }

            _periodicRefreshTimer += Time.deltaTime;
            if (_periodicRefreshTimer >= 2f)
            {
                _periodicRefreshTimer = 0f;
                KeybindReader.Refresh();
                Window?.RefreshStuckTruckDumpToggle();
                Manager.CapturePrimaryShipyard();
            }

            _pinnedSortTimer += Time.deltaTime;
            if (_pinnedSortTimer >= 1f)
            {
                _pinnedSortTimer = 0f;
                PinnedProductsSortPatch.Tick();
                PinnedProductsBarColors.Tick();
                PinnedProductsCompact.Tick();
                PinnedProductsFilter.Tick();
            }

            _pinnedRefreshTimer += Time.deltaTime;
            float refreshInterval = _pinnedFirstRun ? 5f : 30f;
            if (_pinnedRefreshTimer >= refreshInterval)
            {
                _pinnedRefreshTimer = 0f;
                _pinnedFirstRun = false;
                PinnedProductsRefresh.Tick();
            }

            _renderApplyFrameCounter++;
            if (_renderApplyFrameCounter >= 5)
            {
                _renderApplyFrameCounter = 0;
                TweaksPPRenderState.Apply();
            }

            FarmAlertsPatch.TickBellRows();
        }

        // Every 5 frames the render state toggles are re-applied.
        private int _renderApplyFrameCounter = 0;

        // Transient on-screen toast. Set via ShowToast(text, seconds).
        private string _toastText = null;
        private float _toastUntil = 0f;
        private GUIStyle _toastStyle = null;
        private GUIStyle _toastShadowStyle = null;

        private void OnGUI()
        {
            // Copied to a local so the check and both labels use the same string.
            string t = _toastText;
            // Nothing is drawn once Time.time reaches _toastUntil, or when the text is null or
            // empty; the text is never cleared, it just expires.
            if (Time.time >= _toastUntil || string.IsNullOrEmpty(t)) return;
            EnsureToastStyles();
            // A little above the vertical center of the screen. Shadow
            // copy offset by 2 px to keep the text legible.
            float baseY = Screen.height * 0.42f;
            Rect r = new Rect(0, baseY, Screen.width, 70);
            GUI.Label(new Rect(2, baseY + 2, Screen.width, 70), t, _toastShadowStyle);
            GUI.Label(r, t, _toastStyle);
        }

        /// <summary>
        /// Built lazily because GUI.skin may only be used inside OnGUI. The shadow style copies the
        /// main style and changes only the color, to translucent black.
        /// </summary>
        private void EnsureToastStyles()
        {
            if (_toastStyle != null) return;
            _toastStyle = new GUIStyle(GUI.skin.label);
            _toastStyle.fontSize = 32;
            _toastStyle.normal.textColor = new Color(1f, 1f, 1f, 1f);
            _toastStyle.alignment = TextAnchor.MiddleCenter;
            _toastStyle.fontStyle = FontStyle.Bold;
            _toastShadowStyle = new GUIStyle(_toastStyle);
            _toastShadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
        }

        /// <summary>
        /// A new call replaces any toast on screen and restarts its timer; with the default 1.2s, a
        /// toast raised at Time.time 10 shows until 11.2.
        /// </summary>
        private void ShowToast(string text, float seconds = 1.2f)
        {
            _toastText = text;
            _toastUntil = Time.time + seconds;
        }
    }
}
