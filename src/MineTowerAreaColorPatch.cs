using System;
using System.Reflection;
using HarmonyLib;
using Mafi.Core.Buildings.Mine;
using Mafi.Unity.Mine;
using UnityEngine;

namespace TweaksPP
{
    /// <summary>
    /// Draws each mining tower's area in the colour the player picked for it
    /// (MiningTowerColorData keeps the index per tower per save; 0 = the game's own colour).
    ///
    /// Apply runs with the other patches and postfixes the tower areas
    /// renderer's per-tower colour (TowerAreasRenderer.GetAreaColor); ApplyAll runs after the
    /// per-save colours are loaded and re-colours every tower the renderer draws; Refresh re-colours
    /// one tower at once when the inspector's colour choice changes. The palette is the one the mod
    /// already has for mine-tower lines (MiningTowerLabelVanillaPatch), whose index 0 is the game's
    /// own colour, matching MiningTowerColorData's "0 = no colour".
    /// </summary>
    public static class MineTowerAreaColorPatch
    {
        private const string FEATURE = "Tweaks++ mining tower area colours";

        private static TowerAreasRenderer? s_renderer;

        public static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo getAreaColor = TweaksReflection.GetMethodOrWarn(
                    typeof(TowerAreasRenderer), "GetAreaColor",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    FEATURE, new[] { typeof(MineTower) });
                if (getAreaColor == null) return;

                harmony.Patch(getAreaColor,
                    postfix: new HarmonyMethod(typeof(MineTowerAreaColorPatch), nameof(GetAreaColorPostfix)));
            }
            catch (Exception) { }
        }

        /// <summary>Keeps the renderer and re-colours every tower it draws.</summary>
        public static void ApplyAll(TowerAreasRenderer renderer)
        {
            if (renderer == null) return;
            s_renderer = renderer;
            try
            {
                foreach (MineTower tower in renderer.Towers)
                    renderer.UpdateAreaColor(tower);
            }
            catch (Exception) { }
        }

        /// <summary>Re-colours one tower's area now (after its colour index changed).</summary>
        public static void Refresh(MineTower tower)
        {
            try
            {
                if (tower != null) s_renderer?.UpdateAreaColor(tower);
            }
            catch (Exception) { }
        }

        public static void GetAreaColorPostfix(MineTower tower, ref Color __result)
        {
            try
            {
                if (tower == null) return;
                int idx = MiningTowerColorData.GetIndex(tower.Id.Value);
                Color[] palette = MiningTowerLabelVanillaPatch.s_lineColors;
                if (idx <= 0 || idx >= palette.Length) return;
                __result = palette[idx];
            }
            catch (Exception)
            {
                // leave the game's colour in place
            }
        }
    }
}
