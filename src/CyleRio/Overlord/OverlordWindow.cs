using System;
using System.Collections.Generic;
using System.Reflection;
using Mafi;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;

namespace CyleRio.Overlord;

/// <summary>
/// The ONE shared window for the whole suite (a TabContainer with one tab per mod +
/// Mafi's native pin flow). The Esc of the frame that opened it does not close it.
/// </summary>
public class OverlordWindow : Window, IRootEscapeHandler
{
    private readonly List<object[]> m_entries;  // [modId, order, contentFactory, hud, w, h, onShown, onHidden], sorted by order
    private readonly IRootEscapeManager m_escapeManager;
    private readonly TabContainer m_tabs;
    private string m_active;
    private bool m_escRegistered;
    private int m_openFrame;
    private UiComponent m_saveBtn;
    private UiComponent m_loadBtn;

    /// <summary>The mod id whose tab is currently showing (null before the first Open).</summary>
    public string ActiveModId { get { return m_active; } }

    // reflection handles for the AddTab signature drift across Mafi releases
    private static int s_addTabSwitchToIndex = -1;
    private static int s_addTabScrollIndex = -1;
    private static MethodInfo s_addTabMethod;
    private readonly List<object[]> m_tabEntries = new List<object[]>();  // entries in tab order
    private int m_baseWidth = 1234;   // the ACTIVE tab's own base size (before resize extra)
    private int m_baseHeight = 928;

    public OverlordWindow(List<object[]> entries, IRootEscapeManager escapeManager) :
        base(OverlordHub.Tr("Overlord").AsLoc(), false)
    {
        m_entries = entries;
        m_escapeManager = escapeManager;

        base.WindowSize(new Px(1250f), new Px(1000f));

        m_tabs = new TabContainer();
        m_tabs.OnTabActivate(HandleTabActivated);
        foreach (object[] entry in entries)
        {
            UiComponent content = null;
            try { content = ((Func<object>)entry[2])() as UiComponent; }
            catch (Exception) { }
            if (content != null)
            {
                content.RootElement.style.flexGrow = 1f;
                content.RootElement.style.width = new StyleLength(new Length(100f, LengthUnit.Percent));
                m_tabEntries.Add(entry);
                AddTabCompat(m_tabs, ((string)entry[0]).AsLoc(), content, false, false);
            }
        }

        Body.Add(m_tabs);

        OnOpenStart += delegate
        {
            // track frames so the Esc that opened the window cannot close it in the same dispatch
            m_openFrame = Time.frameCount;
            if (!m_escRegistered)
            {
                m_escapeManager.AddRootEscapeHandler(this);
                m_escRegistered = true;
            }
        };
        OnCloseStart += delegate(Window win)
        {
            if (m_escRegistered)
            {
                m_escapeManager.ClearRootEscapeHandler(this);
                m_escRegistered = false;
            }
            if (m_active != null) { InvokeHidden(m_active); }
        };
    }

    /// <summary>The active tab's last-known BASE size.</summary>
    public int BaseWidth { get { return m_baseWidth; } }
    public int BaseHeight { get { return m_baseHeight; } }

    /// <summary>Let the active tab grow/shrink the window; adds the extra size while the
    /// active tab supports resizing.</summary>
    public void ResizeForActiveTab(int width, int height)
    {
        m_baseWidth = width;
        m_baseHeight = height;
        ApplySize();
    }

    public void ApplySize()
    {
        int w = m_baseWidth;
        int h = m_baseHeight;
        if (OverlordResize.SupportsResize(m_active))
        {
            w += OverlordResize.ExtraWidth;
            h += OverlordResize.ExtraHeight;
        }
        // window frame/header/tab strip offset
        base.WindowSize(new Px(w + 16), new Px(h + 72));
    }

    public void AttachResizeGrip()
    {
        OverlordResize.AttachGrip(this.Frame, this);
    }

    /// <summary>Make sure <paramref name="modId"/>'s tab is the active one (null = keep current, else first).</summary>
    public void SwitchTo(string modId)
    {
        if (m_tabEntries.Count == 0) { return; }
        if (modId == null) { modId = m_active ?? (string)m_tabEntries[0][0]; }
        int index = -1;
        for (int i = 0; i < m_tabEntries.Count; i++)
        {
            if ((string)m_tabEntries[i][0] == modId) { index = i; break; }
        }
        if (index < 0) { return; }
        try { m_tabs.SwitchToTab(index); }
        catch (Exception)
        {
            // tab not switchable yet; the window keeps its current tab
        }
    }

    private void HandleTabActivated()
    {
        int? idx = m_tabs.ActiveTabIndex;
        if (idx == null || idx.Value < 0 || idx.Value >= m_tabEntries.Count) { return; }
        object[] e = m_tabEntries[idx.Value];
        string modId = (string)e[0];
        string previous = m_active;
        m_active = modId;          // before ApplySize, which checks the active tab
        m_baseWidth = (int)e[4];
        m_baseHeight = (int)e[5];
        ApplySize();
        OverlordResize.UpdateGripVisibility(modId);
        if (previous != null && previous != modId) { InvokeHidden(previous); }
        InvokeShown(modId);
        UpdateProfileButtons();
    }

