using System;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Core.Products;
using Mafi.Core.Stats;

namespace TweaksPP
{
    /// <summary>
    /// Keeps each product's stored-total statistics (ProductStats.StoredQuantityTotalStats) at the
    /// product's current stored total.
    ///
    /// PinnedProductsRefresh changes the stored quantities
    /// without notifying the statistics and then feeds the total into them once; this postfix on
    /// ProductStats.StoredAvailableQuantityChange does the same after every change, adding the
    /// current total when the statistics' latest value differs from it. It has no setting.
    /// </summary>
    public static class StatisticsTotalsPatch
    {
        private const string FEATURE = "Tweaks++ statistics totals";

        public static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo change = TweaksReflection.GetMethodOrWarn(typeof(ProductStats),
                    "StoredAvailableQuantityChange", BindingFlags.Instance | BindingFlags.Public, FEATURE, null);
                if (change == null) return;

                harmony.Patch(change,
                    postfix: new HarmonyMethod(typeof(StatisticsTotalsPatch), nameof(QuantityChangePostfix)));
            }
            catch (Exception) { }
        }

        public static void QuantityChangePostfix(ProductStats __instance)
        {
            try
            {
                if (!(__instance?.StoredQuantityTotalStats is ItemMaxStats<QuantityLarge> stats)) return;
                QuantityLarge total = __instance.StoredQuantityTotal;
                if (stats.Current != total) stats.Add(total);
            }
            catch (Exception) { }
        }
    }
}
