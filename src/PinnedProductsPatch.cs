/*
 * Replaces the pinned products HUD column layout through Harmony prefixes on its validateLayout
 * and onGeometryChanged methods, which Apply installs along with reflection lookups of the column
 * container's SetColumns, m_children and m_columns. Each prefix call records the HUD and passes it
 * to CaptureHud of the sort, bar color, compact and filter helpers. With the single column option
 * on, the column count is forced to one; otherwise with the per-column option on, the rows are
 * redistributed; in both cases the original method is skipped. ApplyNow reuses the last recorded
 * HUD when an option changes while the panel is open.
 */
using HarmonyLib;
using Mafi.Collections;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using Mafi.Unity.Ui.Hud;
using System;
using System.Reflection;

namespace TweaksPP {
    /// <summary>
    /// Overrides the PinnedProductsHud column layout. Depending on the active
    /// option it either forces a single column or distributes the rows so each
    /// column holds at most the configured number of rows. With both options
    /// off, the vanilla layout runs unchanged.
    /// </summary>
    public static class PinnedProductsPatch {
        private static FieldInfo s_productsColumnField;
        private static MethodInfo s_setColumnsMethod;
        private static FieldInfo s_childrenField;
        private static FieldInfo s_columnsField;
        private static MethodInfo s_altBgMethod;
        private static MethodInfo s_validateLayoutMethod;
        /// <summary>
        /// Last HUD seen by either prefix; ApplyNow does nothing until one of them has run.
        /// </summary>
        private static object s_lastInstance;
        /// <summary>
        /// Shared argument array for SetColumns(1), reused instead of allocated on each call.
        /// </summary>
        private static readonly object[] s_oneColumnArgs = new object[] { 1 };

