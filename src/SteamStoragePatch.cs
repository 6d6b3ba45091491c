using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;

namespace TweaksPP
{
    /// <summary>
    /// Lets fluid storages hold steam (AllowSteamEnabled) and exhaust (AllowExhaustEnabled).
    ///
    /// Apply, run with
    /// the other patches, only resolves the storage proto's set of products it may hold
    /// (StorageProto.m_allowedProducts); PatchProducts, run once at load when either setting is
    /// on, adds the steam and/or exhaust products (found by their proto id) to that set on every
    /// fluid storage proto. Nothing is taken out again: turning a setting off applies after a reload.
    /// </summary>
    public static class SteamStoragePatch
    {
        private const string FEATURE = "Tweaks++ steam and exhaust storage";

        private static FieldInfo? s_allowedProductsField;

        public static void Apply(Harmony harmony)
        {
            s_allowedProductsField = TweaksReflection.GetFieldOrWarn(typeof(StorageProto),
                "m_allowedProducts", BindingFlags.Instance | BindingFlags.NonPublic, FEATURE);
        }

        public static void PatchProducts(ProtosDb protosDb)
        {
            if (protosDb == null || s_allowedProductsField == null) return;
            try
            {
                var extra = new List<ProductProto>();
                foreach (ProductProto product in protosDb.All<ProductProto>())
                {
                    string id = product.Id.Value ?? "";
                    if ((TweaksPPManager.AllowSteamEnabled && id.IndexOf("Steam", StringComparison.OrdinalIgnoreCase) >= 0)
                        || (TweaksPPManager.AllowExhaustEnabled && id.IndexOf("Exhaust", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        extra.Add(product);
                    }
                }
                if (extra.Count == 0) return;

                foreach (FluidStorageProto storage in protosDb.All<FluidStorageProto>())
                {
                    if (!(s_allowedProductsField.GetValue(storage) is ISet<ProductProto> allowed)) continue;
                    foreach (ProductProto product in extra) allowed.Add(product);
                }
            }
            catch (Exception) { }
        }
    }
}
