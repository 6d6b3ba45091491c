/*
 * Drives the mod's HUD features through the settings window and simulated pointer events, and
 * checks element bounds, resolved styles and the setting files written beside HudLayoutManager's
 * positions file. Private fields of the game's HUD, the layout manager, the drag manipulator and
 * the mod manager are reached by reflection through Get. Pinned-product tests pin fresh products
 * whose stock sits in the stats' unavailable part; PinnedReset puts the pinned settings back to
 * their defaults and UnpinAll removes the rows and their stock. Many steps advance fixture time
 * with F.Run so that the mod's timed passes have run before anything is asserted. Every test
 * undoes its layout changes in finally with DraggableOff, ResetLook or UnpinAll, because the
 * fixture and the files are shared by the whole "Mod" collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CyleRio.Overlord;
using Mafi;
using Mafi.Core.Economy;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.World;
using Mafi.Localization;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.Ui.World;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using Toggle = Mafi.Unity.UiToolkit.Library.Toggle;
using M = TweaksPP.TweaksPPManager;
using Row = Mafi.Unity.Ui.Hud.PinnedProductsHud.PinnedProductRow;

namespace TweaksPP.Tests
{
    /// <summary>J21-J32: the draggable HUD, element scale and hide, notification tabs, the overlay guard,
    /// external HUD elements, the esc-handler log and the pinned products.</summary>
    [Collection("Mod")]
    public class HudTests
    {
        /// <summary>
        /// Exact toggle labels in the settings window; Set passes them to the Ui helper to locate
        /// the control.
        /// </summary>
        private const string DRAG = "Draggable HUD (hold the modifier key and drag a panel)";
        private const string LOCK = "Lock HUD positions";
        private readonly ModFixture F;
        /// <summary>
        /// Counter that gives every pinned product a new name across all tests of the run, so a pin
        /// never reuses stats that an earlier test changed.
        /// </summary>
        private static int s_products;

        public HudTests(ModFixture f) { F = f; }

        private HudController Hud => F.Resolve<HudController>();
        private PinnedProductsHud Pinned => Hud.PinnedProducts;
        private HudLayoutManager Layout => F.Manager.HudLayout;

        /// <summary>
        /// Reads a private instance field. Passing the declaring type is needed for fields of a
        /// base class such as PinnedRowBase, because GetField on the derived type does not return a
        /// base's private fields. A missing field throws instead of returning null.
        /// </summary>
        private static object Get(object o, string field, Type? declaring = null) =>
            (declaring ?? o.GetType()).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;
        private static object Get(Type t, string field) => t.GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        /// <summary>
        /// Root element of one of HudController's private UiComponent fields; the tests address HUD
        /// panels by these field names.
        /// </summary>
        private VisualElement Part(string field) => ((UiComponent)Get(Hud, field)).RootElement;
        /// <summary>
        /// Every HUD setting file is looked up in the directory of HudLayoutManager's private
        /// static PositionsFile.
        /// </summary>
        private static string SettingsFile(string name) =>
            Path.Combine(Path.GetDirectoryName((string)Get(typeof(HudLayoutManager), "PositionsFile"))!, name);
        private static string PosFile => SettingsFile("hud_positions.txt");
        /// <summary>
        /// A missing file reads as an empty string, so Contains checks work after a reset has
        /// deleted it.
        /// </summary>
        private static string Read(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

        private void Set(string label, bool on) => Ui.SetToggle(F.Window, label, on);
        private void Press(string button) => Ui.Click(Ui.Button(F.Window, button));

        /// <summary>Draggable HUD turned off and on again (files read afresh), unlocked, attached after its 3 s wait.</summary>
        private void DraggableOn()
        {
            Set(DRAG, false);
            Set(LOCK, false);
            Set(DRAG, true);
            // 3.2 s is just past the 3 s wait, so the drag handlers are attached when this
            // returns.
            F.Run(3.2f);
        }

        private void ResetLook() { Press("Reset scales"); Press("Show all"); }

        private void DraggableOff()
        {
            // Positions are reset before switching off, which deletes the positions file, so the
            // next test starts with every panel at home.
            Press("Reset positions");
            Set(DRAG, false);
        }

        /// <summary>A left drag with the modifier (LeftControl) held, as the player does it.</summary>
        private static void Drag(VisualElement el, Vector2 from, Vector2 to, bool modifier = true, int button = 0)
        {
            if (modifier) Input.HostSetKey(KeyCode.LeftControl, true);
            // The finally releases the modifier even when an event throws, so no later test runs
            // with Ctrl held.
            try
            {
                // Down, one move and up, with no steps in between, so the whole movement reaches
                // the handler as a single jump.
                el.SendEvent(PointerDownEvent.GetPooled(from, button));
                el.SendEvent(PointerMoveEvent.GetPooled(to, button));
                el.SendEvent(PointerUpEvent.GetPooled(to, button));
            }
            finally { Input.HostSetKey(KeyCode.LeftControl, false); }
        }

        /// <summary>
        /// A point 5 px right and 2 px down from the element's top-left corner, so the pointer-down
        /// lands on the element itself.
        /// </summary>
        private static Vector2 Inside(VisualElement el) => new Vector2(el.worldBound.x + 5f, el.worldBound.y + 2f);
        /// <summary>
        /// Every descendant in depth-first order, each child listed before its own children.
        /// </summary>
        private static IEnumerable<VisualElement> Descendants(VisualElement el) => el.Children().SelectMany(c => Descendants(c).Prepend(c));
        /// <summary>
        /// Counts only display None; visibility Hidden is not counted, a difference that the status
        /// bar test relies on.
        /// </summary>
        private static bool Hidden(VisualElement el) => el.resolvedStyle.display == DisplayStyle.None;
        private static float ScaleOf(VisualElement el) => el.resolvedStyle.scale.value.x;

        /// <summary>
        /// The mod's drag overlay, found by name among the UI root's children; null until some drag
        /// has created it.
        /// </summary>
        private static VisualElement? Overlay =>
            HudDragManipulator.UiRootRef.RootElement.Children().FirstOrDefault(e => e.name == "TPP_DragOverlay");

        /// <summary>The shared drag overlay; the first drag of a panel creates it.</summary>
        private VisualElement EnsureOverlay()
        {
            // One drag of the prices panel, made with dragging on and then switched off again, is
            // enough to create the overlay, which stays in place afterwards.
            if (Overlay == null)
            {
                DraggableOn();
                VisualElement prices = Part("m_priceDisplaysContainer");
                Drag(prices, Inside(prices), Inside(prices) + new Vector2(20f, 20f));
                DraggableOff();
            }
            return Overlay!;
        }

        /// <summary>Closes the settings window, which covers most of the screen; returns its reopening.</summary>
        private Action CloseSettingsWindow()
        {
            bool open = OverlordHub.IsOpen(Hud);
            OverlordHub.CloseIfOpen(Hud);
            // A short run lets the close take effect before the caller measures the screen.
            F.Run(0.05f);
            // Reopens only when the window was open before, so a test never leaves behind a window
            // that nobody asked for.
            return () => { if (open) OverlordHub.Open("Tweaks++", Hud); };
        }

        /// <summary>Pinned settings at their defaults, and the settings tab showing them.</summary>
        private void PinnedReset()
        {
            // The statics are assigned directly, and RebuildTabs then makes the settings controls
            // show these values.
            M.PinnedSingleColumnEnabled = M.PinnedTwentyPerColumnEnabled = false;
            M.PinnedBarColorsEnabled = M.PinnedCompactEnabled = M.PinnedShowLowOnlyEnabled = false;
            M.PinnedSortedEnabled = M.PinnedSortedLowHighEnabled = false;
            M.PinnedSortedByStorageEnabled = M.PinnedSortedByStorageLowHighEnabled = false;
            M.PinnedPerColumnLimit = 20;
            M.PinnedLowOnlyLimit = 10;
            F.Window.RebuildTabs();
        }

        /// <summary>Pins a new product; its stock sits in the stats' unavailable part, which J32's reconcile leaves alone.</summary>
        private Row Pin(long stored, long capacity = 100)
        {
            // The stock is recorded as an unavailable change, so J32's correction of the available
            // stock leaves it alone.
            var product = new ProductProto("T3Product" + ++s_products);
            F.Resolve<IProductsManager>().GetStatsFor(product).StoredUnavailableQuantityChange(new Quantity((int)stored));
            return Pinned.Pin(product, new QuantityLarge(capacity));
        }

        private List<Row> PinMany(params long[] stored) => stored.Select(s => Pin(s)).ToList();

        private void UnpinAll()
        {
            // Rows are copied first because Unpin changes the collection being iterated.
            foreach (var row in Pinned.Rows.ToList())
            {
                Pinned.Unpin(row);
                ProductStats stats = F.Resolve<IProductsManager>().GetStatsFor(row.Product);
                // Subtracting the current unavailable quantity brings the product's stock back to
                // zero.
                stats.StoredUnavailableQuantityChange(new Quantity(-(int)stats.StoredUnavailableQuantity.Value));
            }
            PinnedReset();
            // ApplyNow and a 1.1 s run let the panel settle with the default settings before the
            // next test.
            PinnedProductsPatch.ApplyNow();
            F.Run(1.1f);
        }

        /// <summary>
        /// Number of rows in each column of the pinned panel, in column order.
        /// </summary>
        private int[] ColumnSizes() => Pinned.ProductsColumn.AllChildren.Select(c => c.ChildrenCount).ToArray();
        /// <summary>
        /// Total stored quantity of each row in display order, used to check the sorting.
        /// </summary>
        private long[] Order() => Pinned.ProductsColumn.Items
            .Select(r => F.Resolve<IProductsManager>().GetStatsFor(((Row)r).Product).StoredQuantityTotal.Value)
            .ToArray();
        /// <summary>
        /// Bar fill element, a private field of the PinnedRowBase base class.
        /// </summary>
        private static VisualElement Bar(PinnedRowBase row) => (VisualElement)Get(row, "m_barFill", typeof(PinnedRowBase));

        // ---- J21-J26: HUD ----

        [Fact]
        public void J21_ModifierDragMovesPanelSavesFollowsResolutionAndResets()
        {
            DraggableOn();
            VisualElement prices = Part("m_priceDisplaysContainer");
            // The panel's original parent and bounds, which Reset positions must restore.
            VisualElement home = prices.parent;
            Rect start = prices.worldBound;
            try
            {
                Drag(prices, Inside(prices), Inside(prices) + new Vector2(100f, 100f));
                Assert.Equal(start.x + 100f, prices.worldBound.x, 0.01f);
                Assert.Equal(start.y + 100f, prices.worldBound.y, 0.01f);
                // The file records the screen width together with the new position, so the
                // position can be rescaled later.
                string saved = Read(PosFile);
                Assert.Contains("screenWidth=1920", saved);
                Assert.Contains($"m_priceDisplaysContainer={start.x + 100f},{start.y + 100f}", saved);

                // Doubling the screen size doubles the stored position, both on screen and in the
                // rewritten file.
                Screen.HostSetSize(3840, 2160);
                F.Run(0.1f);
                Assert.Equal((start.x + 100f) * 2f, prices.worldBound.x, 0.01f);
                Assert.Contains($"m_priceDisplaysContainer={(start.x + 100f) * 2f},{(start.y + 100f) * 2f}", Read(PosFile));
                Screen.HostSetSize(1920, 1080);
                F.Run(0.1f);
                Assert.Equal(start.x + 100f, prices.worldBound.x, 0.01f);

                // Reset puts the panel back under its original parent at its original bounds and
                // deletes the positions file.
                Press("Reset positions");
                Assert.Same(home, prices.parent);
                Assert.Equal(start, prices.worldBound);
                Assert.False(File.Exists(PosFile));

                // The home parent is scaled to 0.5; start is measured only after a first drag, so
                // the checked drag begins from the panel's dragged state.
                home.style.scale = new Scale(new Vector3(0.5f, 0.5f, 1f));
                Drag(prices, Inside(prices), Inside(prices) + new Vector2(20f, 0f));
                start = prices.worldBound;
                Drag(prices, Inside(prices), Inside(prices) + new Vector2(200f, 100f));
                // A pointer movement of 200 by 100 moves the panel 200 by 100 on screen, whatever
                // the parent's scale.
                Assert.Equal(start.x + 200f, prices.worldBound.x, 0.01f);
                Assert.Equal(start.y + 100f, prices.worldBound.y, 0.01f);
            }
            finally
            {
                home.style.scale = StyleKeyword.Null;
                Screen.HostSetSize(1920, 1080);
                F.Run(0.1f);
                DraggableOff();
            }
        }

        [Fact]
        public void J22_ElementScaleAndHideFromTheHudPageAndResetAll()
        {
            // 2.1 s lets the discovery pass list the HUD elements shown on the page.
            F.Run(2.1f);
            VisualElement topLeft = Part("m_topLeftContainer");
            Assert.Contains(("m_topLeftContainer", "Top Left Panel"), F.Manager.GetDiscoveredHudElements());
            Assert.Contains(("pinnedProducts", "Pinned Products"), F.Manager.GetDiscoveredHudElements());
            try
            {
                // Each click is 5 %: two clicks give +10 %, a scale of 1.1, and a stored value of
                // 10.
                Ui.Step(F.Window, "Top Left Panel", "+", 2);
                Assert.Equal(1.1f, ScaleOf(topLeft), 3);
                Assert.Contains(Ui.RowOf(F.Window, "Top Left Panel").AllChildren.OfType<Label>(), l => l.Text == "+10 %");
                Assert.Contains("m_topLeftContainer=10", Read(SettingsFile("hud_scales.txt")));

                // The row's first toggle hides the panel with display None and records it in the
                // hidden file.
                Ui.Click(Ui.All(Ui.RowOf(F.Window, "Top Left Panel")).OfType<Toggle>().First());
                Assert.True(Hidden(topLeft));
                Assert.Contains("m_topLeftContainer", Read(SettingsFile("hud_hidden.txt")));
            }
            finally { ResetLook(); }
            // After Reset scales and Show all, scale and display are back to normal, both files
            // are deleted and no toggle in the row is on.
            Assert.Equal(1f, ScaleOf(topLeft));
            Assert.False(Hidden(topLeft));
            Assert.False(File.Exists(SettingsFile("hud_scales.txt")));
            Assert.False(File.Exists(SettingsFile("hud_hidden.txt")));
            Assert.DoesNotContain(Ui.All(Ui.RowOf(F.Window, "Top Left Panel")).OfType<Toggle>(), t => t.IsOn);
        }

        [Fact]
        public void J23_NotificationTabSizeAndBackgroundPlate()
        {
            F.Run(2.1f);
            var tabs = (IEnumerable<NotificationsTab>)((NotificationsHud)Get(Hud, "m_notificationsHud")).Tabs;
            VisualElement alerts = tabs.First(t => t.TabKey == "AlertsHudTab").RootElement;
            // Current sizes are taken as the baseline so that the test holds whatever sizes were
            // saved before.
            int h = Layout.GetNotifTabHeight("AlertsHudTab"), w = Layout.GetNotifTabWidth("AlertsHudTab");
            try
            {
                // One click changes a size by 20: the height grows and the width shrinks, and the
                // file stores "key=height,width".
                Ui.Step(F.Window, "Alerts: height", "+");
                Ui.Step(F.Window, "Alerts: width", "-");
                Assert.Equal(h + 20f, alerts.style.minHeight.value.value);
                Assert.Equal(w - 20f, alerts.worldBound.width);
                Assert.Contains($"AlertsHudTab={h + 20},{w - 20}", Read(SettingsFile("hud_notif_heights.txt")));
            }
            finally
            {
                Ui.Step(F.Window, "Alerts: height", "-");
                Ui.Step(F.Window, "Alerts: width", "+");
            }

            VisualElement notifButtons = Part("m_notificationsButtons");
            Set("Background plate behind the notifications", false);
            // The plate is the descendant of the top-left container whose children include an
            // element with the "window" class.
            VisualElement plate = Descendants(Part("m_topLeftContainer")).First(e => e.Children().Any(c => c.ClassListContains("window")));
            Assert.True(Hidden(plate));
            // When the plate is shown, it sits inside the notification buttons, next to the
            // research panel.
            Set("Background plate behind the notifications", true);
            Assert.False(Hidden(plate));
            Assert.Same(notifButtons, plate.parent);
            Assert.Same(notifButtons, Part("m_researchPanel").parent);
            // A second off/on round shows that toggling again still works after the plate has been
            // moved.
            Set("Background plate behind the notifications", false);
            Assert.True(Hidden(plate));
            Set("Background plate behind the notifications", true);
            Assert.False(Hidden(plate));
        }

        [Fact]
        public void J24_OverlayHiddenInPhotoModeAndOverFullscreenWindows()
        {
            VisualElement overlay = EnsureOverlay();
            UiRoot ui = HudDragManipulator.UiRootRef;
            var worldMap = new WorldMapWindow(F.Resolve<TravelingFleetManager>());
            // The full-screen setting is off first, so world map windows must hide the overlay.
            Set("Show the HUD over full-screen windows", false);
            try
            {
                // Hiding the whole UI, as in photo mode, hides the overlay.
                ui.SetUiVisibility(false);
                F.Run(0.05f);
                Assert.True(Hidden(overlay));
                ui.SetUiVisibility(true);
                F.Run(0.05f);
                Assert.False(Hidden(overlay));

                // The overlay is hidden right on opening, before any frame passes, and stays
                // hidden after one.
                worldMap.Open(ui);
                Assert.True(Hidden(overlay));
                F.Run(0.05f);
                Assert.True(Hidden(overlay));
                worldMap.Close();
                F.Run(0.05f);
                Assert.False(Hidden(overlay));

                // With the setting on, the overlay stays visible over the world map.
                Set("Show the HUD over full-screen windows", true);
                worldMap.Open(ui);
                F.Run(0.05f);
                Assert.False(Hidden(overlay));
            }
            finally
            {
                worldMap.Close();
                ui.SetUiVisibility(true);
                Set("Show the HUD over full-screen windows", false);
                F.Run(0.05f);
            }
        }

        [Fact]
        public void J25_ExternalHudElementJoinsTheLayout()
        {
            var panel = new VisualElement();
            // An absolutely placed 120 by 40 panel at (300,400), standing in for another mod's
            // element.
            IStyle st = panel.style;
            (st.position, st.left, st.top, st.width, st.height) = (Position.Absolute, 300f, 400f, 120f, 40f);
            HudDragManipulator.UiRootRef.RootElement.Add(panel);
            try
            {
                Assert.True(F.Manager.IsExternalHudElement("earlyMod_panel")); // queued by the fixture before Initialize
                F.Manager.RegisterExternalHudElement("otherMod_panel", "Other mod panel", panel);
                Assert.True(F.Manager.IsExternalHudElement("otherMod_panel"));
                F.Run(2.1f);
                // Four clicks at 5 % each give a scale of 1.2.
                Ui.Step(F.Window, "Other mod panel", "+", 4);
                Assert.Equal(1.2f, ScaleOf(panel), 3);

                // Kept through a new discovery of the HUD, draggable once the drag manager is on.
                DraggableOn();
                Assert.Contains(("otherMod_panel", "Other mod panel"), F.Manager.GetDiscoveredHudElements());
                Assert.Equal(1.2f, ScaleOf(panel), 3);
                // The pointer goes down at (310,410), inside the panel's placed bounds.
                Drag(panel, new Vector2(310f, 410f), new Vector2(360f, 410f));
                Assert.Contains("otherMod_panel=", Read(PosFile));

                // Registered again with a new element: the new one gets the saved place and the drag.
                var again = new VisualElement();
                (again.style.position, again.style.width, again.style.height) = (Position.Absolute, 120f, 40f);
                // A new element registered under the same key takes the saved left position and
                // gets the drag handler.
                HudDragManipulator.UiRootRef.RootElement.Add(again);
                F.Manager.RegisterExternalHudElement("otherMod_panel", "Other mod panel", again);
                Assert.Equal(panel.resolvedStyle.left, again.resolvedStyle.left, 0.01f);
                float from = again.worldBound.x;
                Drag(again, new Vector2(from + 5f, again.worldBound.y + 5f), new Vector2(from + 55f, again.worldBound.y + 5f));
                Assert.Equal(from + 50f, again.worldBound.x, 0.01f);
                again.RemoveFromHierarchy();
                // The original panel is registered again so that the unregister below acts on it.
                F.Manager.RegisterExternalHudElement("otherMod_panel", "Other mod panel", panel);

                // After unregistering, the key is neither external nor discovered, and a drag
                // leaves the panel where it is.
                F.Manager.UnregisterExternalHudElement("otherMod_panel");
                Assert.False(F.Manager.IsExternalHudElement("otherMod_panel"));
                Assert.DoesNotContain(F.Manager.GetDiscoveredHudElements(), e => e.key == "otherMod_panel");
                float x = panel.worldBound.x;
                Drag(panel, new Vector2(x + 5f, 410f), new Vector2(x + 100f, 410f));
                Assert.Equal(x, panel.worldBound.x);
            }
            finally
            {
                F.Manager.UnregisterExternalHudElement("otherMod_panel");
                Press("Reset scales");
                DraggableOff();
                panel.RemoveFromHierarchy();
            }
        }

        /// <summary>
        /// A handler that never consumes escape; two instances are needed to clear them in a
        /// different order from the one they were added in.
        /// </summary>
        private sealed class EscHandler : Mafi.Unity.IRootEscapeHandler
        {
            public bool OnEscape() => false;
        }

        [Fact]
        public void J26_OutOfOrderEscHandlerErrorIsSilenced()
        {
            var input = F.Resolve<UnityInputMgr>();
            var first = new EscHandler();
            var second = new EscHandler();
            // The console is redirected so that the test can read what the log prints; the
            // original writer is restored before the asserts.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                input.AddRootEscapeHandler(first);
                input.AddRootEscapeHandler(second);
                // The first handler is cleared before the second, the reverse of the order in
                // which they were added.
                input.ClearRootEscapeHandler(first);
                input.ClearRootEscapeHandler(second);
                Log.Error("Another error");
            }
            finally { Console.SetOut(console); }
            // The game's out-of-order message is silenced while other errors still print, and the
            // first handler is removed anyway.
            Assert.DoesNotContain("Clearing esc handlers out of order", log.ToString());
            Assert.Contains("[Error] Another error", log.ToString());
            Assert.DoesNotContain(first, input.EscapeHandlers);
        }

        // ---- J21 rules: drag, anchor, files, snapshot ----

        [Fact]
        public void Drag_IgnoredWhenLockedWithoutTheModifierOrWithAnotherButton()
        {
            DraggableOn();
            VisualElement prices = Part("m_priceDisplaysContainer");
            Rect start = prices.worldBound;
            try
            {
                Vector2 from = Inside(prices), to = from + new Vector2(80f, 0f);
                // No move without the modifier, none with button 1, and none while locked; nothing
                // is written to the positions file either.
                Drag(prices, from, to, modifier: false);
                Drag(prices, from, to, button: 1);
                Set(LOCK, true);
                Drag(prices, from, to);
                Assert.Equal(start, prices.worldBound);
                Assert.DoesNotContain("m_priceDisplaysContainer", Read(PosFile));

                Set(LOCK, false);
                // A drag of 5000 px is clamped so the panel's far edge ends 10 px past the screen:
                // xMax 1930 and yMax 1090.
                Drag(prices, Inside(prices), Inside(prices) + new Vector2(5000f, 5000f));
                Assert.Equal(1920f + 10f, prices.worldBound.xMax, 0.01f);
                Assert.Equal(1080f + 10f, prices.worldBound.yMax, 0.01f);
            }
            finally
            {
                Set(LOCK, false);
                DraggableOff();
            }
        }

        [Fact]
        public void PinnedPanel_AnchorsToANearEdgeAndKeepsItWhenTheScreenResizes()
        {
            Action reopen = CloseSettingsWindow();
            // An empty import clears any anchor left behind by an earlier test.
            HudDragManipulator.ImportAnchorState("");
            PinnedReset();
            // One pinned row gives the panel some size to drag.
            Pin(50);
            DraggableOn();
            VisualElement panel = Pinned.RootElement;
            // Private static path of the anchor file on the drag manipulator.
            string anchorFile = (string)Get(typeof(HudDragManipulator), "AnchorFile");
            try
            {
                // A drag into open space sets no anchor and writes no anchor file.
                Drag(panel, Inside(panel), Inside(panel) + new Vector2(-400f, 200f));
                Assert.False(File.Exists(anchorFile));
                // The gap is measured so that this drag stops exactly 20 px from the right edge,
                // giving xMax 1900 and "right=20".
                float gap = 1920f - panel.worldBound.xMax;
                Drag(panel, Inside(panel), Inside(panel) + new Vector2(gap - 20f, 0f));
                Assert.Equal(1900f, panel.worldBound.xMax, 0.01f);
                Assert.Equal("right=20", Read(anchorFile).Trim());

                // At a width of 2560 the panel keeps its 20 px gap, so xMax is 2540.
                Screen.HostSetSize(2560, 1440);
                F.Run(0.1f);
                Assert.Equal(2540f, panel.worldBound.xMax, 0.01f);
                Screen.HostSetSize(1920, 1080);
                F.Run(0.1f);
                Assert.Equal(1900f, panel.worldBound.xMax, 0.01f);

                // Dragging 300 px away from the edge drops the anchor and deletes its file.
                Drag(panel, Inside(panel), Inside(panel) + new Vector2(-300f, 0f));
                Assert.False(File.Exists(anchorFile));
            }
            finally
            {
                Screen.HostSetSize(1920, 1080);
                F.Run(0.1f);
                HudDragManipulator.ImportAnchorState("");
                DraggableOff();
                UnpinAll();
                reopen();
            }
        }

        [Fact]
        public void SavedFiles_AreReadBackWhenTheHudAttaches()
        {
            // Switched on and off again shortly before: that switch-on's attach passes must not run for the next one.
            Set(DRAG, true);
            // Six seconds let every attach pass of this earlier switch-on finish before dragging
            // is switched off.
            F.Run(6f);
            Set(DRAG, false);
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile("x"))!);
            // Saved at 960 by 540, so the position 100,50 is doubled to 200,100 on the test's 1920
            // by 1080 screen.
            File.WriteAllLines(PosFile, new[]
                { "screenWidth=960", "screenHeight=540", "m_priceDisplaysContainer=100,50", "junk", "calendar_child1=1,2,3", "pinnedProducts=a,b" });
            // 20 becomes a scale of 1.2.
            File.WriteAllLines(SettingsFile("hud_scales.txt"), new[] { "m_topLeftContainer=20", "toolbar=big", "" });
            // The calendar child ends up not hidden, and the hidden file is rewritten with only
            // m_notificationsButtons.
            File.WriteAllLines(SettingsFile("hud_hidden.txt"), new[] { "calendar_child0", "", "m_notificationsButtons" });
            // Alerts take 700 and 520; Goals has unreadable values and keeps 500 and 440.
            File.WriteAllLines(SettingsFile("hud_notif_heights.txt"), new[] { "AlertsHudTab=700,520", "GoalsHudTab=x,y" });
            var tabs = ((NotificationsHud)Get(Hud, "m_notificationsHud")).Tabs;
            try
            {
                DraggableOn();
                Assert.Equal(new Vector2(200f, 100f), Part("m_priceDisplaysContainer").worldBound.position);
                Assert.Equal(1.2f, ScaleOf(Part("m_topLeftContainer")), 3);
                Assert.True(Hidden(Part("m_notificationsButtons")));
                Assert.False(Hidden(Part("m_calendarControls").Children().First()));
                Assert.Equal("m_notificationsButtons", Read(SettingsFile("hud_hidden.txt")).Trim());
                Assert.Equal(700f, tabs[0].RootElement.style.minHeight.value.value);
                Assert.Equal(520f, tabs[0].RootElement.style.width.value.value);
                Assert.Equal(500f, tabs[1].RootElement.style.minHeight.value.value);
                Assert.Equal(440f, tabs[1].RootElement.style.width.value.value);
            }
            finally
            {
                DraggableOff();
                ResetLook();
                // The Alerts tab is set back to 500 by 440, the sizes the Goals tab shows by
                // default.
                Layout.SetNotifTabHeight("AlertsHudTab", 500);
                Layout.SetNotifTabWidth("AlertsHudTab", 440);
            }
        }

        [Fact]
        public void StatusBar_ChildScaleIsRelativeToTheBarAndAHiddenBarKeepsItsChildren()
        {
            F.Run(2.1f);
            VisualElement bar = Part("m_statusBar");
            // The bar's second child.
            VisualElement electricity = bar.Children().ElementAt(1);
            try
            {
                // A child's setting is its total scale. With the bar at 1.2 and Electricity set to
                // 1.2, the child's own scale is 1.
                Ui.Step(F.Window, "Main Stats", "+", 4);
                Ui.Step(F.Window, "Electricity", "+", 4);
                Assert.Equal(1.2f, ScaleOf(bar), 3);
                Assert.Equal(1f, ScaleOf(electricity), 3);
                // Six clicks make 1.3 in total, so the child's own scale is 1.3 / 1.2.
                Ui.Step(F.Window, "Electricity", "+", 2);
                Assert.Equal(1.3f / 1.2f, ScaleOf(electricity), 3);
                // With the bar back at 1, the child's own scale is the full 1.3.
                Ui.Step(F.Window, "Main Stats", "-", 4);
                Assert.Equal(1.3f, ScaleOf(electricity), 3);

                // Hiding the bar uses visibility Hidden, not display None, so its children stay
                // visible.
                Ui.Click(Ui.All(Ui.RowOf(F.Window, "Main Stats")).OfType<Toggle>().First());
                Assert.Equal(Visibility.Hidden, bar.resolvedStyle.visibility);
                Assert.Equal(Visibility.Visible, electricity.resolvedStyle.visibility);
                Assert.False(Hidden(bar));
            }
            finally { ResetLook(); }
            Assert.Equal(Visibility.Visible, bar.resolvedStyle.visibility);
            Assert.Equal(1f, ScaleOf(electricity));
        }

        [Fact]
        public void LayoutSnapshot_ProfileRoundTripAndParsing()
        {
            // Private static path of the profile file on the mod manager.
            string snapshotFile = (string)Get(typeof(M), "ProfileLayoutFile");
            DraggableOn();
            VisualElement prices = Part("m_priceDisplaysContainer");
            Rect start = prices.worldBound;
            try
            {
                Drag(prices, Inside(prices), Inside(prices) + new Vector2(40f, 30f));
                Layout.SetElementScale("m_topLeftContainer", 10);
                Layout.SetElementHidden("toolbar", true);
                Layout.SetNotifTabHeight("GoalsHudTab", 640);
                F.Manager.SaveProfile();
                string snapshot = Read(snapshotFile);
                // The profile has [POS], [SCALE], [HIDDEN] and [NOTIF] sections with "\n" line
                // ends; the Goals width keeps its 440.
                Assert.Contains($"[POS]\nm_priceDisplaysContainer={start.x + 40f},{start.y + 30f}\n[SCALE]\nm_topLeftContainer=10\n[HIDDEN]\ntoolbar\n[NOTIF]", snapshot);
                Assert.Contains("GoalsHudTab=640,440", snapshot);

                Press("Reset positions");
                ResetLook();
                Layout.SetNotifTabHeight("GoalsHudTab", 500);
                // Loading after a full reset restores the position, the 1.1 scale, the hidden
                // toolbar and the 640 height.
                F.Manager.LoadProfile();
                Assert.Equal(start.x + 40f, prices.worldBound.x, 0.01f);
                Assert.Equal(1.1f, ScaleOf(Part("m_topLeftContainer")), 3);
                Assert.True(Hidden(Part("m_toolbar")));
                Assert.Equal(640, Layout.GetNotifTabHeight("GoalsHudTab"));

                // Windows line ends, junk lines and a section for nothing.
                File.WriteAllText(snapshotFile, "[POS]\r\nm_priceDisplaysContainer=7,8\r\nbad=1\r\nx\r\n[SCALE]\r\nm_statusBar=oops\r\n" +
                    "m_notificationsButtons=-20\r\n[HIDDEN]\r\n[NOTIF]\r\nGoalsHudTab=620\r\n[ANCHOR]\r\nbottom=12\r\n");
                // The new file leaves out m_topLeftContainer and has an empty hidden section, so
                // the earlier scale and hidden state are gone; loading replaces them.
                F.Manager.LoadProfile();
                Assert.Equal(new Vector2(7f, 8f), prices.worldBound.position);
                Assert.Equal(1f, ScaleOf(Part("m_topLeftContainer")));
                // -20 gives a scale of 0.8, a notification entry with one value sets only the
                // height, and the [ANCHOR] section is imported.
                Assert.Equal(0.8f, ScaleOf(Part("m_notificationsButtons")), 3);
                Assert.False(Hidden(Part("m_toolbar")));
                Assert.Equal(620, Layout.GetNotifTabHeight("GoalsHudTab"));
                Assert.Equal(440, Layout.GetNotifTabWidth("GoalsHudTab"));
                Assert.Equal("bottom=12", HudDragManipulator.ExportAnchorState());
            }
            finally
            {
                // The anchor that the file imported is cleared again.
                HudDragManipulator.ImportAnchorState("");
                DraggableOff();
                ResetLook();
                Layout.SetNotifTabHeight("GoalsHudTab", 500);
                File.Delete(snapshotFile);
            }
        }

        [Theory]
        [InlineData(1400f, 600f, true)]
        [InlineData(1300f, 600f, false)]
        [InlineData(1400f, 500f, false)]
        public void OverlayGuard_HidesBehindAWindowCoveringMostOfTheScreen(float width, float height, bool hides)
        {
            // The settings window is closed first, since it covers most of the screen and would
            // hide the overlay on its own.
            Action reopen = CloseSettingsWindow();
            VisualElement overlay = EnsureOverlay();
            var window = new Mafi.Unity.UiToolkit.Library.Window(new LocStrFormatted("Big"));
            // Of the three cases, only 1400 by 600 hides the overlay; a width of 1300 or a height
            // of 500 does not.
            window.WindowSize(new Px(width), new Px(height));
            try
            {
                Assert.False(Hidden(overlay));
                window.Open(HudDragManipulator.UiRootRef);
                F.Run(0.05f);
                Assert.Equal(hides, Hidden(overlay));
                window.Close();
                F.Run(0.05f);
                Assert.False(Hidden(overlay));
            }
            finally
            {
                window.Close();
                reopen();
            }
        }

        // ---- J27-J32: pinned products ----

        [Fact]
        public void J27_PinnedColumnLayout()
        {
            PinnedReset();
            // 25 rows with the default settings split into columns of 13 and 12.
            PinMany(Enumerable.Range(1, 25).Select(i => (long)i).ToArray());
            try
            {
                Assert.Equal(new[] { 13, 12 }, ColumnSizes());
                Set("All rows in one column", true);
                Assert.Equal(new[] { 25 }, ColumnSizes());
                Set("All rows in one column", false);
                Assert.Equal(new[] { 13, 12 }, ColumnSizes());

                // A limit of 20 gives 20 and 5; one "+" gives 21 and 4, and a new pin lands in the
                // second column without waiting.
                Set("Limit the rows per column", true);
                Assert.Equal(new[] { 20, 5 }, ColumnSizes());
                Ui.Step(F.Window, "Rows per column", "+");
                Assert.Equal(21, M.PinnedPerColumnLimit);
                Assert.Equal(new[] { 21, 4 }, ColumnSizes());
                Pin(1);
                Assert.Equal(new[] { 21, 5 }, ColumnSizes());
            }
            finally
            {
                Ui.Step(F.Window, "Rows per column", "-");
                Set("Limit the rows per column", false);
                UnpinAll();
            }
        }

        [Fact]
        public void PinnedColumns_LimitIsClampedAndAtMostFourColumns()
        {
            PinnedReset();
            PinMany(Enumerable.Range(1, 50).Select(i => (long)i).ToArray());
            try
            {
                // A limit of 5 is raised to 10; with at most four columns, the last one takes the
                // remaining 20 of the 50 rows.
                M.PinnedPerColumnLimit = 5;
                Set("Limit the rows per column", true);
                Assert.Equal(new[] { 10, 10, 10, 20 }, ColumnSizes());
                // The static is assigned directly, so ApplyNow is needed; 40 is lowered to 35,
                // leaving 15 for the second column.
                M.PinnedPerColumnLimit = 40;
                PinnedProductsPatch.ApplyNow();
                Assert.Equal(new[] { 35, 15 }, ColumnSizes());
                Set("All rows in one column", true);
                Assert.Equal(new[] { 50 }, ColumnSizes());
            }
            finally
            {
                Set("All rows in one column", false);
                Set("Limit the rows per column", false);
                UnpinAll();
            }
        }

        /// <summary>
        /// The four bar colours that the fill bands are compared against.
        /// </summary>
        private static readonly Color Red = new Color32(0xCD, 0x3C, 0x32, 0xFF), Orange = new Color32(0xE8, 0x8C, 0x23, 0xFF),
            Yellow = new Color32(0xE9, 0xCD, 0x37, 0xFF), Green = new Color32(0x5F, 0xC3, 0x4B, 0xFF);

        [Fact]
        public void J28_BarColoursByFill()
        {
            // The default capacity is 100, so each stored value is also its fill percentage.
            PinnedReset();
            // Band edges, a product without storage capacity and one stored above it.
            var rows = new[] { Pin(20), Pin(21), Pin(40), Pin(41), Pin(60), Pin(61), Pin(5, 0), Pin(500) };
            try
            {
                // Up to 20 is red, 21 to 40 orange, 41 to 60 yellow and 61 upward green; a row
                // with no capacity is red, and 500 over a capacity of 100 is green.
                Set("Colour the bars by fill", true);
                F.Run(1.1f);
                Assert.Equal(new[] { Red, Orange, Orange, Yellow, Yellow, Green, Red, Green },
                    rows.Select(r => Bar(r).style.backgroundColor.value));
                // When colouring is off, every bar goes back to the game's BAR_COLOR.
                Set("Colour the bars by fill", false);
                F.Run(1.1f);
                Assert.All(rows, r => Assert.Equal(PinnedRowBase.BAR_COLOR, Bar(r).style.backgroundColor.value));
            }
            finally
            {
                Set("Colour the bars by fill", false);
                UnpinAll();
            }
        }

        [Fact]
        public void J29_CompactRows()
        {
            PinnedReset();
            MaintenanceHud maintenance = Hud.Maintenance;
            // A maintenance row is added if none exists, so compact mode can be checked on it too.
            if (maintenance.Rows.Count == 0)
                maintenance.AddRow(new LocStrFormatted("Maintenance"), () => new QuantityLarge(30), new QuantityLarge(100));
            maintenance.RefreshStatistics();
            var row = Pin(40);
            // The row's chart is a private field of PinnedRowBase.
            VisualElement chart = ((UiComponent)Get(row, "m_chart", typeof(PinnedRowBase))).RootElement;
            try
            {
                // Compact rows are 80 wide with the chart hidden, the maintenance row included;
                // normal rows are 122 wide.
                Set("Compact rows", true);
                F.Run(1.1f);
                Assert.Equal(80f, row.RootElement.worldBound.width);
                Assert.True(Hidden(chart));
                Assert.Equal(80f, maintenance.Rows[0].RootElement.worldBound.width);
                Set("Compact rows", false);
                F.Run(1.1f);
                Assert.Equal(122f, row.RootElement.worldBound.width);
                Assert.False(Hidden(chart));
                Assert.Equal(122f, maintenance.Rows[0].RootElement.worldBound.width);
            }
            finally
            {
                Set("Compact rows", false);
                UnpinAll();
            }
        }

        [Fact]
        public void J30_OnlyLowProductsShown()
        {
            PinnedReset();
            // Capacity 100, so eleven rows are at 60 % or less; the ten lowest leave out the 60.
            var rows = PinMany(90, 55, 5, 61, 30, 60, 12, 45, 50, 33, 20, 25, 15);
            bool[] Shown() => rows.Select(r => !Hidden(r.RootElement)).ToArray();
            try
            {
                Set("Show only products that run low", true);
                F.Run(1.1f);
                // Eleven rows at 60 % or less; the ten lowest show.
                Assert.Equal(new[] { false, true, true, false, true, false, true, true, true, true, true, true, true }, Shown());
                // One "+" raises the limit to 11, so the 60 row shows as well.
                Ui.Step(F.Window, "Most low products shown", "+");
                F.Run(1.1f);
                Assert.Equal(new[] { false, true, true, false, true, true, true, true, true, true, true, true, true }, Shown());

                // A limit of 3 set directly still shows 10 rows.
                M.PinnedLowOnlyLimit = 3;
                F.Run(1.1f);
                Assert.Equal(10, Shown().Count(s => s));
                Set("Show only products that run low", false);
                F.Run(1.1f);
                Assert.All(Shown(), Assert.True);
            }
            finally
            {
                Set("Show only products that run low", false);
                UnpinAll();
            }
        }

        [Fact]
        public void J31_AutoSortOrdersRowsByTheChosenMode()
        {
            PinnedReset();
            // Fills: 10 of 100 is 10 %, 50 of 1000 is 5 %, and 30 of 40 is 75 %.
            Pin(10, 100); Pin(50, 1000); Pin(30, 40);
            try
            {
                // Each "+" moves to the next mode: quantity high to low, quantity low to high,
                // fill high to low (30, 10, 50) and fill low to high (50, 10, 30).
                foreach (long[] order in new[] { new long[] { 50, 30, 10 }, new long[] { 10, 30, 50 }, new long[] { 30, 10, 50 }, new long[] { 50, 10, 30 } })
                {
                    Ui.Step(F.Window, "Sort the rows", "+");
                    F.Run(1.1f);
                    Assert.Equal(order, Order());
                }
                // Four "-" clicks turn sorting off, and the rows fall back to pin order: 10, 50,
                // 30.
                Ui.Step(F.Window, "Sort the rows", "-", 4);
                Assert.False(M.PinnedSortedEnabled || M.PinnedSortedLowHighEnabled || M.PinnedSortedByStorageEnabled || M.PinnedSortedByStorageLowHighEnabled);
                F.Run(1.1f);
                Assert.Equal(new long[] { 10, 50, 30 }, Order());
            }
            finally { UnpinAll(); }
        }

        [Fact]
        public void Sort_NearlyEqualRowsKeepTheirPlaceAndADraggedColumnIsLeftAlone()
        {
            PinnedReset();
            // 100 and 104 count as nearly equal, so sorting keeps their pin order after the 120.
            Pin(100); Pin(104); Pin(120);
            try
            {
                Ui.Step(F.Window, "Sort the rows", "+");
                F.Run(1.1f);
                Assert.Equal(new long[] { 120, 100, 104 }, Order());

                // A reorder that is not yet dropped, like a drag in progress, is left alone by the
                // sort pass.
                Pinned.ProductsColumn.Reorder(0, 2, dropNow: false);
                F.Run(1.1f);
                Assert.Equal(new long[] { 100, 104, 120 }, Order());
                // Once the drop happens, the next pass sorts the rows again.
                Pinned.ProductsColumn.Reorder(2, 2);
                F.Run(1.1f);
                Assert.Equal(new long[] { 120, 100, 104 }, Order());
            }
            finally
            {
                Ui.Step(F.Window, "Sort the rows", "-");
                UnpinAll();
            }
        }

        [Fact]
        public void J32_StoredQuantityCorrection()
        {
            PinnedReset();
            var products = F.Resolve<IProductsManager>();
            var assets = F.Resolve<IAssetTransactionManager>();
            // The row starts with 40 units of unavailable stock.
            var row = Pin(40);
            ProductStats stats = products.GetStatsFor(row.Product);
            var buffer = new ProductBuffer(new Quantity(500), row.Product);
            // 70 units sit in a buffer that the assets manager is told about below.
            buffer.StoreAsMuchAs(new Quantity(70));
            try
            {
                // The row shows available and unavailable stock together.
                stats.StoredAvailableQuantityChange(new Quantity(5), false);
                Pinned.RenderUpdate();
                Assert.Equal("45", row.ValueText);

                // Once after a load, the available stock is set to what the global buffers hold.
                assets.AddGlobalBuffer(buffer);
                PinnedProductsRefresh.SetDependencies(products, assets);
                int recorded = stats.StoredQuantityTotalStats.Values.Count;
                // 30.1 s covers the correction pass: the available stock is set to the buffer's
                // 70, making a total of 70 + 40 = 110, and a new history value is recorded.
                F.Run(30.1f);
                Assert.Equal(70, stats.StoredAvailableQuantity.Value);
                Assert.Equal(new QuantityLarge(110), stats.StoredQuantityTotalStats.Current);
                Assert.True(stats.StoredQuantityTotalStats.Values.Count > recorded);
                Pinned.RenderUpdate();
                Assert.Equal("110", row.ValueText);
            }
            finally
            {
                // The buffer is removed and the available stock is zeroed before UnpinAll clears
                // the unavailable part.
                assets.RemoveGlobalBuffer(buffer);
                stats.StoredAvailableQuantityChange(new Quantity(-(int)stats.StoredAvailableQuantity.Value), false);
                UnpinAll();
            }
        }
    }
}
