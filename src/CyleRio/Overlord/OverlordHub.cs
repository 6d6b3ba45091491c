using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mafi.Base;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;

namespace CyleRio.Overlord;

/// <summary>
/// Host-side plumbing: registers the shared Overlord window over a ButtonIconGlow
/// toolbar button, keeps the tab registry and exposes the toggle/open contract.
/// State is in AppDomain data so every mod's code instance sees the same window.
/// </summary>
public static class OverlordHub
{
    // AppDomain.SetData slot keys
    private const string RegKey = "CyleRio_Overlord_Registry";
    private const string HostKey = "CyleRio_Overlord_HostHud";
    private const string OpenKey = "CyleRio_Overlord_Open";
    private const string ToggleKey = "CyleRio_Overlord_Toggle";
    private const string CloseKey = "CyleRio_Overlord_Close";
    private const string IsOpenKey = "CyleRio_Overlord_IsOpen";
    private const string TabKey = "CyleRio_Overlord_ActiveTab";
    private const string KeybindOwnerKey = "CyleRio_Overlord_KeybindOwner";
    private const string ProfileKey = "CyleRio_Overlord_Profiles";
    private const string ResizeKey = "CyleRio_Overlord_ResizeActiveTab";

    // host-side state (host = whichever instance the hub ran on)
    private static OverlordWindow s_window;
    private static HudController s_hud;
    private static UiRoot s_uiRoot;
    private static Mafi.Unity.IRootEscapeManager s_escapeManager;

    // reflection-resolved "ModTranslation.Get" for the translated texts (host code)
    private static MethodInfo s_translateMethod;
    private static bool s_translateResolved;

    /// <summary>Called by every mod's code instance at Initialize to describe its tab. The
    /// entries list is created lazily in AppDomain data so this works in any load order.</summary>
    public static void RegisterTab(
        string modId, int order, Func<object> contentFactory,
        object hud, int width, int height, Action onShown, Action onHidden)
    {
        var list = AppDomain.CurrentDomain.GetData(RegKey) as List<object[]>;
        if (list == null)
        {
            list = new List<object[]>();
            AppDomain.CurrentDomain.SetData(RegKey, list);
        }
        // latest instance wins (e.g. a mod re-initializing)
        list.RemoveAll(e => (string)e[0] == modId);
        list.Add(new object[] { modId, order, contentFactory, hud, width, height, onShown, onHidden });
    }

    /// <summary>Host-side button creation after a delay.</summary>
    public static IEnumerator EnsureButtonDeferred(HudController hud, UiRoot uiRoot, Mafi.Unity.IRootEscapeManager escapeManager)
    {
        yield return new WaitForSeconds(2.5f);
        try
        {
            if (AppDomain.CurrentDomain.GetData(HostKey) == hud)
            {
                yield break; // already done for this hud
            }
            FieldInfo calendarField = typeof(HudController).GetField("m_calendarControls", BindingFlags.NonPublic | BindingFlags.Instance);
            if (calendarField == null)
            {
                yield break;
            }
            UiComponent calendarControls = calendarField.GetValue(hud) as UiComponent;
            if (calendarControls == null)
            {
                yield break;
            }
            UiComponent best = null;
            int bestCount = 0;
            FindNodeWithMostChildren(calendarControls, ref best, ref bestCount, 0);
            if (best == null || bestCount < 3)
            {
                yield break;
            }

            ButtonIconGlow glow = new ButtonIconGlow("Assets/Base/Terrain/Surfaces/Decals/Alphabet/O.png", () => ToggleAsHost(null, s_hud))
                .Tooltip(Tr("Opens the Bradelin++ Suite settings. Keybind to open: Alt + W").AsLoc(), true, false, false);
            best.InsertAt(0, glow);
            s_hud = hud;
            s_uiRoot = uiRoot;
            s_escapeManager = escapeManager;
            s_window = null; // (re)create lazily with whatever tabs are registered by then
            AppDomain.CurrentDomain.SetData(HostKey, hud);

            // publish the API the mods call through
            AppDomain.CurrentDomain.SetData(OpenKey, (Action<string, object>)OpenAsHost);
            AppDomain.CurrentDomain.SetData(ToggleKey, (Action<string, object>)ToggleAsHost);
            AppDomain.CurrentDomain.SetData(CloseKey, (Action<object>)CloseAsHost);
            AppDomain.CurrentDomain.SetData(IsOpenKey, (Func<object, bool>)IsOpenAsHost);
            AppDomain.CurrentDomain.SetData(TabKey, (Func<object, string>)ActiveTabAsHost);
            AppDomain.CurrentDomain.SetData(ResizeKey, (Action<string, object, int, int>)ResizeAsHost);

            // an unpinned window must not get in the way of gameplay: close it when a
            // controller session takes over InputMgr
            if (escapeManager is Mafi.Unity.IUnityInputMgr unityInputMgr)
            {
                unityInputMgr.ControllerActivated += HandleControllerActivated;
            }
        }
        catch (Exception)
        {
            // staying without the button is an acceptable degradation
        }
    }

