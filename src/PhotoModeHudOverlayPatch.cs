/*
 * Forwards each UiRoot.SetUiVisibility call to HudDragManipulator.SetOverlayVisible through a
 * Harmony postfix, so the drag overlay shows and hides together with the game UI. Apply must run
 * once to install it; if the method is not found or patching throws, nothing is patched.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi.Unity.UiToolkit;
using UnityEngine;

namespace TweaksPP
{
    /// <summary>
    /// Vanilla hook: keeps the HudDragManipulator overlay in step with the game UI visibility.
    /// UiRoot.SetUiVisibility is postfixed and its value is passed on to the overlay, so the
    /// overlay is hidden while the UI is hidden (e.g. photo mode) and shown again when it returns.
    /// </summary>
    public static class PhotoModeHudOverlayPatch
    {
        public static void Apply(Harmony harmony)
        {
            try
            {
                var target = typeof(UiRoot).GetMethod("SetUiVisibility", BindingFlags.Public | BindingFlags.Instance);
                if (target == null) return;
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(PhotoModeHudOverlayPatch), nameof(SetUiVisibility_Postfix)));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Harmony fills isVisible by name from the patched method's parameter of the same name.
        /// </summary>
        public static void SetUiVisibility_Postfix(bool isVisible)
        {
            try { HudDragManipulator.SetOverlayVisible(isVisible); }
            catch (Exception) { }
        }
    }
}
