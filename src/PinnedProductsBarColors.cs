/*
 * Paints the fill bar of each pinned product row by how full that product's storage is, leaving
 * all counts untouched. CaptureHud stores the latest HUD and, once, resolves by reflection the
 * rows field and the stored and capacity getters; Tick does nothing until all three are found.
 * Each Tick reads the rows, finds each row's bar (cached per row), computes a fill percentage and
 * sets the bar's background. When the option is switched off, one more Tick repaints bars with the
 * first vanilla color seen, after which Tick returns at once until the option comes back.
 */
using Mafi;
using Mafi.Collections;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.Ui.Hud;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;

namespace TweaksPP {
    /// <summary>
    /// Visual readability layer for the product bars: paints each bar by fill
    /// level instead of the vanilla color. Low is warning (red/orange), then
    /// yellow, and high is green. It does not change any count or calculation,
    /// only the visual reading.
    /// </summary>
    public static class PinnedProductsBarColors {
        /// <summary>
        /// Four bands chosen in Tick: at most 20% uses s_red, at most 40% s_orange, at most 60%
        /// s_yellow, and anything above that s_green.
        /// </summary>
        private static readonly Color s_red    = new Color32(0xCD, 0x3C, 0x32, 0xFF);
        private static readonly Color s_orange = new Color32(0xE8, 0x8C, 0x23, 0xFF);
        private static readonly Color s_yellow = new Color32(0xE9, 0xCD, 0x37, 0xFF);
        private static readonly Color s_green  = new Color32(0x5F, 0xC3, 0x4B, 0xFF);

        private static object s_hud;
        /// <summary>
        /// Set only when the rows field and both getters were all found; after that the reflection
        /// lookup is not repeated.
        /// </summary>
        private static bool s_reflectionReady;
        private static FieldInfo s_rowsField;
        private static MethodInfo s_getStoredMethod;
        private static MethodInfo s_getCapacityMethod;
        /// <summary>
        /// Option state at the end of the last completed Tick, so that turning the option off still
        /// gets one restoring pass.
        /// </summary>
        private static bool s_wasEnabled;
        private static readonly Dictionary<object, VisualElement> s_barCache = new Dictionary<object, VisualElement>();
        /// <summary>
        /// The vanilla color is taken once, from the first bar found, before Tick repaints it.
        /// </summary>
        private static bool s_vanillaCaptured;
        private static Color s_vanillaColor;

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
                // The getters may be declared on the base row type rather than the row type
                // itself, so a miss falls back to BaseType.
                if (s_getStoredMethod == null && rowType.BaseType != null)
                    s_getStoredMethod = rowType.BaseType.GetMethod("GetStoredQuantity", flags);
                if (s_getCapacityMethod == null && rowType.BaseType != null)
                    s_getCapacityMethod = rowType.BaseType.GetMethod("GetStorageCapacity", flags);
                s_reflectionReady = s_rowsField != null && s_getStoredMethod != null && s_getCapacityMethod != null;
            } catch (Exception) { }
        }

        public static void Tick() {
            bool enabled = TweaksPPManager.PinnedBarColorsEnabled;
            // Returns early only when the option is off and was already off, so the switch to off
            // still runs one pass.
            if (!enabled && !s_wasEnabled) return;

            var hud = s_hud;
            if (hud == null || !s_reflectionReady) return;

            try {
                var rows = s_rowsField.GetValue(hud) as Lyst<PinnedProductsHud.PinnedProductRow>;
                if (rows == null) return;
                foreach (var row in rows) {
                    var bar = GetBar(row);
                    if (bar == null) continue;
                    if (!enabled) {
                        // Restore the vanilla color
                        if (s_vanillaCaptured) ApplyColor(bar, s_vanillaColor);
                        continue;
                    }
                    // Example: 150 stored of 1000 capacity gives 15% and s_red; 450 of 1000 gives
                    // 45% and s_yellow.
                    double percent = GetFillPercent(row);
                    Color c;
                    if (percent <= 20) c = s_red;
                    else if (percent <= 40) c = s_orange;
                    else if (percent <= 60) c = s_yellow;
                    else c = s_green;
                    ApplyColor(bar, c);
                }
                // Drop stale bar cache entries
                if (s_barCache.Count > rows.Count * 2) s_barCache.Clear();
                s_wasEnabled = enabled;
            } catch (Exception) { }
        }

        private static void ApplyColor(VisualElement bar, Color c) {
            var sc = bar.style.backgroundColor;
            // Skips the write when the inline color already equals the target, so unchanged bars
            // are not restyled every Tick.
            if (sc.keyword == StyleKeyword.Undefined && sc.value == c) return;
            bar.style.backgroundColor = c;
        }

        /// <summary>
        /// Result stays within 0 to 100: zero or negative capacity and any reflection failure give
        /// 0, which falls in the lowest band; stored at or above capacity gives exactly 100.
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

        private static VisualElement GetBar(UiComponent row) {
            // A cached bar is reused only while it is still attached to a panel; a detached one is
            // searched again and replaces the entry.
            if (s_barCache.TryGetValue(row, out var cached) && cached != null && cached.panel != null)
                return cached;
            var bar = FindBar(row.RootElement, 0);
            if (bar != null) {
                if (!s_vanillaCaptured) {
                    var sc = bar.style.backgroundColor;
                    // Only an explicit inline color with alpha above zero is recorded, so a bar
                    // without its own style cannot set a transparent restore color.
                    if (sc.keyword == StyleKeyword.Undefined && sc.value.a > 0f) {
                        s_vanillaColor = sc.value;
                        s_vanillaCaptured = true;
                    }
                }
                s_barCache[row] = bar;
            }
            return bar;
        }

        /// <summary>
        /// Depth-first search over at most nine levels (depth 0 to 8) for the first element with an
        /// inline height of 4 pixels that has children; that element's first child is the bar.
        /// </summary>
        private static VisualElement FindBar(VisualElement node, int depth) {
            if (node == null || depth > 8) return null;
            var h = node.style.height;
            if (h.keyword == StyleKeyword.Undefined && h.value.unit == LengthUnit.Pixel
                && Math.Abs(h.value.value - 4f) < 0.01f && node.childCount > 0)
                return node[0];
            for (int i = 0; i < node.childCount; i++) {
                var found = FindBar(node[i], depth + 1);
                if (found != null) return found;
            }
            return null;
        }
    }
}