    /// <summary>First caller wins which mod handles the multi-hotkey actions (pin / overlay).</summary>
    public static bool ClaimKeybindOwner(string modId)
    {
        string owner = AppDomain.CurrentDomain.GetData(KeybindOwnerKey) as string;
        if (owner == null)
        {
            AppDomain.CurrentDomain.SetData(KeybindOwnerKey, modId);
            return true;
        }
        return owner == modId;
    }

    /// <summary>Register per-mod profile save/load delegates; the two window buttons then call
    /// the registered pair for the ACTIVE tab, and only when a provider exists.</summary>
    public static void RegisterProfileProvider(string modId, Action save, Action load)
    {
        Dictionary<string, Action[]> map = AppDomain.CurrentDomain.GetData(ProfileKey) as Dictionary<string, Action[]>;
        if (map == null)
        {
            map = new Dictionary<string, Action[]>();
            AppDomain.CurrentDomain.SetData(ProfileKey, map);
        }
        map[modId] = new Action[] { save, load };
    }

    internal static Action GetProfileAction(string modId, bool save)
    {
        Dictionary<string, Action[]> map = AppDomain.CurrentDomain.GetData(ProfileKey) as Dictionary<string, Action[]>;
        Action[] pair;
        if (map != null && modId != null && map.TryGetValue(modId, out pair) && pair != null)
        {
            return save ? pair[0] : pair[1];
        }
        return null;
    }

    internal static bool HasProfileProvider(string modId)
    {
        return modId != null && modId != "Boost++" && GetProfileAction(modId, true) != null;
    }

    public static void Toggle(string modId, object hud)
    {
        Action<string, object> fn = AppDomain.CurrentDomain.GetData(ToggleKey) as Action<string, object>;
        if (fn != null) { fn(modId, hud); }
    }

    public static void Open(string modId, object hud)
    {
        Action<string, object> fn = AppDomain.CurrentDomain.GetData(OpenKey) as Action<string, object>;
        if (fn != null) { fn(modId, hud); }
    }

    public static void CloseIfOpen(object hud)
    {
        Action<object> fn = AppDomain.CurrentDomain.GetData(CloseKey) as Action<object>;
        if (fn != null) { fn(hud); }
    }

    public static bool IsOpen(object hud)
    {
        Func<object, bool> fn = AppDomain.CurrentDomain.GetData(IsOpenKey) as Func<object, bool>;
        return fn != null && fn(hud);
    }

    /// <summary>True when the shared window is open AND this mod's tab is the one showing.</summary>
    public static bool IsShowing(string modId, object hud)
    {
        if (!IsOpen(hud))
        {
            return false;
        }
        Func<object, string> fn = AppDomain.CurrentDomain.GetData(TabKey) as Func<object, string>;
        return fn != null && fn(hud) == modId;
    }

    public static void ResizeActiveTab(string modId, object hud, int width, int height)
    {
        Action<string, object, int, int> fn = AppDomain.CurrentDomain.GetData(ResizeKey) as Action<string, object, int, int>;
        if (fn != null) { fn(modId, hud, width, height); }
    }

    private static bool HostAlive(object hud)
    {
        return s_hud != null && hud == s_hud
            && AppDomain.CurrentDomain.GetData(HostKey) == s_hud;
    }

    // ---- host-side handlers (always execute in the host's code instance) ----

