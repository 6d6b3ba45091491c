/*
 * Stops the shipyard from exporting cargo that holds a preload reservation. It postfixes
 * `GetOutputPriority` on the shipyard's nested cargo priority provider and turns the result into
 * Ignore for any buffer with a positive reserved target. The nested type and method are found by
 * name through reflection, and if either is missing nothing is patched.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Entities.Static;
using Mafi.Core.Vehicles;

namespace TweaksPP;

public static class ShipyardCargoExportPatch
{
    /// <summary>
    /// Set only after `Patch` succeeds, so a failed or skipped attempt can be retried by a later
    /// `Apply` call, while a successful one is never repeated.
    /// </summary>
    private static bool s_applied;

    public static void Apply(Harmony harmony)
    {
        if (s_applied) return;
        try
        {
            Type providerType = typeof(Shipyard).GetNestedType("StoredCargoPriorityProvider", BindingFlags.Public | BindingFlags.NonPublic);
            if (providerType == null) return;
            MethodInfo method = providerType.GetMethod("GetOutputPriority", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (method == null) return;

            harmony.Patch(method, postfix: new HarmonyMethod(typeof(ShipyardCargoExportPatch), nameof(GetOutputPriorityPostfix)));
            s_applied = true;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Harmony runs this after the original method. The original result is kept unless
    /// `GetReservedFor` reports a target above zero.
    /// </summary>
    public static void GetOutputPriorityPostfix(OutputPriorityRequest request, ref BufferStrategy __result)
    {
        try
        {
            IProductBuffer buffer = request.Buffer;
            if (buffer == null) return;

            if (ShipyardPreloadManager.GetReservedFor(buffer) > 0)
            {
                __result = BufferStrategy.Ignore;
                return;
            }
        }
        catch (Exception)
        {
        }
    }
}
