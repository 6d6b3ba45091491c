/*
 * Adds a Designations panel to the stacker tower inspector and shows the terrain designation
 * visuals while that window is open. ApplyPatches finds the inspector type by name through
 * reflection and hooks its constructors, OnActivated, OnDeactivated and RenderUpdate with Harmony
 * postfixes. The constructor postfix builds the toggle, which writes the shared
 * TweaksPPManager.StackerDesignationsEnabled flag. The activation and render postfixes set the
 * static ActiveStacker, and deactivation clears it. A persistent StackerDesignationOverlay,
 * created by Boot once the renderer resolves, reads both values every frame and switches the
 * renderer's activator on or off.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Core.Factory.Transports;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.Terrain.Designation;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using Mafi.Unity.Utils;
using UnityEngine;

namespace TweaksPP
{
    /// <summary>
    /// Dig/level/dump designations for stacker towers: a Designations toggle in the stacker
    /// window. While a stacker window is open and the toggle is on, the designation visuals are
    /// shown through the game's own terrain designations renderer.
    /// </summary>
    public class StackerDesignationOverlay : MonoBehaviour
    {
        /// <summary>
        /// Set by the inspector postfixes and cleared on deactivation. Non-null means a stacker
        /// window is open, which is the only condition besides the toggle for showing designations.
        /// </summary>
        public static StackerTower ActiveStacker;
        private static StackerDesignationOverlay s_instance;
        private static TerrainDesignationsRenderer s_renderer;

        private IActivator _activator;
        /// <summary>
        /// Holds the last value passed to the activator, so LateUpdate calls SetActive only when
        /// the wanted state changes, and OnDestroy knows whether anything needs turning off.
        /// </summary>
        private bool _lastShow;

        public static void Boot(DependencyResolver resolver)
        {
            try
            {
                // A failed resolve is swallowed, so a missing renderer just leaves the feature
                // off, and the null check below stops before any GameObject is made.
                TerrainDesignationsRenderer previous = s_renderer;
                try { s_renderer = resolver.Resolve<TerrainDesignationsRenderer>(); }
                catch (Exception) { }
                if (s_renderer == null) return;
                // A new renderer (another save loaded) gets its own activator on the next frame.
                if (s_instance != null && s_renderer != previous)
                {
                    s_instance._activator = null;
                    s_instance._lastShow = false;
                }

                // Only one overlay object is created however often Boot runs. DontDestroyOnLoad
                // keeps it, and its activator, across scene loads.
                if (s_instance == null)
                {
                    GameObject go = new GameObject("TweaksPP.StackerDesignations");
                    s_instance = go.AddComponent<StackerDesignationOverlay>();
                    UnityEngine.Object.DontDestroyOnLoad(go);
                }
            }
            catch (Exception) { }
        }

        private void EnsureActivator()
        {
            // Creates the activator lazily and tries again on every frame until creation succeeds.
            // Does nothing if Boot never resolved a renderer.
            if (_activator != null || s_renderer == null) return;
            try { _activator = s_renderer.CreateActivator(); }
            catch (Exception) { }
        }

        private void LateUpdate()
        {
            EnsureActivator();
            if (_activator == null) return;

            // Example: with the toggle on and a window opened, show is true while _lastShow is
            // still false, so SetActive(true) runs once. Later frames return at the comparison
            // until the window closes or the toggle changes.
            bool show = TweaksPPManager.StackerDesignationsEnabled && ActiveStacker != null;
            if (show == _lastShow) return;
            _lastShow = show;
            // _lastShow is updated before the call, so if SetActive throws, the call is not
            // repeated for that state.
            try { _activator.SetActive(show); }
            catch (Exception) { }
        }

        private void OnDestroy()
        {
            try
            {
                // Turns the visuals off only if this object had switched them on.
                if (_activator != null && _lastShow)
                    _activator.SetActive(false);
            }
            catch (Exception) { }
        }
    }

    public static class StackerDesignationsPatch
    {
        /// <summary>
        /// Maps each inspector instance to its toggle, so the panel is added once per instance and
        /// OnActivated can refresh the toggle from the saved setting.
        /// </summary>
        private static readonly Dictionary<object, Toggle> s_toggles = new Dictionary<object, Toggle>();
        private static Type s_inspectorType;
        private static PropertyInfo s_entityProp;
        private static MethodInfo s_addPanelMethod;

        private static bool s_applied;

        public static void ApplyPatches(Harmony harmony)
        {
            // The flag is set before any work, so a second call never patches twice and a failed
            // attempt is not retried.
            if (s_applied) return;
            s_applied = true;
            try
            {
                // Takes the first type with this simple name in the assembly that holds
                // PanelWithHeader.
                foreach (Type type in typeof(PanelWithHeader).Assembly.GetTypes())
                {
                    if (type.Name == "StackerTowerInspector")
                    {
                        s_inspectorType = type;
                        break;
                    }
                }
                if (s_inspectorType == null) return;

                const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                // Walks up the base types, since Entity may be declared on a base inspector class.
                for (Type t = s_inspectorType; t != null && s_entityProp == null; t = t.BaseType)
                    s_entityProp = t.GetProperty("Entity", flags);
                for (Type t = s_inspectorType; t != null && s_addPanelMethod == null; t = t.BaseType)
                {
                    // Accepts only the overload that takes a single UiComponent array, which
                    // matches the argument CtorPostfix passes through Invoke.
                    s_addPanelMethod = t.GetMethod("AddPanelWithHeader", flags, null,
                        new Type[] { typeof(UiComponent[]) }, null);
                }
                // Without both members the postfixes could neither read the stacker nor add the
                // panel, so nothing is patched.
                if (s_entityProp == null || s_addPanelMethod == null) return;

                // Each constructor is patched inside its own try, so one failing overload does not
                // stop the others.
                foreach (ConstructorInfo ctor in s_inspectorType.GetConstructors(flags))
                {
                    try
                    {
                        harmony.Patch(ctor,
                            postfix: new HarmonyMethod(typeof(StackerDesignationsPatch), nameof(CtorPostfix)));
                    }
                    catch (Exception) { }
                }
                TryPatchNoArg(harmony, "OnActivated", nameof(OnActivatedPostfix));
                TryPatchNoArg(harmony, "OnDeactivated", nameof(OnDeactivatedPostfix));
                TryPatchByName(harmony, "RenderUpdate", nameof(RenderUpdatePostfix));
            }
            catch (Exception) { }
        }

        private static void TryPatchNoArg(Harmony harmony, string method, string postfix)
        {
            try
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                for (Type t = s_inspectorType; t != null; t = t.BaseType)
                {
                    // Matches only a parameterless overload, searching from the inspector type
                    // upward, and patches the first one found.
                    MethodInfo m = t.GetMethod(method, flags, null, Type.EmptyTypes, null);
                    if (m != null)
                    {
                        harmony.Patch(m, postfix: new HarmonyMethod(typeof(StackerDesignationsPatch), postfix));
                        return;
                    }
                }
            }
            catch (Exception) { }
        }

        private static void TryPatchByName(Harmony harmony, string method, string postfix)
        {
            try
            {
                // DeclaredOnly makes each level list just its own methods, so the first
                // RenderUpdate at the nearest declaring level is patched, whatever its parameters.
                const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance
                    | BindingFlags.NonPublic | BindingFlags.Public;
                for (Type t = s_inspectorType; t != null; t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(flags))
                    {
                        if (m.Name == method)
                        {
                            harmony.Patch(m, postfix: new HarmonyMethod(typeof(StackerDesignationsPatch), postfix));
                            return;
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        public static void CtorPostfix(object __instance)
        {
            try
            {
                if (__instance == null) return;
                // Skips an instance that already has a toggle, so a constructor chaining to
                // another patched constructor does not add a second panel.
                if (s_toggles.ContainsKey(__instance)) return;

                Row row = new Row(6.px());
                row.AlignItemsCenter();
                Toggle toggle = new Toggle(true);
                // Starts from the saved setting. The change handler updates the shared flag, which
                // the overlay reads on its next LateUpdate, and then saves it.
                toggle.Value(TweaksPPManager.StackerDesignationsEnabled);
                toggle.OnValueChanged(delegate(bool v)
                {
                    TweaksPPManager.StackerDesignationsEnabled = v;
                    TweaksPPManager.Instance?.SaveToggles();
                });
                row.Add(toggle);
                Label label = new Label(Loc("Designations on/off"));
                label.Tooltip(Loc("Shows the dig, level and dump designations within this stacker tower's working area. Only the designations near this tower, not across the whole map."));
                row.Add(label);

                ((PanelWithHeader)s_addPanelMethod.Invoke(__instance, new object[] { new UiComponent[] { row } }))
                    .Title(Loc("Designations"));
                // The toggle is recorded only after the panel was added, so if Invoke throws the
                // instance stays unmarked.
                s_toggles[__instance] = toggle;
            }
            catch (Exception) { }
        }

        public static void OnActivatedPostfix(object __instance)
        {
            try
            {
                // A null or non-stacker entity yields null, which keeps the visuals off. The
                // toggle is refreshed because another window may have changed the setting since
                // this one was built.
                StackerDesignationOverlay.ActiveStacker = s_entityProp.GetValue(__instance) as StackerTower;
                if (s_toggles.TryGetValue(__instance, out Toggle toggle))
                    toggle.Value(TweaksPPManager.StackerDesignationsEnabled);
            }
            catch (Exception) { }
        }

        public static void RenderUpdatePostfix(object __instance)
        {
            // Re-reads the entity on every render update, so ActiveStacker follows a change of the
            // inspected stacker while the window stays open.
            try { StackerDesignationOverlay.ActiveStacker = s_entityProp.GetValue(__instance) as StackerTower; }
            catch (Exception) { }
        }

        public static void OnDeactivatedPostfix(object __instance)
        {
            // The visuals turn off on the overlay's next LateUpdate.
            try { StackerDesignationOverlay.ActiveStacker = null; }
            catch (Exception) { }
        }

        private static LocStrFormatted Loc(string text)
        {
            string t = ModTranslation.Get(text);
            // The key is the hex hash of the translated text, so identical texts share one key.
            return LocalizationManager.CreateAlreadyLocalizedStr(
                "TPP_SD_" + t.GetHashCode().ToString("X"), t).AsFormatted;
        }
    }
}
