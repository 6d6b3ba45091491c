/*
 * Mutes selected game notifications and controls whether a row in the farm inspector is shown, all
 * through Harmony patches found by reflection. Apply installs three independent groups of patches,
 * each in its own try block so one failing group does not stop the others: a prefix on
 * notification managers' AddNotification, a postfix on the farm's sim update, and a postfix on the
 * farm inspector constructor. The prefix reads a notification's Id text and returns false to drop
 * it when a TweaksPPManager flag matches. The inspector postfix searches the UI tree for one row
 * and records it with weak references, and TickBellRows later sets each recorded row's visibility.
 * Reflection lookups are cached in static fields, so the first successful lookup is reused for
 * every later object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mafi.Unity.UiToolkit.Component;

namespace TweaksPP
{
    /// <summary>Глушит уведомления фермы и управляет видимостью строки с колокольчиком в инспекторе фермы.</summary>
    public static class FarmAlertsPatch
    {
        /// <summary>
        /// Resolved in Apply from the farm type; while it is null, FarmSimUpdatePostfix does
        /// nothing.
        /// </summary>
        private static FieldInfo? s_cropWillDryNotifField;
        /// <summary>
        /// Looked up by name alone on the field's declared type, so the argument list is whatever
        /// that first match takes.
        /// </summary>
        private static MethodInfo? s_notifDeactivateMethod;
        /// <summary>
        /// The first SetVisible(bool) found on a row's type hierarchy; resolved once and then
        /// reused for every later row, so all rows are invoked through the same method.
        /// </summary>
        private static MethodInfo? s_visibleMethod;
        /// <summary>
        /// Filled from the first inspector that has an Entity property and reused for all later
        /// inspectors.
        /// </summary>
        private static PropertyInfo? s_inspectorEntityProp;
        /// <summary>
        /// Only one of this field and the next is set, depending on where the first farm's
        /// OutputBuffers property was found.
        /// </summary>
        private static PropertyInfo? s_farmOutputBuffersProp;
        private static PropertyInfo? s_outputBuffersInterfaceProp;
        /// <summary>
        /// Rows recorded by the inspector constructor postfix; weak references keep closed
        /// inspectors collectable, and dead entries are pruned in TickBellRows.
        /// </summary>
        private static readonly List<BellEntry> s_bellRows = new List<BellEntry>();
        /// <summary>
        /// Caches the Id member per notification type, including null for types without one, so the
        /// hierarchy search runs once per type.
        /// </summary>
        private static readonly Dictionary<Type, MemberInfo?> s_notifIdAccessorByType = new Dictionary<Type, MemberInfo?>();

        /// <summary>
        /// Pairs a row with the inspector it came from, so the farm can be reached again when
        /// visibility is decided.
        /// </summary>
        private struct BellEntry
        {
            public WeakReference RowRef;
            public WeakReference InspectorRef;
        }

        public static void Apply(Harmony harmony)
        {
            try
            {
                var prefix = typeof(FarmAlertsPatch).GetMethod(nameof(NotifyOncePrefix), BindingFlags.Static | BindingFlags.NonPublic)!;

                // May be null if the type is not loaded; the name-based checks below still
                // recognise manager types.
                Type? inotify = AccessTools.TypeByName("Mafi.Core.Notifications.INotificationsManager");
                // Guards against patching the same method more than once during the scan.
                var patchedMethods = new HashSet<MethodInfo>();
                int patched = 0;

                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try
                    {
                        types = asm.GetTypes();
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        // Keeps the types that did load from an assembly that partly fails,
                        // dropping the null slots.
                        types = ex.Types.Where(t => t != null).ToArray()!;
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (var t in types)
                    {
                        // Only concrete classes are checked, since their AddNotification methods
                        // have bodies to patch.
                        if (t == null || t.IsAbstract || t.IsInterface)
                        {
                            continue;
                        }

                        bool isNotif;
                        try
                        {
                            // A type counts as a notification manager if it implements the
                            // resolved interface, implements any interface with that simple name
                            // in any namespace, or is itself named NotificationsManager.
                            isNotif =
                                (inotify != null && inotify.IsAssignableFrom(t))
                                || t.GetInterfaces().Any(i => i.Name == "INotificationsManager")
                                || t.Name == "NotificationsManager";
                        }
                        catch (Exception)
                        {
                            // A type that cannot be fully loaded is skipped; the scan goes on.
                            continue;
                        }

                        if (!isNotif)
                        {
                            continue;
                        }

                        patched++;
                        // DeclaredOnly restricts the search to methods this type declares; every
                        // non-abstract AddNotification overload on it gets the same prefix.
                        foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                        {
                            if (m.Name != "AddNotification" || m.IsAbstract)
                            {
                                continue;
                            }

                            if (!patchedMethods.Add(m))
                            {
                                continue;
                            }

                            try
                            {
                                // A failed patch of one overload is ignored and the loop goes on.
                                harmony.Patch(m, prefix: new HarmonyMethod(prefix));
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                var farmType = AccessTools.TypeByName("Mafi.Core.Buildings.Farms.Farm");
                if (farmType != null)
                {
                    s_cropWillDryNotifField = AccessTools.Field(farmType, "m_cropWillDryNotif");
                    if (s_cropWillDryNotifField != null)
                    {
                        s_notifDeactivateMethod = AccessTools.Method(s_cropWillDryNotifField.FieldType, "Deactivate");
                    }

                    // The explicitly implemented interface name is tried first, then a plain
                    // SimUpdate method.
                    var simUpdateMethod = AccessTools.Method(farmType, "Mafi.Core.Entities.IEntityWithSimUpdate.SimUpdate")
                                          ?? AccessTools.Method(farmType, "SimUpdate");
                    if (simUpdateMethod != null)
                    {
                        var simUpdateHarmonyMethod = typeof(FarmAlertsPatch).GetMethod(nameof(FarmSimUpdatePostfix), BindingFlags.Static | BindingFlags.NonPublic)!;
                        harmony.Patch(simUpdateMethod, postfix: new HarmonyMethod(simUpdateHarmonyMethod));
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                var farmInspectorType = AccessTools.TypeByName("Mafi.Unity.Ui.Inspectors.FarmInspector");
                if (farmInspectorType != null)
                {
                    // Only the first constructor that reflection returns is patched.
                    var ctor = farmInspectorType.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).FirstOrDefault();
                    if (ctor != null)
                    {
                        var m = typeof(FarmAlertsPatch).GetMethod(nameof(FarmInspectorCtorPostfix), BindingFlags.Static | BindingFlags.NonPublic)!;
                        harmony.Patch(ctor, postfix: new HarmonyMethod(m));
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Обновляет видимость запомненных строк: всегда видимы при включённом
        /// тумблере, иначе — только если у фермы есть выходные буферы.
        /// Мёртвые ссылки удаляются.
        /// </summary>
        public static void TickBellRows()
        {
            if (s_bellRows.Count == 0)
            {
                return;
            }

            // Without a resolved SetVisible there is no way to apply visibility, so rows are left
            // untouched.
            if (s_visibleMethod == null)
            {
                return;
            }

            bool always = TweaksPPManager.ShowFarmFullBufferToggleAlways;
            // Iterates backwards so RemoveAt does not shift entries that are still to be visited.
            for (int i = s_bellRows.Count - 1; i >= 0; i--)
            {
                var entry = s_bellRows[i];
                if (entry.RowRef == null || !entry.RowRef.IsAlive)
                {
                    s_bellRows.RemoveAt(i);
                    continue;
                }

                var rowObj = entry.RowRef.Target;
                // The target can be collected between the IsAlive check and this read, so it is
                // checked again.
                if (rowObj == null)
                {
                    s_bellRows.RemoveAt(i);
                    continue;
                }

                bool wantVisible;
                if (always)
                {
                    wantVisible = true;
                }
                else
                {
                    var inspector = entry.InspectorRef?.Target;
                    var farm = inspector != null ? GetInspectorEntity(inspector) : null;
                    // Gives -1 when the inspector is gone, it has no entity, or the count cannot
                    // be read; since only count > 0 shows the row, a farm with 2 buffers is shown
                    // while 0 or -1 hides it.
                    int count = farm != null ? GetOutputBuffersCount(farm) : -1;
                    wantVisible = count > 0;
                }

                try
                {
                    // A failed invoke affects only this row; the remaining rows are still
                    // processed.
                    s_visibleMethod.Invoke(rowObj, new object[] { wantVisible });
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Число выходных буферов фермы, -1 = не удалось узнать.
        /// </summary>
        private static int GetOutputBuffersCount(object farm)
        {
            try
            {
                // The lookup runs only while neither cache is set, so the property found on the
                // first farm is used for all farms.
                if (s_farmOutputBuffersProp == null && s_outputBuffersInterfaceProp == null)
                {
                    // Each base class is queried in turn because GetProperty does not return
                    // private properties declared on base types.
                    for (var t = farm.GetType(); t != null && t != typeof(object); t = t.BaseType)
                    {
                        var p = t.GetProperty("OutputBuffers", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (p != null)
                        {
                            s_farmOutputBuffersProp = p;
                            break;
                        }
                    }

                    if (s_farmOutputBuffersProp == null)
                    {
                        // Falls back to properties declared on interfaces, such as one that is
                        // only implemented explicitly.
                        var ifaces = farm.GetType().GetInterfaces();
                        for (int i = 0; i < ifaces.Length; i++)
                        {
                            var p = ifaces[i].GetProperty("OutputBuffers");
                            if (p != null)
                            {
                                s_outputBuffersInterfaceProp = p;
                                break;
                            }
                        }
                    }
                }

                object? outputBuffers = null;
                if (s_farmOutputBuffersProp != null)
                {
                    outputBuffers = s_farmOutputBuffersProp.GetValue(farm);
                }
                else if (s_outputBuffersInterfaceProp != null)
                {
                    outputBuffers = s_outputBuffersInterfaceProp.GetValue(farm);
                }

                if (outputBuffers == null)
                {
                    return -1;
                }

                // Counts by enumerating, so a collection yielding three items gives 3; a value
                // that is not enumerable gives -1.
                if (outputBuffers is IEnumerable en)
                {
                    int n = 0;
                    foreach (var _ in en)
                    {
                        n++;
                    }

                    return n;
                }

                return -1;
            }
            catch (Exception)
            {
            }

            return -1;
        }

        /// <summary>
        /// Harmony prefix where __0 is the first argument of the patched method; returning false
        /// skips the original AddNotification, while a null argument or any exception lets the call
        /// through.
        /// </summary>
        private static bool NotifyOncePrefix(object __0)
        {
            try
            {
                if (__0 == null)
                {
                    return true;
                }

                Type t = __0.GetType();
                if (!s_notifIdAccessorByType.TryGetValue(t, out MemberInfo? idMember))
                {
                    // A property named Id is searched first, level by level using only each type's
                    // declared members; a field named Id is tried only if no such property exists.
                    for (var tt = t; tt != null && tt != typeof(object); tt = tt.BaseType)
                    {
                        var p = tt.GetProperty("Id", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                        if (p != null)
                        {
                            idMember = p;
                            break;
                        }
                    }
                    if (idMember == null)
                    {
                        for (var tt = t; tt != null && tt != typeof(object); tt = tt.BaseType)
                        {
                            var f = tt.GetField("Id", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                            if (f != null)
                            {
                                idMember = f;
                                break;
                            }
                        }
                    }

                    // Stored even when null, so types without an Id are not searched again.
                    s_notifIdAccessorByType[t] = idMember;
                }

                object? idVal = null;
                if (idMember is PropertyInfo pi)
                {
                    idVal = pi.GetValue(__0);
                }
                else if (idMember is FieldInfo fi)
                {
                    idVal = fi.GetValue(__0);
                }

                // When there is no Id or its value is null, the notification's own ToString is
                // matched instead; matching is an ordinal, case-sensitive substring test.
                string idText = idVal?.ToString() ?? __0.ToString() ?? "";

                // This flag works independently of the crop flag below; either one alone can drop
                // its matching notifications.
                if (TweaksPPManager.SilenceFarmInventoryFullAlerts
                    && idText.IndexOf("CropCouldNotBeStored", StringComparison.Ordinal) >= 0)
                {
                    return false;
                }

                if (TweaksPPManager.SilenceFarmCropAlerts)
                {
                    // Any Id text containing one of these three substrings is dropped, for example
                    // a text containing CropDiedNoWater when SilenceFarmCropAlerts is on.
                    if (idText.IndexOf("CropDiedNoMaintenance", StringComparison.Ordinal) >= 0
                        || idText.IndexOf("CropDiedNoWater", StringComparison.Ordinal) >= 0
                        || idText.IndexOf("CropDiedNoFertility", StringComparison.Ordinal) >= 0)
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
            }

            return true;
        }

        /// <summary>
        /// Если включена «тишина», после каждого SimUpdate фермы деактивирует
        /// её уведомление о засыхании урожая (m_cropWillDryNotif).
        /// </summary>
        private static void FarmSimUpdatePostfix(object __instance)
        {
            try
            {
                if (!TweaksPPManager.SilenceFarmCropAlerts)
                {
                    return;
                }

                if (s_cropWillDryNotifField == null || s_notifDeactivateMethod == null)
                {
                    return;
                }

                var notif = s_cropWillDryNotifField.GetValue(__instance);
                if (notif == null)
                {
                    return;
                }

                // Deactivate is invoked with the farm as its single argument; any exception from
                // the call is swallowed.
                s_notifDeactivateMethod.Invoke(notif, new object[] { __instance });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs after each farm inspector is constructed; exceptions are swallowed so construction
        /// completes either way.
        /// </summary>
        private static void FarmInspectorCtorPostfix(object __instance)
        {
            try
            {
                FindAndCacheBellRow(__instance);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Records at most one row per inspector, namely the first match of the depth-first search.
        /// </summary>
        private static void FindAndCacheBellRow(object farmInspector)
        {
            UiComponent? root = GetInspectorRoot(farmInspector);
            if (root == null)
            {
                return;
            }

            UiComponent? row = FindBellPanelRow(root, 0);
            if (row == null)
            {
                return;
            }

            EnsureVisibleMethodResolved(row);
            if (s_visibleMethod == null)
            {
                return;
            }

            // An entry is added only once SetVisible is known, so every recorded row can later be
            // updated.
            s_bellRows.Add(new BellEntry
            {
                RowRef = new System.WeakReference(row),
                InspectorRef = new System.WeakReference(farmInspector)
            });

            // With the toggle on, the row is shown at once; otherwise its visibility is left as it
            // is until TickBellRows runs.
            if (TweaksPPManager.ShowFarmFullBufferToggleAlways)
            {
                try
                {
                    s_visibleMethod.Invoke(row, new object[] { true });
                }
                catch (Exception)
                {
                }
            }
        }

        private static object? GetInspectorEntity(object inspector)
        {
            if (inspector == null)
            {
                return null;
            }

            try
            {
                if (s_inspectorEntityProp == null)
                {
                    // The inspector's own type is tried first, then each base class, since private
                    // properties on base types are not returned directly.
                    s_inspectorEntityProp = inspector.GetType().GetProperty("Entity",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (s_inspectorEntityProp == null)
                    {
                        for (var t = inspector.GetType().BaseType; t != null && t != typeof(object); t = t.BaseType)
                        {
                            var p = t.GetProperty("Entity", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                            if (p != null)
                            {
                                s_inspectorEntityProp = p;
                                break;
                            }
                        }
                    }
                }

                return s_inspectorEntityProp?.GetValue(inspector);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Tries the inspector itself, then these property names in the listed order, then any
        /// UiComponent-typed field up the hierarchy; the first non-null component found is
        /// returned.
        /// </summary>
        private static UiComponent? GetInspectorRoot(object inspector)
        {
            if (inspector == null)
            {
                return null;
            }

            if (inspector is UiComponent ui)
            {
                return ui;
            }

            Type? t = inspector.GetType();
            foreach (string name in new[] { "Body", "RootElement", "Root", "Panel", "Window" })
            {
                PropertyInfo pi = AccessTools.Property(t, name);
                if (pi != null)
                {
                    var v = pi.GetValue(inspector) as UiComponent;
                    if (v != null)
                    {
                        return v;
                    }
                }
            }

            for (Type tt = t; tt != null && tt != typeof(object); tt = tt.BaseType)
            {
                foreach (FieldInfo fi in tt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!typeof(UiComponent).IsAssignableFrom(fi.FieldType))
                    {
                        continue;
                    }

                    var v = fi.GetValue(inspector) as UiComponent;
                    if (v != null)
                    {
                        return v;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Depth-first search that returns the first matching node in child order; nodes below
        /// depth 14 are never examined.
        /// </summary>
        private static UiComponent? FindBellPanelRow(UiComponent? node, int depth)
        {
            if (node == null || depth > 14)
            {
                return null;
            }

            if (LooksLikeBellPanelRow(node))
            {
                return node;
            }

            foreach (UiComponent c in node.AllChildren)
            {
                UiComponent? f = FindBellPanelRow(c, depth + 1);
                if (f != null)
                {
                    return f;
                }
            }

            return null;
        }

        /// <summary>
        /// A node matches when its type name contains PanelRow, it has a Body property holding a
        /// UiComponent, and Body's children include a ButtonIcon type, a VerticalDivider type and a
        /// type named exactly Label; all three are required.
        /// </summary>
        private static bool LooksLikeBellPanelRow(UiComponent? node)
        {
            if (node == null)
            {
                return false;
            }

            if (node.GetType().Name.IndexOf("PanelRow", StringComparison.Ordinal) < 0)
            {
                return false;
            }

            UiComponent? body = null;
            PropertyInfo bodyProp = node.GetType().GetProperty("Body", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (bodyProp != null)
            {
                body = bodyProp.GetValue(node) as UiComponent;
            }

            if (body == null)
            {
                return false;
            }

            bool hasLeftIcon = false;
            bool hasDivider = false;
            bool hasLabel = false;
            foreach (UiComponent c in body.AllChildren)
            {
                if (c == null)
                {
                    continue;
                }

                string n = c.GetType().Name;
                if (n.IndexOf("ButtonIcon", StringComparison.Ordinal) >= 0)
                {
                    hasLeftIcon = true;
                }
                else if (n.IndexOf("VerticalDivider", StringComparison.Ordinal) >= 0)
                {
                    hasDivider = true;
                }
                else if (n == "Label")
                {
                    hasLabel = true;
                }
            }

            return hasLeftIcon && hasDivider && hasLabel;
        }

        private static void EnsureVisibleMethodResolved(UiComponent component)
        {
            if (s_visibleMethod != null)
            {
                return;
            }

            // Searches from the most derived type outward and keeps the first SetVisible that
            // takes exactly one bool.
            for (Type t = component.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name != "SetVisible")
                    {
                        continue;
                    }

                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType == typeof(bool))
                    {
                        s_visibleMethod = m;
                        return;
                    }
                }
            }
        }
    }
}
