/*
 * Adds a bold battle score label and a value display, as one row, to the world map's ship status
 * panel once the panel's constructor has run. Apply looks up the nested panel type and attaches
 * CtorPostfix to its first public instance constructor. The postfix fills the value right away and
 * then keeps re-reading it on the panel's scheduler through ReadBattleScore. ReadBattleScore walks
 * the fleet manager by reflection and caches the members it finds in static fields that every
 * panel and every call share. Exceptions are swallowed throughout, so a failed read shows 0 and a
 * failed setup leaves the game running.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Core;
using Mafi.Localization;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;

namespace TweaksPP
{
    /// <summary>
    /// Shows the battle score of the player's pirate fleet on the world map's
    /// ship status panel.
    ///
    /// The panel is the ShipStatusPanel nested inside WorldMapWindow. Its
    /// constructor receives the fleet manager, whose properties are read by
    /// name at runtime.
    /// </summary>
    internal static class BattleScorePanelPatch
    {
        /// <summary>
        /// Passed with the panel's type name to TweaksReflection.GetTypeOrWarn.
        /// </summary>
        private const string FEATURE = "Tweaks++ Battle Score on world map";

        /// <summary>
        /// Lazily filled reflection caches, taken from the runtime types of the first objects read
        /// and then reused by all later reads across panels.
        /// </summary>
        private static PropertyInfo s_travelingFleetProp;
        private static PropertyInfo s_fleetEntityProp;
        private static PropertyInfo s_battleFleetProp;
        private static MethodInfo   s_getBattleScoreMethod;

        public static void Apply(Harmony harmony)
        {
            Type panelType = TweaksReflection.GetTypeOrWarn(
                "Mafi.Unity.Ui.World.WorldMapWindow+ShipStatusPanel, Mafi.Unity",
                FEATURE);
            // Type not found: nothing is patched and the panel stays as the game builds it.
            if (panelType == null) return;

            // Patch the first public instance constructor.
            ConstructorInfo[] ctors = panelType.GetConstructors(
                BindingFlags.Public | BindingFlags.Instance);
            if (ctors.Length == 0) return;

            try
            {
                // Harmony binds postfix parameters by name, so __instance receives the new panel
                // and fleetManager only gets a value if the constructor has a parameter with that
                // exact name.
                harmony.Patch(ctors[0],
                    postfix: new HarmonyMethod(typeof(BattleScorePanelPatch),
                        nameof(CtorPostfix)));
            }
            catch (Exception) { }
        }

        public static void CtorPostfix(object __instance, object fleetManager)
        {
            try
            {
                // The setting is checked only when a panel is built, so a panel made while it was
                // off never gets the row.
                if (!TweaksPPManager.BattleScoreOnMapEnabled) return;
                PanelWithHeader panel = __instance as PanelWithHeader;
                if (panel == null || fleetManager == null) return;

                Display scoreDisplay = new Display();

                // Label text is the game's localized battle score string with a colon appended.
                Label label = new Label(Tr.BattleScore.AppendColon()).FontBold();
                Row row = new Row(1.pt())
                    .Add(c => c.JustifyItemsCenter().FlexGrow(1f).Padding(2.pt()));
                row.Add(label);
                row.Add(scoreDisplay);

                panel.BodyAdd(row);

                // Filled once right away so the row is not empty before the first scheduled
                // refresh.
                scoreDisplay.Value(ReadBattleScore(fleetManager).ToString().AsLoc());

                // Repeats the same read on the panel's scheduler with an interval of 1000, so the
                // shown value follows the fleet for as long as the panel exists.
                panel.Schedule
                    .Execute(delegate {
                        scoreDisplay.Value(ReadBattleScore(fleetManager).ToString().AsLoc());
                    })
                    .Every(1000);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reads the battle score of the player's traveling pirate fleet via
        /// reflection, tolerating any value along the way being null:
        ///   fleetManager.TravelingFleet
        ///     .FleetEntity.GetBattleScore()   (used when above zero)
        ///     .BattleFleet.GetBattleScore()   (fallback)
        /// </summary>
        private static int ReadBattleScore(object fleetManager)
        {
            try
            {
                if (fleetManager == null) return 0;

                // While the property cannot be found the cache stays null, so the lookup is tried
                // again on the next call and the result is 0.
                if (s_travelingFleetProp == null)
                {
                    s_travelingFleetProp = fleetManager.GetType()
                        .GetProperty("TravelingFleet",
                                     BindingFlags.Instance
                                   | BindingFlags.Public
                                   | BindingFlags.NonPublic);
                    if (s_travelingFleetProp == null) return 0;
                }

                object traveling = s_travelingFleetProp.GetValue(fleetManager);
                if (traveling == null) return 0;

                // A missing FleetEntity leaves the cache null; the ?. below then yields null and
                // the read falls through to BattleFleet.
                if (s_fleetEntityProp == null)
                {
                    s_fleetEntityProp = traveling.GetType()
                        .GetProperty("FleetEntity",
                                     BindingFlags.Instance
                                   | BindingFlags.Public
                                   | BindingFlags.NonPublic);
                }

                object fleetEntity = s_fleetEntityProp?.GetValue(traveling);
                if (fleetEntity != null)
                {
                    if (s_getBattleScoreMethod == null)
                    {
                        s_getBattleScoreMethod = fleetEntity.GetType()
                            .GetMethod("GetBattleScore",
                                       BindingFlags.Instance
                                     | BindingFlags.Public
                                     | BindingFlags.NonPublic);
                    }
                    if (s_getBattleScoreMethod != null)
                    {
                        // Invoke returns the score boxed; a null result counts as 0, and a non-int
                        // result throws, which the catch turns into 0.
                        int score = (int)(s_getBattleScoreMethod.Invoke(
                            fleetEntity, null) ?? 0);
                        // Only a positive score wins. For example, an entity score of 0 with a
                        // battle fleet score of 120 returns 120 from the fallback.
                        if (score > 0) return score;
                    }
                }

                if (s_battleFleetProp == null)
                {
                    s_battleFleetProp = traveling.GetType()
                        .GetProperty("BattleFleet",
                                     BindingFlags.Instance
                                   | BindingFlags.Public
                                   | BindingFlags.NonPublic);
                }
                object battleFleet = s_battleFleetProp?.GetValue(traveling);
                if (battleFleet == null) return 0;

                // Unlike the other members, this lookup is not cached and runs against the battle
                // fleet's runtime type on every call.
                MethodInfo getScore = battleFleet.GetType()
                    .GetMethod("GetBattleScore",
                               BindingFlags.Instance
                             | BindingFlags.Public
                             | BindingFlags.NonPublic);
                // If the method is not found, 0 is returned.
                return (int)(getScore?.Invoke(battleFleet, null) ?? 0);
            }
            catch (Exception) { return 0; }
        }
    }
}