    private static void OpenAsHost(string modId, object hud)
    {
        if (!HostAlive(hud)) { return; }
        EnsureWindow();
        if (s_window == null) { return; }
        s_window.SwitchTo(modId);
        if (!s_window.IsOpen)
        {
            s_window.Open(s_uiRoot);
            MakeDraggable(s_window);
            ForcePinned(s_window, true);
        }
    }

    private static void ToggleAsHost(string modId, object hud)
    {
        if (!HostAlive(hud)) { return; }
        EnsureWindow();
        if (s_window == null) { return; }
        if (s_window.IsOpen)
        {
            // same tab (or a nameless glow click) => close; a DIFFERENT tab => switch to it
            if (modId == null || s_window.ActiveModId == modId)
            {
                s_window.Close();
                return;
            }
        }
        OpenAsHost(modId, hud);
    }

    private static void CloseAsHost(object hud)
    {
        if (!HostAlive(hud)) { return; }
        if (s_window != null && s_window.IsOpen) { s_window.Close(); }
    }

    private static bool IsOpenAsHost(object hud)
    {
        return HostAlive(hud) && s_window != null && s_window.IsOpen;
    }

    private static string ActiveTabAsHost(object hud)
    {
        if (!HostAlive(hud) || s_window == null) { return null; }
        return s_window.ActiveModId;
    }

    private static void ResizeAsHost(string modId, object hud, int width, int height)
    {
        if (!HostAlive(hud) || s_window == null) { return; }
        if (s_window.ActiveModId != modId) { return; }
        s_window.ResizeForActiveTab(width, height);
    }

    // ---- window lifecycle ----

    private static void EnsureWindow()
    {
        if (s_window != null || s_hud == null || s_escapeManager == null) { return; }
        List<object[]> entries = AppDomain.CurrentDomain.GetData(RegKey) as List<object[]>;
        if (entries == null) { return; }
        List<object[]> mine = entries.Where(e => e[3] == s_hud).OrderBy(e => (int)e[1]).ToList();
        if (mine.Count == 0) { return; }
        s_window = new OverlordWindow(mine, s_escapeManager);
        s_window.EnablePinning();
        s_window.AddProfileButtons();
        s_window.AttachResizeGrip();
        ForcePinned(s_window, true);
    }

    private static void MakeDraggable(Window window)
    {
        TweaksPP.WindowHelper.MakeDraggable(window);
    }

    private static void HandleControllerActivated(IUnityInputController controller)
    {
        // any controller activation closes the window unless it is pinned
        if (s_window != null && s_window.IsOpen && !s_window.IsPinned)
        {
            s_window.Close();
        }
    }

    private static void ForcePinned(Window window, bool value)
    {
        try
        {
            PropertyInfo p = typeof(Window).GetProperty("IsPinned", BindingFlags.Instance | BindingFlags.Public);
            MethodInfo setter = p == null ? null : p.GetSetMethod(true);
            if (setter != null)
            {
                // the non-public setter is reachable through reflection
                setter.Invoke(window, new object[] { value });
            }
        }
        catch (Exception)
        {
        }
    }

    // ---- helpers ----

    /// <summary>The mod's translation lookup (no compile-time reference).</summary>
    internal static string Tr(string text)
    {
        if (!s_translateResolved)
        {
            s_translateResolved = true;
            try
            {
                foreach (Type t in Assembly.GetExecutingAssembly().GetTypes())
                {
                    if (t.Name != "ModTranslation") { continue; }
                    s_translateMethod = t.GetMethod("Get", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                    break;
                }
            }
            catch (Exception)
            {
            }
        }
        try
        {
            if (s_translateMethod != null)
            {
                string translated = s_translateMethod.Invoke(null, new object[] { text }) as string;
                if (!string.IsNullOrEmpty(translated)) { return translated; }
            }
        }
        catch (Exception)
        {
        }
        return text;
    }

    private static void FindNodeWithMostChildren(UiComponent node, ref UiComponent best, ref int bestCount, int depth)
    {
        if (depth > 10) { return; }
        int count = node.ChildrenCount;
        if (count > bestCount) { best = node; bestCount = count; }
        foreach (UiComponent child in node.AllChildren)
        {
            FindNodeWithMostChildren(child, ref best, ref bestCount, depth + 1);
        }
    }
}
