using System;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Core.Entities.Static;
using Mafi.Unity.Entities.Static;

namespace TweaksPP
{
    // Re-tints paused blueprints with the colour chosen in the planning
    // building colour setting, via a postfix on
    // InstancedChunkBasedLayoutEntitiesRenderer.GetBlueprintColor.
    public static class PlanningBlueprintColorPatch
    {
        // Index 0 is never applied: GetBlueprintColorPostfix only uses
        // indices from 1 up. Every entry uses alpha 128.
        private static readonly ColorRgba[] s_colors =
        {
            new ColorRgba(153, 153, 153, 128), // Granite
            new ColorRgba(255, 221, 40, 128),  // MineYellow
            new ColorRgba(255, 140, 30, 128),  // Orange
            new ColorRgba(235, 60, 60, 128),   // Red
            new ColorRgba(255, 120, 190, 128), // Pink
            new ColorRgba(170, 90, 230, 128),  // Violet
            new ColorRgba(70, 195, 80, 128),   // Green
            new ColorRgba(170, 230, 60, 128),  // Lime
            new ColorRgba(245, 245, 245, 128)  // White
        };

        public static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo? getBlueprintColor = typeof(InstancedChunkBasedLayoutEntitiesRenderer)
                    .GetMethod("GetBlueprintColor",
                        BindingFlags.Public | BindingFlags.Static);
                if (getBlueprintColor == null) { return; }

                harmony.Patch(getBlueprintColor,
                    postfix: new HarmonyMethod(
                        typeof(PlanningBlueprintColorPatch), nameof(GetBlueprintColorPostfix)));
            }
            catch (Exception)
            {
                // Harmony itself failed; nothing to patch, feature is
                // simply a no-op this run.
            }
        }

        public static void GetBlueprintColorPostfix(
            IStaticEntity entity, ref ColorRgba color, bool __result)
        {
            try
            {
                int index = TweaksPPManager.PlanningBuildingColorIndex;
                if (index <= 0 || index >= s_colors.Length) { return; }
                if (!__result) { return; }
                if (entity == null) { return; }

                var progress = entity.ConstructionProgress.ValueOrNull;
                if (progress == null || !progress.IsPaused) { return; }

                color = s_colors[index];
            }
            catch (Exception)
            {
                // leave the vanilla color in place
            }
        }
    }
}
