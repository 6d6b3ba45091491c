using System;
using System.Reflection;
using HarmonyLib;
using Mafi.Core.Buildings.Mine;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;

namespace TweaksPP
{
    /// <summary>
    /// Adds an "Area colour" panel to the mine tower inspector: a "None" button plus one button
    /// per palette colour. Clicking one stores the index for the inspected tower
    /// (MiningTowerColorData.SetIndex, 0 = none) and re-colours its area at once
    /// (MineTowerAreaColorPatch.Refresh).
    ///
    /// ApplyPatches runs with the other patches and postfixes the
    /// inspector's constructor, the way the stacker and shipyard inspector patches do; the tower is
    /// read from the inspector's Entity when a button is clicked, since one inspector shows whichever
    /// tower is selected. The button names follow the palette's comments in
    /// MiningTowerLabelVanillaPatch.
    /// </summary>
    public static class MineTowerColorInspectorPatch
    {
        private const string FEATURE = "Tweaks++ mining tower area colours (inspector)";

        private static readonly string[] s_names =
            { "None", "Yellow", "Red", "Green", "White", "Orange", "Purple" };

        private static PropertyInfo? s_entityProp;
        private static MethodInfo? s_addPanelMethod;

        public static void ApplyPatches(Harmony harmony)
        {
            try
            {
                Type inspectorType = TweaksReflection.GetTypeOrWarn(
                    "Mafi.Unity.Ui.Inspectors.MineTowerInspector, Mafi.Unity", FEATURE);
                if (inspectorType == null) return;

                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                s_entityProp = TweaksReflection.GetPropertyOrWarn(inspectorType, "Entity", flags, FEATURE);
                s_addPanelMethod = TweaksReflection.GetMethodOrWarn(inspectorType, "AddPanelWithHeader",
                    flags, FEATURE, new[] { typeof(UiComponent[]) });
                if (s_entityProp == null || s_addPanelMethod == null) return;

                ConstructorInfo[] ctors = inspectorType.GetConstructors(BindingFlags.Public | BindingFlags.Instance);
                if (ctors.Length == 0) return;
                harmony.Patch(ctors[0],
                    postfix: new HarmonyMethod(typeof(MineTowerColorInspectorPatch), nameof(CtorPostfix)));
            }
            catch (Exception) { }
        }

        public static void CtorPostfix(object __instance)
        {
            try
            {
                Row row = new Row(4.px());
                row.AlignItemsCenter();
                int count = Math.Min(s_names.Length, MiningTowerLabelVanillaPatch.s_lineColors.Length);
                for (int i = 0; i < count; i++)
                {
                    int index = i;
                    row.Add(new ButtonText(Button.General, Loc(s_names[i]), () => Choose(__instance, index)));
                }

                ((PanelWithHeader)s_addPanelMethod!.Invoke(__instance, new object[] { new UiComponent[] { row } }))
                    .Title(Loc("Area colour"));
            }
            catch (Exception) { }
        }

        private static void Choose(object inspector, int index)
        {
            try
            {
                if (!(s_entityProp?.GetValue(inspector) is MineTower tower)) return;
                MiningTowerColorData.SetIndex(tower.Id.Value, index);
                MineTowerAreaColorPatch.Refresh(tower);
            }
            catch (Exception) { }
        }

        private static LocStrFormatted Loc(string text)
        {
            string t = ModTranslation.Get(text);
            return LocalizationManager.CreateAlreadyLocalizedStr(
                "TPP_MTC_" + t.GetHashCode().ToString("X"), t).AsFormatted;
        }
    }
}
