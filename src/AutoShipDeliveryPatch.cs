using System;
using System.Reflection;
using HarmonyLib;
using Mafi.Core.World;
using Mafi.Core.World.Entities;

namespace TweaksPP
{
    /// <summary>
    /// Sends the player's ship on its own to a world map mine as soon as the mine has cargo
    /// waiting, without the player sending it.
    ///
    /// Apply postfixes WorldMapMine.ProduceCargo; the postfix finds the
    /// mine's location on the world map and asks the fleet manager to send the fleet there
    /// (TravelingFleetManager.TrySendFleetTo, which refuses while the fleet is already under way).
    /// The postfix reads the setting, so it takes effect at once, whichever save it was set in.
    /// </summary>
    public static class AutoShipDeliveryPatch
    {
        private const string FEATURE = "Tweaks++ auto ship delivery";

        private static WorldMapManager? s_worldMapManager;
        private static TravelingFleetManager? s_fleetManager;

        public static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo produceCargo = TweaksReflection.GetMethodOrWarn(typeof(WorldMapMine), "ProduceCargo",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, FEATURE, null);
                if (produceCargo == null) return;

                harmony.Patch(produceCargo,
                    postfix: new HarmonyMethod(typeof(AutoShipDeliveryPatch), nameof(ProduceCargoPostfix)));
            }
            catch (Exception) { }
        }

        public static void SetDependencies(WorldMapManager worldMapManager, TravelingFleetManager fleetManager)
        {
            s_worldMapManager = worldMapManager;
            s_fleetManager = fleetManager;
        }

        public static void ProduceCargoPostfix(WorldMapMine __instance)
        {
            try
            {
                if (!TweaksPPManager.AutoShipDeliveryEnabled) return;
                if (s_worldMapManager == null || s_fleetManager == null || __instance == null) return;
                if (__instance.CargoWaiting.Value <= 0) return;

                foreach (WorldMapLocation location in s_worldMapManager.Map.Locations)
                {
                    if (location.Entity.HasValue && ReferenceEquals(location.Entity.Value, __instance))
                    {
                        s_fleetManager.TrySendFleetTo(location);
                        return;
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
