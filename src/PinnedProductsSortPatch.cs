using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Unity.Ui.Hud;

namespace TweaksPP
{
    // Captures the pinned products HUD and resolves, by reflection, the
    // members used to re-order its rows by stored quantity and capacity.
    public static class PinnedProductsSortPatch
    {
        private static object? s_hud;
        private static bool s_reflectionReady;

        private static FieldInfo? s_rowsField;       // PinnedProductsHud.m_productRows
        private static FieldInfo? s_columnField;     // PinnedProductsHud.m_productsColumn
        private static FieldInfo? s_childrenField;   // column's m_children
        private static FieldInfo? s_isReorderingField; // column's m_isReordering
        private static MethodInfo? s_clearMethod;    // column's Clear()
        private static MethodInfo? s_addMethod;      // column's Add(IEnumerable<>)
        private static MethodInfo? s_altBgMethod;    // PinnedProductsHud.alternateChildrenBackground()
        private static MethodInfo? s_getStoredMethod;   // PinnedProductRow.GetStoredQuantity()
        private static MethodInfo? s_getCapacityMethod; // PinnedProductRow.GetStorageCapacity()
        private static bool s_wasEnabled;

        public static void CaptureHud(object hud)
        {
            s_hud = hud;
            if (s_reflectionReady)
            {
                return;
            }

            try
            {
                var flags = BindingFlags.NonPublic | BindingFlags.Instance;
                Type hudType = typeof(PinnedProductsHud);
                s_rowsField = hudType.GetField("m_productRows", flags);
                s_columnField = hudType.GetField("m_productsColumn", flags);
                s_altBgMethod = hudType.GetMethod("alternateChildrenBackground", flags);

                Type rowType = typeof(PinnedProductsHud.PinnedProductRow);
                s_getStoredMethod = rowType.GetMethod("GetStoredQuantity",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                s_getCapacityMethod = rowType.GetMethod("GetStorageCapacity",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                Type? colType = s_columnField?.FieldType;
                if (colType != null)
                {
                    s_childrenField = colType.GetField("m_children", flags);
                    s_isReorderingField = colType.GetField("m_isReordering", flags);
                    s_clearMethod = colType.GetMethod("Clear",
                        BindingFlags.Public | BindingFlags.Instance, null,
                        Type.EmptyTypes, null);
                    // Match Add by its single IEnumerable<> parameter.
                    s_addMethod = colType.GetMethods(
                            BindingFlags.Public | BindingFlags.Instance)
                        .FirstOrDefault(m => m.Name == "Add"
                            && m.GetParameters().Length == 1
                            && m.GetParameters()[0].ParameterType.IsGenericType
                            && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition()
                               == typeof(IEnumerable<>));
                }

                s_reflectionReady = s_rowsField != null && s_columnField != null
                    && s_childrenField != null && s_isReorderingField != null
                    && s_clearMethod != null && s_addMethod != null
                    && s_altBgMethod != null && s_getStoredMethod != null
                    && s_getCapacityMethod != null;
            }
            catch (Exception)
            {
                // Reflection setup failed; s_reflectionReady stays false.
            }
        }

        // Called every second by TweaksPPTicker. With one of the four sort settings on, orders the
        // column's rows by stored quantity or by fill of storage, high to low or (the *LowHigh
        // settings) low to high; the first setting that is on decides. A row moves past another
        // only when OutranksByMargin says so, so near-equal rows do not swap back and forth. When
        // all four go off, the game's order (m_productRows) is put back once.
        public static void Tick()
        {
            bool byQuantity = TweaksPPManager.PinnedSortedEnabled || TweaksPPManager.PinnedSortedLowHighEnabled;
            bool enabled = byQuantity || TweaksPPManager.PinnedSortedByStorageEnabled
                || TweaksPPManager.PinnedSortedByStorageLowHighEnabled;
            if (!enabled && !s_wasEnabled) return;

            object? hud = s_hud;
            if (hud == null || !s_reflectionReady) return;

            try
            {
                object? column = s_columnField!.GetValue(hud);
                if (column == null) return;
                // The player is dragging a row: leave the column alone until the drop.
                if (s_isReorderingField!.GetValue(column) is bool reordering && reordering) return;
                var rows = s_rowsField!.GetValue(hud) as Mafi.Collections.Lyst<PinnedProductsHud.PinnedProductRow>;
                var children = s_childrenField!.GetValue(column) as Mafi.Collections.Lyst<Mafi.Unity.UiToolkit.Component.UiComponent>;
                if (rows == null || children == null) return;

                var order = new List<object>();
                if (!enabled)
                {
                    order.AddRange(rows);
                    s_wasEnabled = false;
                }
                else
                {
                    bool descending = byQuantity
                        ? TweaksPPManager.PinnedSortedEnabled
                        : TweaksPPManager.PinnedSortedByStorageEnabled;
                    var keys = new Dictionary<object, long>();
                    foreach (var child in children)
                    {
                        order.Add(child);
                        keys[child] = SortKey(child, byQuantity);
                    }
                    // Insertion sort that starts from the order on screen.
                    for (int i = 1; i < order.Count; i++)
                    {
                        object row = order[i];
                        int j = i;
                        while (j > 0 && OutranksByMargin(keys[row], keys[order[j - 1]], descending))
                        {
                            order[j] = order[j - 1];
                            j--;
                        }
                        order[j] = row;
                    }
                    s_wasEnabled = true;
                }

                if (order.SequenceEqual(children)) return;

                // Rebuild the column in the new order through its Add(IEnumerable<T>).
                Type itemType = s_addMethod!.GetParameters()[0].ParameterType.GetGenericArguments()[0];
                Array items = Array.CreateInstance(itemType, order.Count);
                for (int i = 0; i < order.Count; i++) items.SetValue(order[i], i);
                s_clearMethod!.Invoke(column, null);
                s_addMethod.Invoke(column, new object[] { items });
                s_altBgMethod!.Invoke(hud, null);
                if (TweaksPPManager.PinnedTwentyPerColumnEnabled)
                {
                    PinnedProductsPatch.ReapplyTwentyPerColumn(hud);
                }
            }
            catch (Exception)
            {
                // The column keeps its current order.
            }
        }

        // Stored quantity, or fill of storage in tenths of a percent (0 without capacity).
        private static long SortKey(object row, bool byQuantity)
        {
            long stored = ((QuantityLarge)s_getStoredMethod!.Invoke(row, null)!).Value;
            if (byQuantity) return stored;
            long capacity = ((QuantityLarge)s_getCapacityMethod!.Invoke(row, null)!).Value;
            return capacity <= 0L ? 0L : (long)(stored * 1000.0 / capacity);
        }

        // Hysteresis gate: returns true only when `candidate` beats
        // `incumbent` by more than about 5% (at least 1).
        private static bool OutranksByMargin(long candidate, long incumbent, bool descending)
        {
            long margin = Math.Max((descending ? incumbent : candidate) / 20L, 1L);
            return descending ? candidate > incumbent + margin : candidate < incumbent - margin;
        }
    }
}
