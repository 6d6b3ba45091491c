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

        // Hysteresis gate: returns true only when `candidate` beats
        // `incumbent` by more than about 5% (at least 1).
        private static bool OutranksByMargin(long candidate, long incumbent, bool descending)
        {
            long margin = Math.Max((descending ? incumbent : candidate) / 20L, 1L);
            return descending ? candidate > incumbent + margin : candidate < incumbent - margin;
        }
    }
}
