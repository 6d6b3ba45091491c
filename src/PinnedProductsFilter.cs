/*
 * Hides pinned product rows so that only the emptiest products stay visible while the low-only
 * option is on. CaptureHud keeps the latest HUD and resolves, once, the rows field and the stored
 * and capacity getters; Tick does nothing until all three are found. Each Tick computes every
 * row's fill, sorts ascending, marks up to the limit of rows at or below 60% as visible, and sets
 * each row's display to match. Turning the option off runs one pass that shows every row again.
 */
using Mafi;
using Mafi.Unity.Ui.Hud;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.UIElements;

namespace TweaksPP {
    /// <summary>
    /// Optional visual filter (display: none only): shows only the lowest-filled
    /// products with fill &lt;= 60% (Red/Orange/Yellow), up to the configured limit,
    /// and hides the rest. HUD-side only; does not touch count or sort logic.
    /// </summary>
    public static class PinnedProductsFilter {
        /// <summary>
        /// Same boundary as the yellow band in PinnedProductsBarColors, so the rows shown are those
        /// not painted green.
        /// </summary>
        private const double GREEN_THRESHOLD = 60.0;

        /// <summary>
        /// Reused buffers, cleared at the start of each pass instead of allocated per Tick.
        /// </summary>
        private static readonly List<KeyValuePair<PinnedProductsHud.PinnedProductRow, double>> s_rowFills =
            new List<KeyValuePair<PinnedProductsHud.PinnedProductRow, double>>();

        private static readonly HashSet<PinnedProductsHud.PinnedProductRow> s_visible =
            new HashSet<PinnedProductsHud.PinnedProductRow>();

        private static object s_hud;
        private static bool s_reflectionReady;
        private static FieldInfo s_rowsField;
        private static MethodInfo s_getStoredMethod;
        private static MethodInfo s_getCapacityMethod;
        private static bool s_wasEnabled;

        public static void CaptureHud(object hud) {
            s_hud = hud;
            if (s_reflectionReady) return;
            try {
                var flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                s_rowsField = typeof(PinnedProductsHud).GetField("m_productRows",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                var rowType = typeof(PinnedProductsHud.PinnedProductRow);
                s_getStoredMethod = rowType.GetMethod("GetStoredQuantity", flags);
                s_getCapacityMethod = rowType.GetMethod("GetStorageCapacity", flags);
                if (s_getStoredMethod == null && rowType.BaseType != null) s_getStoredMethod = rowType.BaseType.GetMethod("GetStoredQuantity", flags);
                if (s_getCapacityMethod == null && rowType.BaseType != null) s_getCapacityMethod = rowType.BaseType.GetMethod("GetStorageCapacity", flags);
                s_reflectionReady = s_rowsField != null && s_getStoredMethod != null && s_getCapacityMethod != null;
            } catch (Exception) { }
        }

        public static void Tick() {
            bool enabled = TweaksPPManager.PinnedShowLowOnlyEnabled;
            if (!enabled && !s_wasEnabled) return;

            var hud = s_hud;
            if (hud == null || !s_reflectionReady) return;

            try {
                var rows = s_rowsField.GetValue(hud) as Mafi.Collections.Lyst<PinnedProductsHud.PinnedProductRow>;
                if (rows == null) return;

                // Disable: restore visibility and wipe the state
                if (!enabled) {
                    foreach (var row in rows) SetVisible(row, true);
                    // Clearing s_wasEnabled here makes later Ticks return at once until the option
                    // is turned on again.
                    s_wasEnabled = false;
                    return;
                }

                s_rowFills.Clear();
                foreach (var row in rows) {
                    s_rowFills.Add(new KeyValuePair<PinnedProductsHud.PinnedProductRow, double>(row, GetFillPercent(row)));
                }
                // Ascending by fill, so the emptiest rows are kept first; List.Sort is not stable,
                // so rows with equal fill may come in any order.
                s_rowFills.Sort((a, b) => a.Value.CompareTo(b.Value));

                // The configured limit is clamped to 10 to 35; for example 5 becomes 10 and 50
                // becomes 35.
                int limit = Math.Max(10, Math.Min(35, TweaksPPManager.PinnedLowOnlyLimit));
                s_visible.Clear();
                int kept = 0;
                foreach (var kv in s_rowFills) {
                    // Example: with limit 10 and fills 5, 30, 55 and 70, the first three rows are
                    // kept and the 70% row is hidden although the limit is not reached.
                    if (kv.Value <= GREEN_THRESHOLD && kept < limit) {
                        s_visible.Add(kv.Key);
                        kept++;
                    }
                }

                foreach (var row in rows) SetVisible(row, s_visible.Contains(row));
                s_wasEnabled = true;
            } catch (Exception) { }
        }

        /// <summary>
        /// Same computation as PinnedProductsBarColors.GetFillPercent: failures and zero capacity
        /// give 0, which sorts such rows first and keeps them visible.
        /// </summary>
        private static double GetFillPercent(object row) {
            try {
                var stored = (QuantityLarge)s_getStoredMethod.Invoke(row, null);
                var capacity = (QuantityLarge)s_getCapacityMethod.Invoke(row, null);
                if (capacity.Value <= 0L) return 0.0;
                if (stored.Value >= capacity.Value) return 100.0;
                return stored.Value * 100.0 / capacity.Value;
            } catch (Exception) {
                return 0.0;
            }
        }

        /// <summary>
        /// show clears the inline display to StyleKeyword.Null so the stylesheet applies; hide sets
        /// none. Both skip the write when already in that state.
        /// </summary>
        private static void SetVisible(Mafi.Unity.UiToolkit.Component.UiComponent row, bool show) {
            var ve = row.RootElement;
            if (ve == null) return;
            var cur = ve.style.display;
            if (show) {
                if (cur.keyword == StyleKeyword.Null) return;
                ve.style.display = StyleKeyword.Null;
            } else {
                if (cur.keyword == StyleKeyword.Undefined && cur.value == DisplayStyle.None) return;
                ve.style.display = DisplayStyle.None;
            }
        }
    }
}
