/*
 * Adds a "Pre load" button to the shipyard inspector's top-right header. It does this by
 * postfixing the inspector's first public instance constructor. The button opens the upgrade
 * manager's preload tab and is shown only while the inspected entity is the primary shipyard.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi.Localization;
using Mafi.Unity.Ui.Inspectors;
using Mafi.Unity.UiToolkit.Component;

namespace TweaksPP;

public static class ShipyardPreloadInspectorPatch
{
    public static void ApplyPatches(Harmony harmony)
    {
        try
        {
            // If there are no public constructors, indexing element 0 throws and the catch leaves
            // the inspector unpatched.
            ConstructorInfo ctor = typeof(ShipyardInspector).GetConstructors(BindingFlags.Public | BindingFlags.Instance)[0];
            harmony.Patch(ctor, postfix: new HarmonyMethod(typeof(ShipyardPreloadInspectorPatch), nameof(CtorPostfix)));
        }
        catch (Exception)
        {
        }
    }

    private static void CtorPostfix(ShipyardInspector __instance)
    {
        try {
            ShipyardInspector inspector = __instance;
            Mafi.Unity.UiToolkit.Library.ButtonText preLoad = new(
                Mafi.Unity.UiToolkit.Library.Button.General,
                Loc("Pre load"),
                () => TweaksPPManager.Instance?.OpenUpgradeManagerPreloadTab());
            preLoad.CompactForInspectorHeader();
            preLoad.Tooltip(Loc("Opens the Tweaks++ Upgrade Manager on the Pre Load Shipyard tab, where you can load products into the ship's cargo hold ahead of time."));
            // The button starts hidden. `ObserveVisible` then re-evaluates the predicate, and it
            // stays hidden while `Entity` is null.
            preLoad.Visible(false);
            preLoad.ObserveVisible(inspector.TopRightButtons, () => inspector.Entity != null && inspector.Entity.IsPrimary());
            inspector.TopRightButtons.Add(preLoad);
        } catch (Exception) {
        }
    }

    private static LocStrFormatted Loc(string text) {
        string translated = ModTranslation.Get(text);
        // The key is "TPP_SPI_" plus the hex hash of the translated text, so identical texts share
        // one key.
        return LocalizationManager.CreateAlreadyLocalizedStr("TPP_SPI_" + translated.GetHashCode().ToString("X"), translated).AsFormatted;
    }
}
