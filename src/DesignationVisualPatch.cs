using System;
using System.Reflection;
using HarmonyLib;
using Mafi.Unity.Rendering.Instancing;
using Mafi.Unity.Terrain.Designation;

namespace TweaksPP
{
    /// <summary>
    /// Hides the rendering of terrain designations by skipping
    /// TerrainDesignationsRenderer.renderUpdate while the setting is off.
    /// </summary>
    public static class DesignationVisualPatch
    {
        public static void ApplyPatches(Harmony harmony)
        {
            // Patch TerrainDesignationsRenderer.renderUpdate to skip when disabled
            try
            {
                MethodInfo renderMethod = AccessTools.Method(
                    typeof(Mafi.Unity.Terrain.Designation.TerrainDesignationsRenderer),
                    "renderUpdate");
                if (renderMethod == null) return;

                HarmonyMethod prefix = new HarmonyMethod(
                    typeof(DesignationVisualPatch).GetMethod(
                        nameof(RenderPrefix),
                        BindingFlags.Static | BindingFlags.NonPublic));
                harmony.Patch(renderMethod, prefix);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Prefix that skips renderUpdate when DesignationsVisualEnabled is false.
        /// Returns false to skip the original method.
        /// </summary>
        private static bool RenderPrefix() =>
            TweaksPPManager.DesignationsVisualEnabled;
    }
}
