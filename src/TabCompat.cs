/*
 * Adds a tab to a TabContainer across differing AddTab signatures by finding the overload at run
 * time and building its argument array. Init picks the first public AddTab whose first two
 * parameters take the title and the content, and records where any parameters named switchTo and
 * scroll sit. AddTab fills every slot with its declared default or the type's zero value,
 * overwrites the first two slots and any recorded flags, then invokes the method.
 */
using System;
using System.Reflection;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;

namespace TweaksPP {
    /// <summary>Calls TabContainer.AddTab by reflection, filling switchTo/scroll only where the signature has them.</summary>
    public static class TabCompat {
        private static MethodInfo s_addTab;
        /// <summary>
        /// A value of -1 means the chosen overload has no such parameter, so the caller's value for
        /// it is dropped.
        /// </summary>
        private static int s_switchToIndex = -1;
        private static int s_scrollIndex = -1;

        private static void Init() {
            // The lookup is cached once a match is found; until then each call searches again.
            if (s_addTab != null) {
                return;
            }
            foreach (MethodInfo m in typeof(TabContainer).GetMethods(BindingFlags.Public | BindingFlags.Instance)) {
                if (m.Name != "AddTab") {
                    continue;
                }
                ParameterInfo[] parms = m.GetParameters();
                if (parms.Length >= 2 && parms[0].ParameterType == typeof(LocStrFormatted)
                                      && parms[1].ParameterType == typeof(UiComponent)) {
                    s_addTab = m;
                    for (int i = 0; i < parms.Length; i++) {
                        if (parms[i].Name == "switchTo") { s_switchToIndex = i; }
                        else if (parms[i].Name == "scroll") { s_scrollIndex = i; }
                    }
                    return;
                }
            }
        }

        public static void AddTab(TabContainer container, LocStrFormatted title, UiComponent content,
            bool switchTo = false, bool scroll = true) {
            Init();
            ParameterInfo[] parms = s_addTab.GetParameters();
            object[] args = new object[parms.Length];
            // Example: an extra int parameter with no default gets 0 from
            // Activator.CreateInstance, and a reference-typed one gets null, so unknown parameters
            // still receive a value of the right type.
            for (int i = 0; i < parms.Length; i++) {
                args[i] = parms[i].HasDefaultValue
                    ? parms[i].DefaultValue
                    : (parms[i].ParameterType.IsValueType ? Activator.CreateInstance(parms[i].ParameterType) : null);
            }
            args[0] = title;
            args[1] = content;
            if (s_switchToIndex >= 0) { args[s_switchToIndex] = switchTo; }
            if (s_scrollIndex >= 0) { args[s_scrollIndex] = scroll; }
            s_addTab.Invoke(container, args);
        }
    }
}