    private void InvokeProfile(bool save)
    {
        try
        {
            Action fn = OverlordHub.GetProfileAction(m_active, save);
            if (fn != null) { fn(); }
        }
        catch (Exception) { }
    }

    /// <summary>Called by OverlordHub right after EnablePinning. The header buttons call the
    /// registered profile delegate for the ACTIVE tab; each one confirms before acting.</summary>
    public void AddProfileButtons()
    {
        try
        {
            m_saveBtn = new ButtonText(Button.Header, OverlordHub.Tr("Save").AsLoc(), null).Tooltip(OverlordHub.Tr("Save all of this mod's settings (every tab in this window) to a profile you can reload in other games.").AsLoc(), true, false, false)
                .AttachConfirmationInline(Mafi.Core.Tr.OverwriteSave__Action.AsFormatted, () => OverlordHub.Tr("Overwrite your saved profile with your current settings?").AsLoc(), () => InvokeProfile(true));
            m_loadBtn = new ButtonText(Button.Header, OverlordHub.Tr("Load").AsLoc(), null).Tooltip(OverlordHub.Tr("Load a saved profile, restoring all of this mod's settings (every tab in this window).").AsLoc(), true, false, false)
                .AttachConfirmationInline(Mafi.Core.Tr.Continue.AsFormatted, () => OverlordHub.Tr("Load your saved profile? Your current settings will be replaced.").AsLoc(), () => InvokeProfile(false));
            HeaderButtons.Add(m_loadBtn);
            HeaderButtons.Add(m_saveBtn);
            UpdateProfileButtons();
        }
        catch (Exception) { }
    }

    private void UpdateProfileButtons()
    {
        if (m_saveBtn == null || m_loadBtn == null) { return; }
        bool has = OverlordHub.HasProfileProvider(m_active);
        m_saveBtn.VisibleForRender(has);
        m_loadBtn.VisibleForRender(has);
    }

    public bool OnEscape()
    {
        // The Esc of the frame that opened the window leaves it open and its handler registered.
        if (m_escRegistered && Time.frameCount > m_openFrame)
        {
            m_escapeManager.ClearRootEscapeHandler(this);
            m_escRegistered = false;
        }
        if (IsOpen && Time.frameCount > m_openFrame)
        {
            base.Close();
            return true;
        }
        return false;
    }

    private void InvokeShown(string modId)
    {
        object[] entry = m_entries.Find(x => (string)x[0] == modId);
        if (entry == null) { return; }
        try
        {
            Action fn = entry[6] as Action;
            if (fn != null) { fn(); }
        }
        catch (Exception)
        {
        }
    }

    private void InvokeHidden(string modId)
    {
        object[] entry = m_entries.Find(x => (string)x[0] == modId);
        if (entry == null) { return; }
        try
        {
            Action fn = entry[7] as Action;
            if (fn != null) { fn(); }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Version-tolerant AddTab: newer Mafi.Unity adds switchTo + scroll parameters.</summary>
    private static void AddTabCompat(TabContainer container, LocStrFormatted title, UiComponent content, bool switchTo, bool scroll)
    {
        if (s_addTabMethod == null)
        {
            foreach (MethodInfo m in typeof(TabContainer).GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (m.Name != "AddTab") { continue; }
                ParameterInfo[] pp = m.GetParameters();
                if (pp.Length < 2) { continue; }
                if (pp[0].ParameterType != typeof(LocStrFormatted)) { continue; }
                if (pp[1].ParameterType != typeof(UiComponent)) { continue; }
                s_addTabMethod = m;
                for (int i = 0; i < pp.Length; i++)
                {
                    if (pp[i].Name == "switchTo") { s_addTabSwitchToIndex = i; }
                    else if (pp[i].Name == "scroll") { s_addTabScrollIndex = i; }
                }
                break;
            }
        }
        if (s_addTabMethod == null) { return; }

        ParameterInfo[] ps = s_addTabMethod.GetParameters();
        object[] args = new object[ps.Length];
        for (int i = 0; i < ps.Length; i++)
        {
            if (ps[i].HasDefaultValue) { args[i] = ps[i].DefaultValue; }
            else if (ps[i].ParameterType.IsValueType)
            {
                args[i] = Activator.CreateInstance(ps[i].ParameterType);
            }
            else { args[i] = null; }
        }
        args[0] = title;
        args[1] = content;
        if (s_addTabSwitchToIndex >= 0) { args[s_addTabSwitchToIndex] = switchTo; }
        if (s_addTabScrollIndex >= 0) { args[s_addTabScrollIndex] = scroll; }
        s_addTabMethod.Invoke(container, args);
    }
}