        public static void Apply(Harmony harmony) {
            var hudType = typeof(PinnedProductsHud);
            if (hudType == null) return;

            s_validateLayoutMethod = hudType.GetMethod("validateLayout",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (s_validateLayoutMethod != null) {
                // A prefix returning false makes Harmony skip the original method, which is how
                // the vanilla layout is replaced.
                harmony.Patch(s_validateLayoutMethod, prefix: new HarmonyMethod(
                    typeof(PinnedProductsPatch), nameof(ValidateLayoutPrefix)));
            }

            var geomMethod = hudType.GetMethod("onGeometryChanged",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (geomMethod != null) {
                harmony.Patch(geomMethod, prefix: new HarmonyMethod(
                    typeof(PinnedProductsPatch), nameof(OnGeometryChangedPrefix)));
            }

            s_productsColumnField = hudType.GetField("m_productsColumn",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (s_productsColumnField != null) {
                // The members are looked up on the field's declared type, so SetColumns and the
                // column lists come from whatever type m_productsColumn is declared as.
                var reorderableType = s_productsColumnField.FieldType;
                s_setColumnsMethod = reorderableType.GetMethod("SetColumns",
                    BindingFlags.Instance | BindingFlags.Public);
                s_childrenField = reorderableType.GetField("m_children",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                s_columnsField = reorderableType.GetField("m_columns",
                    BindingFlags.Instance | BindingFlags.NonPublic);
            }

            // Optional: when missing, redistribution still runs but row backgrounds are not
            // re-alternated.
            s_altBgMethod = hudType.GetMethod("alternateChildrenBackground",
                BindingFlags.Instance | BindingFlags.NonPublic);
        }

        public static bool ValidateLayoutPrefix(object __instance) {
            s_lastInstance = __instance;
            PinnedProductsSortPatch.CaptureHud(__instance);
            PinnedProductsBarColors.CaptureHud(__instance);
            PinnedProductsCompact.CaptureHud(__instance);
            PinnedProductsFilter.CaptureHud(__instance);

            // Single column takes precedence when both options are on.
            if (TweaksPPManager.PinnedSingleColumnEnabled) {
                ForceOneColumn(__instance);
                return false; // Skip vanilla layout entirely
            }
            if (TweaksPPManager.PinnedTwentyPerColumnEnabled) {
                ApplyTwentyPerColumn(__instance);
                return false; // Adapt layout to limited visible rows
            }
            return true;
        }

        public static bool OnGeometryChangedPrefix(object __instance) {
            s_lastInstance = __instance;
            PinnedProductsSortPatch.CaptureHud(__instance);
            PinnedProductsBarColors.CaptureHud(__instance);
            PinnedProductsCompact.CaptureHud(__instance);
            PinnedProductsFilter.CaptureHud(__instance);

            if (TweaksPPManager.PinnedSingleColumnEnabled) {
                ForceOneColumn(__instance);
                return false;
            }
            if (TweaksPPManager.PinnedTwentyPerColumnEnabled) {
                ApplyTwentyPerColumn(__instance);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only sets the column count to one; rows are not moved here.
        /// </summary>
        private static void ForceOneColumn(object instance) {
            try {
                if (s_productsColumnField == null || s_setColumnsMethod == null) return;
                var reorderable = s_productsColumnField.GetValue(instance);
                if (reorderable == null) return;
                s_setColumnsMethod.Invoke(reorderable, s_oneColumnArgs);
            } catch (Exception) { }
        }

        /// <summary>
        /// Changes the number of columns so each contains at most the configured
        /// row limit.
        /// </summary>
        private static void ApplyTwentyPerColumn(object instance) {
            try {
                var reorderable = GetReorderable(instance);
                if (reorderable == null) return;
                DistributeTwentyPerColumn(instance, reorderable);
            } catch (Exception) { }
        }

        /// <summary>
        /// Re-applies the per-column distribution to the given HUD instance.
        /// </summary>
        public static void ReapplyTwentyPerColumn(object instance) {
            // Public counterpart with the same steps as ApplyTwentyPerColumn; exceptions are
            // swallowed in both.
            try {
                var reorderable = GetReorderable(instance);
                if (reorderable == null) return;
                DistributeTwentyPerColumn(instance, reorderable);
            } catch (Exception) { }
        }

        /// <summary>
        /// Reapplies the active mode using the last captured HUD instance.
        /// Used when a toggle changes while the panel is already open.
        /// </summary>
        public static void ApplyNow() {
            try {
                if (s_lastInstance == null) return;
                if (TweaksPPManager.PinnedSingleColumnEnabled) {
                    ForceOneColumn(s_lastInstance);
                    return;
                }
                if (TweaksPPManager.PinnedTwentyPerColumnEnabled) {
                    ApplyTwentyPerColumn(s_lastInstance);
                    return;
                }
                // Neither option is on: reset the column count and rerun validateLayout, which the
                // prefix now lets through to the vanilla body.
                RestoreVanillaLayout(s_lastInstance);
            } catch (Exception) { }
        }

        private static object GetReorderable(object instance) {
            if (instance == null || s_productsColumnField == null || s_setColumnsMethod == null) return null;
            // Redistribution also needs the children and columns fields, so any missing member
            // makes it a no-op.
            if (s_childrenField == null || s_columnsField == null) return null;
            return s_productsColumnField.GetValue(instance);
        }

        private static void DistributeTwentyPerColumn(object hud, object reorderable) {
            var children = s_childrenField.GetValue(reorderable) as Lyst<UiComponent>;
            if (children == null) return;
            int itemCount = children.Count;
            // Limit clamped to 10 to 35. Example: 47 rows with limit 20 gives (47 + 19) / 20 = 3
            // columns; the count is clamped to 1 to 4, so 0 rows still gives 1 column and 200 rows
            // with limit 20 gives 4.
            int perColumn = Math.Max(10, Math.Min(35, TweaksPPManager.PinnedPerColumnLimit));
            int columnCount = Math.Max(1, Math.Min(4, (itemCount + perColumn - 1) / perColumn));

            // m_columns is read only after SetColumns, so the loop fills the columns that exist
            // for the new count.
            s_setColumnsMethod.Invoke(reorderable, new object[] { columnCount });

            var columns = s_columnsField.GetValue(reorderable) as Lyst<Column>;
            if (columns == null || columns.Count == 0) return;

            // Rows fill columns in order, perColumn each: with limit 20, rows 0 to 19 go to column
            // 0 and rows 20 to 39 to column 1. When the count was capped at 4, every row past the
            // fourth block lands in the last column, which then holds more than the limit.
            for (int i = 0; i < itemCount; i++) {
                var child = children[i];
                if (child == null) continue;
                // Each row is detached from its current parent before being added, so it ends up
                // in exactly one column.
                child.RemoveFromHierarchy();
                int colIdx = Math.Min(i / perColumn, columns.Count - 1);
                columns[colIdx].Add(child);
            }

            // Runs after all rows are placed so the alternating backgrounds follow the new order.
            s_altBgMethod?.Invoke(hud, null);
        }

        /// <summary>
        /// Resets the column count and lets the vanilla layout run again when
        /// the options are turned off while the panel is still visible.
        /// </summary>
        private static void RestoreVanillaLayout(object instance) {
            if (s_productsColumnField == null || s_setColumnsMethod == null) return;
            var reorderable = s_productsColumnField.GetValue(instance);
            if (reorderable == null) return;

            // Resets to one column, then calls validateLayout directly; with both options off the
            // prefix returns true, so the vanilla method body runs.
            s_setColumnsMethod.Invoke(reorderable, s_oneColumnArgs);
            s_validateLayoutMethod?.Invoke(instance, null);
        }
    }
}
