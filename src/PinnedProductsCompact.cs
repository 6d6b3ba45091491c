/*
 * Narrows pinned product and maintenance rows and hides their charts while the compact option is
 * on, and restores both when it is turned off. The product HUD comes from CaptureHud, the
 * maintenance HUD from a Harmony postfix on its RefreshStatistics that Apply installs. Each Tick
 * walks both row lists and sets every row's inline width and its chart's display. The vanilla
 * width is read from the first row clearly wider than the compact width, with 122 pixels used
 * until then.
 */
using HarmonyLib;
using Mafi.Unity.Ui.Hud;
using System;
using System.Reflection;
using UnityEngine.UIElements;

namespace TweaksPP {
    /// <summary>
    /// Compacts the pinned product and maintenance rows: hides each row's chart
    /// and narrows the row width.
    /// </summary>
    public static class PinnedProductsCompact {
        private static object s_productHud;
        private static object s_maintHud;
        /// <summary>
        /// Depends only on the product rows field; the maintenance rows and chart fields may still
        /// be null and are checked where they are used.
        /// </summary>
        private static bool s_reflectionReady;
        private static FieldInfo s_productRowsField;
        private static FieldInfo s_maintRowsField;
        private static FieldInfo s_chartField;
        /// <summary>
        /// Lets one Tick run after the option is switched off so rows get their width and chart
        /// back.
        /// </summary>
        private static bool s_wasEnabled;
        private static bool s_vanillaWidthCaptured;
        private const float COMPACT_WIDTH = 80f;
        /// <summary>
        /// Fallback restore width, used until a wider inline row width has been captured.
        /// </summary>
        private static float s_vanillaWidth = 122f;

        public static void Apply(Harmony harmony) {
            try {
                var refresh = typeof(MaintenanceHud)
                    .GetMethod("RefreshStatistics", BindingFlags.Instance | BindingFlags.Public);
                if (refresh != null) {
                    harmony.Patch(refresh, null, new HarmonyMethod(typeof(PinnedProductsCompact), nameof(MaintenanceRefreshPostfix)));
                }
            } catch (Exception) { }
        }

        /// <summary>
        /// Harmony postfix; the parameter name __instance makes Harmony pass the MaintenanceHud
        /// being refreshed.
        /// </summary>
        public static void MaintenanceRefreshPostfix(object __instance) {
            s_maintHud = __instance;
        }

        public static void CaptureHud(object hud) {
            s_productHud = hud;
            if (s_reflectionReady) return;
            try {
                s_productRowsField = typeof(PinnedProductsHud).GetField("m_productRows",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                s_maintRowsField = typeof(MaintenanceHud).GetField("m_rows",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                s_chartField = typeof(PinnedRowBase).GetField("m_chart",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                s_reflectionReady = s_productRowsField != null;
            } catch (Exception) { }
        }

        /// <summary>Keeps the rows' width and chart visibility in line with the option.</summary>
        public static void Tick() {
            bool enabled = TweaksPPManager.PinnedCompactEnabled;
            if (!enabled && !s_wasEnabled) return;
            if (!s_reflectionReady) return;

            try {
                var prodRows = s_productRowsField.GetValue(s_productHud) as Mafi.Collections.Lyst<PinnedProductsHud.PinnedProductRow>;
                if (prodRows != null) {
                    foreach (var row in prodRows)
                        ApplyToRow(row, enabled);
                }
                if (s_maintHud != null && s_maintRowsField != null) {
                    var maintRows = s_maintRowsField.GetValue(s_maintHud) as Mafi.Collections.Lyst<MaintenanceHud.PinnedMaintenanceRow>;
                    if (maintRows != null) {
                        foreach (var row in maintRows)
                            ApplyToRow(row, enabled);
                    }
                }
                s_wasEnabled = enabled;
            } catch (Exception) { }
        }

        private static void ApplyToRow(PinnedRowBase row, bool enabled) {
            if (row == null) return;
            var rootVe = row.RootElement;
            if (rootVe == null) return;

            // Captured once, from the first row with a pixel width above COMPACT_WIDTH + 4 (84),
            // so an already compacted row is not taken as the vanilla width.
            if (!s_vanillaWidthCaptured) {
                var w = rootVe.style.width;
                if (w.keyword == StyleKeyword.Undefined && w.value.unit == LengthUnit.Pixel && w.value.value > COMPACT_WIDTH + 4f) {
                    s_vanillaWidth = w.value.value;
                    s_vanillaWidthCaptured = true;
                }
            }

            ApplyWidth(rootVe, enabled ? COMPACT_WIDTH : s_vanillaWidth);
            ApplyChart(row, enabled);
        }

        /// <summary>
        /// hide true sets display to none; false clears the inline display with StyleKeyword.Null
        /// so the stylesheet value applies again. Both branches skip the write when the style
        /// already matches.
        /// </summary>
        private static void ApplyChart(PinnedRowBase row, bool hide) {
            if (s_chartField == null) return;
            var chart = s_chartField.GetValue(row) as Mafi.Unity.UiToolkit.Component.UiComponent;
            if (chart == null) return;
            var rootVe = chart.RootElement;
            if (rootVe == null) return;

            var display = rootVe.style.display;
            if (hide) {
                if (display.keyword == StyleKeyword.Undefined && display.value == DisplayStyle.None) return;
                rootVe.style.display = DisplayStyle.None;
            } else {
                if (display.keyword == StyleKeyword.Null) return;
                rootVe.style.display = StyleKeyword.Null;
            }
        }

        private static void ApplyWidth(VisualElement ve, float px) {
            var w = ve.style.width;
            // A width within half a pixel of the target counts as already applied, so Tick writes
            // nothing for unchanged rows.
            if (w.keyword == StyleKeyword.Undefined && w.value.unit == LengthUnit.Pixel
                && Math.Abs(w.value.value - px) < 0.5f)
                return;
            ve.style.width = px;
        }
    }
}
