using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi.Core.Products;

namespace TweaksPP
{
    /// <summary>
    /// Swaps the two sides of a recipe's display, so the outputs are shown where the inputs were
    /// and the other way round.
    ///
    /// The prefix on
    /// RecipeDisplay.SetRecipe(inputs, outputs) reads the setting when a display is filled, so
    /// displays built after a change (or a reload) show it; it swaps the two sides it is handed.
    /// </summary>
    public static class RecipeDisplayPatch
    {
        private const string FEATURE = "Tweaks++ recipe display swap";

        public static void Apply(Harmony harmony)
        {
            try
            {
                Type displayType = TweaksReflection.GetTypeOrWarn(
                    "Mafi.Unity.Ui.Library.RecipeDisplay, Mafi.Unity", FEATURE);
                if (displayType == null) return;

                MethodInfo setRecipe = TweaksReflection.GetMethodOrWarn(displayType, "SetRecipe",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, FEATURE, null);
                if (setRecipe == null) return;

                harmony.Patch(setRecipe,
                    prefix: new HarmonyMethod(typeof(RecipeDisplayPatch), nameof(SetRecipePrefix)));
            }
            catch (Exception) { }
        }

        public static void SetRecipePrefix(
            ref IReadOnlyList<ProductProto> inputs, ref IReadOnlyList<ProductProto> outputs)
        {
            if (TweaksPPManager.RecipeDisplaySwapEnabled) (inputs, outputs) = (outputs, inputs);
        }
    }
}
