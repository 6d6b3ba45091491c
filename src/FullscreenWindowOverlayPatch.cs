/*
 * Hides the HUD overlay while any of a fixed set of fullscreen Mafi windows is open and shows it
 * again when the last one closes. Postfixes on the Window Open overloads, Close and CloseNoFade
 * update a shared set of open target windows, and only the transitions from empty to one window
 * and from one window to empty call HudDragManipulator.SetOverlayVisible. AnyTargetWindowOpen
 * reports whether the set is currently non-empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mafi.Unity.UiToolkit.Library;

namespace TweaksPP
{
    /// <summary>
    /// Прячет оверлей HUD, пока открыта хотя бы одна из фуллскрин-вьюх Mafi
    /// (карта мира, исследования, космическая программа), и снова показывает
    /// его, когда закрыта последняя.
    /// </summary>
    public static class FullscreenWindowOverlayPatch
    {
        /// <summary>
        /// A set, so opening an instance that is already tracked is not counted twice, and closing
        /// an instance that was never recorded does nothing.
        /// </summary>
        private static readonly HashSet<Window> s_openWindows = new HashSet<Window>();

        public static bool AnyTargetWindowOpen => s_openWindows.Count > 0;

        public static void Apply(Harmony harmony)
        {
            try
            {
                var windowType = typeof(Window);
                var closeMethod = windowType.GetMethod("Close", BindingFlags.Public | BindingFlags.Instance);
                var closeNoFadeMethod = windowType.GetMethod("CloseNoFade", BindingFlags.Public | BindingFlags.Instance);

                // Every public Open overload with at least one parameter gets the same postfix;
                // parameterless overloads are not patched.
                foreach (var m in windowType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(mi => mi.Name == "Open" && mi.GetParameters().Length >= 1))
                {
                    harmony.Patch(m, postfix: new HarmonyMethod(typeof(FullscreenWindowOverlayPatch), nameof(OpenPostfix)));
                }

                if (closeMethod != null)
                {
                    harmony.Patch(closeMethod, postfix: new HarmonyMethod(typeof(FullscreenWindowOverlayPatch), nameof(ClosePostfix)));
                }

                if (closeNoFadeMethod != null)
                {
                    harmony.Patch(closeNoFadeMethod, postfix: new HarmonyMethod(typeof(FullscreenWindowOverlayPatch), nameof(ClosePostfix)));
                }
            }
            catch (Exception)
            {
            }
        }

        public static void OpenPostfix(Window __instance)
        {
            try
            {
                if (!IsTargetWindow(__instance))
                {
                    return;
                }

                // A repeated Open on a tracked window returns here, so the overlay is not touched
                // again.
                if (!s_openWindows.Add(__instance))
                {
                    return;
                }

                // тумблер «оставить HUD видимым» — ничего не прячем
                if (TweaksPPManager.ShowHudOnFullscreenViewsEnabled)
                {
                    // The window stays recorded, so AnyTargetWindowOpen remains accurate and
                    // closing the last window still calls SetOverlayVisible(true).
                    return;
                }

                // Only the first open window hides the overlay: opening the map gives a count of 1
                // and hides it, then opening research makes the count 2 with no further call.
                if (s_openWindows.Count == 1)
                {
                    HudDragManipulator.SetOverlayVisible(false);
                }
            }
            catch (Exception)
            {
            }
        }

        public static void ClosePostfix(Window __instance)
        {
            try
            {
                if (!IsTargetWindow(__instance))
                {
                    return;
                }

                if (!s_openWindows.Remove(__instance))
                {
                    return;
                }

                // Closing research while the map is still open leaves a count of 1, so the overlay
                // stays hidden.
                if (s_openWindows.Count == 0)
                {
                    HudDragManipulator.SetOverlayVisible(true);
                }
            }
            catch (Exception)
            {
            }
        }

        // карта мира, исследования и окна космической программы Mafi
        private static bool IsTargetWindow(Window? w)
        {
            if (w == null)
            {
                return false;
            }

            string? typeName = w.GetType().FullName;
            if (typeName == null)
            {
                return false;
            }

            // The first two are exact full type names, while the prefix matches any type in the
            // SpaceProgram namespace.
            return typeName == "Mafi.Unity.Ui.World.WorldMapWindow"
                || typeName == "Mafi.Unity.Ui.Research.ResearchWindow"
                || typeName.StartsWith("Mafi.Unity.Ui.SpaceProgram.", StringComparison.Ordinal);
        }
    }
}
