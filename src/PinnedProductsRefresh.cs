/*
 * Keeps the game's per-product available storage figures matched to what the asset transaction
 * manager's provider buffers hold, and makes pinned HUD rows show each product's total stored
 * quantity. SetDependencies stores both managers and resolves private members by reflection, Apply
 * installs the row postfix, and Tick is then called repeatedly. Tick runs one full pass per
 * SetDependencies call: it zeroes every available count, adds back the live buffer totals, then
 * feeds StoredQuantityTotal into the stats. An exception during that pass leaves the one-shot flag
 * unset, so the next Tick repeats the whole pass from the start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Core;
using Mafi.Core.Economy;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.Stats;
using Mafi.Unity.Ui.Hud;

namespace TweaksPP
{
    public static class PinnedProductsRefresh
    {
        /// <summary>
        /// Set by SetDependencies and null until then; the postfix and Tick both return early while
        /// these are missing.
        /// </summary>
        private static IProductsManager? s_productsManager;
        private static IAssetTransactionManager? s_assetMgr;
        /// <summary>
        /// Read in Reconcile as an enumerable of provider objects held by the asset manager.
        /// </summary>
        private static FieldInfo? s_providerBuffersField;
        /// <summary>
        /// Field of the nested GlobalBuffer type that holds each provider's buffer; Tick does
        /// nothing while it is null.
        /// </summary>
        private static FieldInfo? s_globalBufferBufferField;
        /// <summary>
        /// Optional: when null, Reconcile counts every buffer without checking whether it was
        /// destroyed.
        /// </summary>
        private static PropertyInfo? s_isDestroyedProp;

        /// <summary>
        /// Set only after a complete pass; SetDependencies clears it so each new pair of managers
        /// gets its own pass.
        /// </summary>
        private static bool s_didOneShot;

        public static void SetDependencies(
            IProductsManager productsManager,
            IAssetTransactionManager assetMgr)
        {
            s_productsManager = productsManager;
            s_assetMgr = assetMgr;
            s_didOneShot = false;

            try
            {
                // Members are looked up on the runtime type of the manager that was passed in, not
                // on the interface.
                Type assetType = assetMgr.GetType();
                s_providerBuffersField = assetType.GetField(
                    "m_providerBuffers",
                    BindingFlags.NonPublic | BindingFlags.Instance);

                // If GlobalBuffer is not found, its Buffer field is never resolved and Tick
                // returns before touching any stats.
                Type? globalBufferType = assetType.GetNestedType(
                    "GlobalBuffer", BindingFlags.NonPublic);
                if (globalBufferType != null)
                {
                    s_globalBufferBufferField = globalBufferType.GetField(
                        "Buffer",
                        BindingFlags.Public | BindingFlags.Instance);
                }

                s_isDestroyedProp = typeof(ProductBuffer).GetProperty(
                    "IsDestroyed",
                    BindingFlags.Public | BindingFlags.Instance);
            }
            catch (Exception)
            {
                // Reflection setup failed; Tick() will find nothing to
                // reconcile and this feature degrades silently.
            }
        }

        // Postfixes PinnedProductsHud.PinnedProductRow.GetStoredQuantity
        // so the row shows the quantity tracked by ProductStats.
        public static void Apply(Harmony harmony)
        {
            try
            {
                // If the nested row type is not found, the method returns and nothing is patched.
                Type? rowType = typeof(PinnedProductsHud).GetNestedType(
                    "PinnedProductRow",
                    BindingFlags.NonPublic | BindingFlags.Public);
                if (rowType == null)
                {
                    return;
                }

                // Resolved even when GetStoredQuantity turns out to be missing; the postfix reads
                // each row's product through it.
                s_rowProductProp = rowType.GetProperty(
                    "Product", BindingFlags.Public | BindingFlags.Instance);
                if (s_rowProductProp == null && rowType.BaseType != null)
                {
                    // Product may be declared on the row's base type.
                    s_rowProductProp = rowType.BaseType.GetProperty(
                        "Product", BindingFlags.Public | BindingFlags.Instance);
                }

                MethodInfo? getStoredQuantity = rowType.GetMethod(
                    "GetStoredQuantity",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (getStoredQuantity != null)
                {
                    harmony.Patch(
                        getStoredQuantity,
                        postfix: new HarmonyMethod(
                            typeof(PinnedProductsRefresh), nameof(GetStoredQuantityPostfix)));
                }
            }
            catch (Exception)
            {
                // Harmony itself failed; nothing to patch, feature is
                // simply a no-op this run.
            }
        }

        /// <summary>
        /// Filled by Apply; while it is null the postfix leaves every row's value unchanged.
        /// </summary>
        private static PropertyInfo? s_rowProductProp;

        // Postfix for PinnedProductRow.GetStoredQuantity(). Looks up the
        // ProductStats for this row's product and returns its total
        // stored quantity instead of the row's own value.
        public static void GetStoredQuantityPostfix(object __instance, ref QuantityLarge __result)
        {
            try
            {
                // Before SetDependencies has run, rows keep the game's own quantity.
                if (s_productsManager == null) { return; }
                if (s_rowProductProp == null) { return; }

                // A row whose Product value is not a ProductProto keeps the original result.
                if (!(s_rowProductProp.GetValue(__instance) is ProductProto product))
                {
                    return;
                }

                ProductStats? stats = s_productsManager.GetStatsFor(product);
                if (stats == null) { return; }

                __result = stats.StoredQuantityTotal;
            }
            catch (Exception)
            {
                // ignore -- leave the game's own value in place
            }
        }

        /// <summary>
        /// Called repeatedly. The guards make it a no-op until every dependency is in place, and
        /// again once a pass has succeeded.
        /// </summary>
        public static void Tick()
        {
            if (s_didOneShot)
            {
                return;
            }
            if (s_productsManager == null || s_assetMgr == null)
            {
                return;
            }
            if (s_globalBufferBufferField == null)
            {
                return;
            }
            if (s_providerBuffersField == null)
            {
                return;
            }

            try
            {
                // Clearing first means Reconcile's delta for each product equals the whole live
                // buffer total rather than a correction to a stale value.
                HardClearAvailable();
                Reconcile(s_providerBuffersField.GetValue(s_assetMgr));
                NudgeStatsCurrentValue();
                // Reached only when all three steps return normally.
                s_didOneShot = true;
            }
            catch (Exception)
            {
                // best-effort: try again next tick
            }
        }

        // Feeds the current total into the stored quantity stats so the
        // HUD picks up the reconciled value.
        private static void NudgeStatsCurrentValue()
        {
            // A stats object whose StoredQuantityTotalStats is not an ItemMaxStats<QuantityLarge>
            // throws on the cast and is skipped by the catch, so the remaining products are still
            // processed.
            foreach (ProductStats stats in s_productsManager!.ProductStats)
            {
                if (stats?.Product == null) { continue; }
                if (stats.StoredQuantityTotalStats == null) { continue; }
                try
                {
                    ((ItemMaxStats<QuantityLarge>)stats.StoredQuantityTotalStats).Add(stats.StoredQuantityTotal);
                }
                catch
                {
                    // ignore -- the stats are left as they are
                }
            }
        }

        /// <summary>
        /// Drives each product's available count toward zero by subtracting it. The change is
        /// passed as an int, so large counts are clamped: with 3,000,000,000 available the change
        /// is -2,147,483,647, which leaves 852,516,353 for Reconcile to correct.
        /// </summary>
        private static void HardClearAvailable()
        {
            foreach (ProductStats stats in s_productsManager!.ProductStats)
            {
                if (stats?.Product == null) { continue; }
                long storedAvailable = stats.StoredAvailableQuantity.Value;
                // Products already at zero need no change.
                if (storedAvailable == 0L) { continue; }
                int safe = storedAvailable > int.MaxValue ? int.MaxValue
                         : storedAvailable < int.MinValue ? int.MinValue
                         : (int)storedAvailable;
                stats.StoredAvailableQuantityChange(new Quantity(-safe), false);
            }
        }

        /// <summary>
        /// Sums positive buffer quantities per product across all live providers, then shifts each
        /// product's available figure by expected minus actual. A product with no live buffer has
        /// an expected value of 0, so any remaining count is removed. For example, iron buffers
        /// holding 40 and 60 against a stat of 0 give a delta of +100.
        /// </summary>
        private static void Reconcile(object listObj)
        {
            // A null or non-enumerable value leaves all stats unchanged.
            if (!(listObj is IEnumerable list))
            {
                return;
            }

            var reachable = new Dictionary<ProductProto, long>();
            foreach (object provider in list)
            {
                if (provider == null) { continue; }
                // Providers whose buffer field does not hold an IProductBufferReadOnly are
                // skipped.
                var gbObj = s_globalBufferBufferField!.GetValue(provider);
                if (!(gbObj is IProductBufferReadOnly buf))
                {
                    continue;
                }

                if (s_isDestroyedProp != null)
                {
                    try
                    {
                        object? v = s_isDestroyedProp.GetValue(buf);
                        // A null or non-bool result counts as not destroyed.
                        bool destroyed = v is bool b && b;
                        if (destroyed)
                        {
                            continue;
                        }
                    }
                    catch
                    {
                        // continue scanning even if the liveness check bugs out
                    }
                }

                ProductProto product = buf.Product;
                if (product == null) { continue; }
                Quantity qty = buf.Quantity;
                // Zero or negative quantities are ignored, so they neither add to nor reduce the
                // total.
                if (!qty.IsPositive) { continue; }

                // For a product's first buffer, TryGetValue leaves cur at 0.
                reachable.TryGetValue(product, out long cur);
                reachable[product] = cur + qty.Value;
            }

            foreach (ProductStats stats in s_productsManager!.ProductStats)
            {
                ProductProto product = stats.Product;
                if (product == null) { continue; }

                long expected = reachable.TryGetValue(product, out long v) ? v : 0L;
                long actual = stats.StoredAvailableQuantity.Value;

                long delta = expected - actual;
                if (delta != 0L)
                {
                    // As in HardClearAvailable, a delta beyond int range is clamped, so one pass
                    // can leave a remaining gap.
                    int safe = delta > int.MaxValue ? int.MaxValue
                             : delta < int.MinValue ? int.MinValue
                             : (int)delta;
                    stats.StoredAvailableQuantityChange(new Quantity(safe), false);
                }
            }
        }
    }
}
