/*
 * Lets the player enlarge a shared mod window by dragging a dot grip in its bottom right corner,
 * and keeps the extra width and height as a two-element int array on the AppDomain so every copy
 * of this class in the process shares one size. AttachGrip builds the grip, wires its pointer
 * callbacks and installs a one-time Harmony prefix that stops camera edge panning while a pointer
 * is captured. Pointer down records the start point and the current size, each move passes that
 * base plus the pointer offset to Apply, and pointer up saves to disk and runs every registered
 * refresh handler. Apply clamps the size to the visible panel and lays out at most once per frame
 * during a drag. The size array is read from a key=value text file the first time anything asks
 * for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;
using UnityEngine.UIElements;

namespace CyleRio.Overlord {
    /// <summary>
    /// Resize support for the Overlord window. A dot grip sits at the bottom
    /// right of the frame, and dragging it makes the frame bigger so text that
    /// does not fit on one line fits on the next.
    ///
    /// Mods read ExtraWidth and ExtraHeight when they rebuild, and may register
    /// a refresh handler that runs when the size changes.
    ///
    /// The size is kept on the AppDomain and saved to disk so it survives
    /// loading a different save.
    /// </summary>
    public static class OverlordResize {
        /// <summary>
        /// AppDomain data is keyed by plain strings, so any copy of this class using the same key
        /// reads and writes the same slot: the size slot holds an int[2] of width then height, and
        /// the handler slot holds a dictionary from mod id to refresh action.
        /// </summary>
        private const string SizeKey = "CyleRio_Overlord_ExtraSize";
        private const string HandlerKey = "CyleRio_Overlord_ResizeHandlers";
        /// <summary>
        /// Harmony owner id, which EnsureCameraPatch also looks for among existing prefixes to tell
        /// whether the camera is already patched.
        /// </summary>
        private const string CameraPatchId = "com.cylerio.overlordresizecamera";

        // The dot grip. Six little white square dots in a triangle in the
        // bottom right corner, so it reads as a resize grip and not as a piece
        // of the window frame.
        private const int GripBox = 22;
        /// <summary>
        /// GripBox is the side of the square grip and DotBox the side of each dot; with dots placed
        /// at offsets 3, 9 and 15 the last one ends at 18, inside the 22-unit grip.
        /// </summary>
        private const int DotBox = 3;

        // How the dots look. The dots are faint so the grip does not advertise
        // itself on every frame, and they brighten when the pointer is over the
        // grip so it reads as interactive.
        private const float DotAlphaIdle = 0.5f;
        private const float DotAlphaHover = 1f;
        /// <summary>
        /// Shared flag so IsDragging also reports a drag started by another copy of the class.
        /// </summary>
        private const string DragKey = "CyleRio_Overlord_DragActive";

        /// <summary>
        /// Only one grip and window are tracked at a time; AttachGrip overwrites both.
        /// </summary>
        private static UiComponent s_grip;
        private static OverlordWindow s_window;
        /// <summary>
        /// Captured at pointer down; each move computes the size from these and the total pointer
        /// offset rather than adding up small steps.
        /// </summary>
        private static Vector2 s_dragStart;
        private static int s_dragBaseWidth;
        private static int s_dragBaseHeight;
        private static bool s_cameraPatchTried;

        /// <summary>
        /// -1 means no drag; otherwise it is the id of the pointer the grip has captured, and
        /// IsDragging, Apply and EdgePanPrefix all test it.
        /// </summary>
        private static int s_pointerId = -1;
        /// <summary>
        /// Time.frameCount of the last layout done during a drag, used by Apply to skip further
        /// moves in the same frame.
        /// </summary>
        private static int s_lastApplyFrame = -1;

        /// <summary>True while the player is dragging the resize grip, either in
        /// this copy of the class or in any other that shares the AppDomain flag.</summary>
        public static bool IsDragging {
            get {
                if (s_pointerId >= 0) {
                    return true;
                }
                // The flag is stored boxed; null before it is first set, or any non-bool value,
                // counts as not dragging.
                object active = AppDomain.CurrentDomain.GetData(DragKey);
                return active is bool dragging && dragging;
            }
        }

        private static void SetDragActive(bool active) {
            AppDomain.CurrentDomain.SetData(DragKey, active);
        }

        /// <summary>The extra width in pixels. Mods read this to size themselves,
        /// and it reports zero until the player drags the grip.</summary>
        public static int ExtraWidth {
            get {
                // Current loads from disk on first use, so the first read of either property may
                // touch the file system.
                return Current()[0];
            }
        }

        /// <summary>The extra height in pixels.</summary>
        public static int ExtraHeight {
            get {
                return Current()[1];
            }
        }

        /// <summary>True when the window belongs to a mod, so the grip means
        /// something.</summary>
        public static bool SupportsResize(string modId) {
            return modId != null;
        }

        /// <summary>Register a mod's refresh function for size changes. While the
        /// grip is dragged only the active mod's handler runs, once per frame;
        /// every handler runs when the player lets go.</summary>
        public static void RegisterResizeHandler(string modId, Action handler) {
            if (modId == null || handler == null) {
                return;
            }
            // The dictionary is created on first registration and shared on the AppDomain;
            // registering the same mod id again replaces its earlier handler instead of adding a
            // second one.
            Dictionary<string, Action> handlers = AppDomain.CurrentDomain.GetData(HandlerKey) as Dictionary<string, Action>;
            if (handlers == null) {
                handlers = new Dictionary<string, Action>();
                AppDomain.CurrentDomain.SetData(HandlerKey, handlers);
            }
            handlers[modId] = handler;
        }

        /// <summary>Add the resize grip to a window's frame, replacing the grip
        /// of any earlier window.</summary>
        public static void AttachGrip(UiComponent frame, OverlordWindow window) {
            try {
                if (frame == null || window == null) {
                    return;
                }
                s_window = window;
                if (s_grip != null && s_grip.RootElement != null) {
                    // A fresh window gets a fresh grip. Using the old one would
                    // leave it attached to the window that was just closed.
                    s_grip.RootElement.RemoveFromHierarchy();
                }
                UiComponent grip = new UiComponent();
                VisualElement g = grip.RootElement;
                g.style.position = Position.Absolute;
                g.style.right = 5;
                g.style.bottom = 5;
                g.style.width = GripBox;
                g.style.height = GripBox;
                // Position picking makes the grip's own rectangle receive pointer events, while
                // the dots beneath it ignore them.
                g.pickingMode = PickingMode.Position;

                // Six white dots in a triangle. Each one is a small absolutely
                // placed square.
                AddDot(grip, 15, 2);
                AddDot(grip, 9, 8);
                AddDot(grip, 15, 8);
                AddDot(grip, 3, 14);
                AddDot(grip, 9, 14);
                AddDot(grip, 15, 14);

                grip.Tooltip(
                    OverlordHub.Tr(
                        "Drag to make this window bigger so longer text fits. Double-click to reset it to the default size." )
                        .AsLoc());

                // Capture on the grip's own element while the button is held. The
                // pointer can then wander over the game or another window and the up
                // event still comes back here, on the grip, so the drag never gets
                // stuck.
                g.RegisterCallback<PointerDownEvent>(OnPointerDown);
                g.RegisterCallback<PointerMoveEvent>(OnPointerMove);
                g.RegisterCallback<PointerUpEvent>(OnPointerUp);
                g.RegisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);

                // Enter and leave only change the dots' alpha; they do not affect drag state.
                g.RegisterCallback<PointerEnterEvent>(delegate {
                    SetDotAlpha(DotAlphaHover);
                });
                g.RegisterCallback<PointerLeaveEvent>(delegate {
                    SetDotAlpha(DotAlphaIdle);
                });

                frame.Add(grip);
                s_grip = grip;
                // Reset the pointer id and the shared drag flag every time a fresh
                // grip is attached so they cannot stay stuck across a hide and re-show.
                s_pointerId = -1;
                SetDragActive(false);
                // A window whose active mod id is null keeps the grip attached but hidden.
                UpdateGripVisibility(window.ActiveModId);
                // Runs on every attach but does its work only once per copy of the class.
                EnsureCameraPatch();
            } catch (Exception) {
                // The window simply does not get the grip, nothing else changes.
            }
        }

        private static void EnsureCameraPatch() {
            if (s_cameraPatchTried) {
                return;
            }
            // Set before the attempt, so a failed type or method lookup is not retried on later
            // attaches.
            s_cameraPatchTried = true;
            try {
                // Looked up by name at run time; if the type or method is not found the method
                // returns and edge panning is left alone.
                Type orbital = AccessTools.TypeByName("Mafi.Unity.Camera.OrbitalCameraModel");
                if (orbital == null) {
                    return;
                }
                MethodInfo target = AccessTools.Method(orbital, "processKeyboardAndEdgePan");
                if (target == null) {
                    return;
                }
                // Check the existing prefixes instead of keeping a flag of our
                // own, so a second copy of this class does not patch the camera
                // twice.
                Patches patchInfo = Harmony.GetPatchInfo(target);
                if (patchInfo != null && patchInfo.Prefixes != null) {
                    foreach (Patch p in patchInfo.Prefixes) {
                        if (p.owner == CameraPatchId) {
                            return;
                        }
                    }
                }
                MethodInfo prefix = typeof(OverlordResize).GetMethod(
                    "EdgePanPrefix", BindingFlags.Static | BindingFlags.NonPublic);
                if (prefix == null) {
                    return;
                }
                // Installs EdgePanPrefix under CameraPatchId so later checks in any copy can find
                // it by owner.
                new Harmony(CameraPatchId).Patch(target, prefix: new HarmonyMethod(prefix));
            } catch (Exception) {
                // The camera simply keeps its edge pan during a drag.
            }
        }

        /// <summary>
        /// Harmony prefix: returning true lets the camera method run normally, while returning
        /// false skips it and the method reports false through __result. It tests only this copy's
        /// pointer id, not the shared drag flag.
        /// </summary>
        private static bool EdgePanPrefix(ref bool __result) {
            // Stop the camera doing its edge pan while the grip is being
            // dragged, so resizing past the edge of the screen does not slide
            // the camera at the same time. The pointer id is cleared on pointer
            // up or when the capture is lost.
            if (s_pointerId < 0) {
                return true;
            }
            __result = false;
            return false;
        }

        /// <summary>Show the grip only on a window that can resize, keyed by
        /// which mod the window belongs to.</summary>
        public static void UpdateGripVisibility(string modId) {
            if (s_grip == null) {
                return;
            }
            try {
                // The grip is shown only when SupportsResize holds for the given mod id, that is
                // when the id is not null.
                s_grip.VisibleForRender(SupportsResize(modId));
            } catch (Exception) {
                // Leaving it visible is acceptable.
            }
        }

        /// <summary>Add one dot to the grip at a pixel position. Each dot is its own
        /// flat white square. pickingMode is Ignore so pointer events go to the
        /// grip itself.</summary>
        private static void AddDot(UiComponent grip, int x, int y) {
            UiComponent dot = new UiComponent();
            VisualElement d = dot.RootElement;
            d.style.position = Position.Absolute;
            d.style.left = x;
            d.style.top = y;
            d.style.width = DotBox;
            d.style.height = DotBox;
            // Dots start at the idle alpha so they match what the leave callback sets.
            d.style.backgroundColor = new StyleColor(new Color(1f, 1f, 1f, DotAlphaIdle));
            d.pickingMode = PickingMode.Ignore;
            grip.Add(dot);
        }

        /// <summary>Brighten or fade the grip's dots as one. Called from the
        /// grip's own pointer enter and leave callbacks.</summary>
        private static void SetDotAlpha(float alpha) {
            try {
                if (s_grip == null) {
                    return;
                }
                // Treats every child of the grip as a dot, which holds because AddDot is the only
                // thing that adds children to it.
                foreach (UiComponent dot in s_grip.AllChildren) {
                    dot.RootElement.style.backgroundColor = new StyleColor(new Color(1f, 1f, 1f, alpha));
                }
            } catch (Exception) {
                // Leaves the dots at their current alpha, nothing else changes.
            }
        }

        private static void OnPointerDown(PointerDownEvent evt) {
            // Only the primary button starts a drag or a reset.
            if (evt.button != 0 || s_grip == null || s_window == null) {
                return;
            }
            if (!SupportsResize(s_window.ActiveModId)) {
                return;
            }
            // A double click resets instead of dragging; s_pointerId is still -1 here, so Apply
            // takes its non-drag path and every handler runs.
            if (evt.clickCount >= 2) {
                // Back to the default size, and saved so it stays that size.
                Apply(0, 0);
                Save();
                evt.StopPropagation();
                return;
            }
            // The base size is read after the pointer id is set, and capture is taken last so
            // later moves and the up event come back to the grip.
            s_pointerId = evt.pointerId;
            SetDragActive(true);
            s_dragStart = evt.position;
            s_dragBaseWidth = ExtraWidth;
            s_dragBaseHeight = ExtraHeight;
            s_grip.RootElement.CapturePointer(evt.pointerId);
            evt.StopPropagation();
        }

        private static void OnPointerMove(PointerMoveEvent evt) {
            if (s_grip == null || evt.pointerId != s_pointerId) {
                return;
            }
            // A move without capture is ignored, so a pointer that lost capture cannot keep
            // resizing.
            if (!s_grip.RootElement.HasPointerCapture(evt.pointerId)) {
                return;
            }
            // Example: start at (500, 400) with base 120 by 0, pointer now at (560, 380), so delta
            // is (60, -20) and Apply gets (180, -20), where the height clamps to 0.
            Vector2 delta = (Vector2)evt.position - s_dragStart;
            Apply(
                s_dragBaseWidth + Mathf.RoundToInt(delta.x),
                s_dragBaseHeight + Mathf.RoundToInt(delta.y));
            evt.StopPropagation();
        }

        private static void OnPointerUp(PointerUpEvent evt) {
            if (s_grip == null || evt.pointerId != s_pointerId) {
                return;
            }
            if (!s_grip.RootElement.HasPointerCapture(evt.pointerId)) {
                return;
            }
            // The drag ends before the capture is released, so the capture-out event that the
            // release brings finds no drag and the end-of-drag steps run once.
            EndDrag();
            s_grip.RootElement.ReleasePointer(evt.pointerId);
            evt.StopPropagation();
        }

        /// <summary>Capture lost before the button came up (focus change, grip
        /// detached): the drag ends as on release.</summary>
        private static void OnPointerCaptureOut(PointerCaptureOutEvent evt) {
            if (evt.pointerId != s_pointerId) {
                return;
            }
            EndDrag();
        }

        /// <summary>End the drag: the size reached is saved, applied to the
        /// window and every mod's tab is rebuilt.</summary>
        private static void EndDrag() {
            s_pointerId = -1;
            SetDragActive(false);
            // Saves the size last stored by Apply, then relays out once more with drag mode off.
            Save();

            // Apply the final size to the real window now.
            if (s_window != null) {
                s_window.ApplySize();
            }
            // Then rebuild every mod's tab.
            NotifyHandlers();
        }

        /// <summary>Set the current size from absolute extra pixels. While the grip
        /// is being dragged the whole window is re-laid out and the active mod's
        /// tab rebuilt at most once per frame; when not dragging (so a
        /// double-click reset lands immediately) every registered handler runs
        /// instead. Bounded to the real screen space, so a drag can never push
        /// the grip off the panel.</summary>
        private static void Apply(int extraWidth, int extraHeight) {
            // During a drag a second call in the same frame is dropped, not queued; the next move
            // in a later frame recomputes from the start point anyway.
            if (s_pointerId >= 0) {
                // Lay out at most once per frame while dragging.
                int frame = Time.frameCount;
                if (frame == s_lastApplyFrame) {
                    return;
                }
                s_lastApplyFrame = frame;
            }
            GetPanelSize(out int panelWidth, out int panelHeight);

            // The window's base size, with a fallback when there is no window.
            int windowBaseWidth = s_window != null ? s_window.BaseWidth : 1030;
            int windowBaseHeight = s_window != null ? s_window.BaseHeight : 1000;
            // The maximum extra is 94% of the panel minus a margin and the base size, never below
            // 0. Example: panel 1920 wide with base 1030 gives round(1804.8) = 1805, then 1805 -
            // 16 - 1030 = 759; panel 1080 high with base 1000 gives 1015 - 72 - 1000 = -57, so no
            // extra height is allowed.
            int panelMaxExtraWidth = Math.Max(0, Mathf.RoundToInt(panelWidth * 0.94f) - 16 - windowBaseWidth);
            int panelMaxExtraHeight = Math.Max(0, Mathf.RoundToInt(panelHeight * 0.94f) - 72 - windowBaseHeight);

            int[] sizes = Current();
            int nextWidth = Mathf.Clamp(extraWidth, 0, panelMaxExtraWidth);
            int nextHeight = Mathf.Clamp(extraHeight, 0, panelMaxExtraHeight);
            // An unchanged size skips the relayout and all handlers, so small moves that clamp to
            // the same value cost nothing.
            if (nextWidth == sizes[0] && nextHeight == sizes[1]) {
                return;
            }
            // Writes into the shared array in place, so other copies see the new size without
            // another SetData.
            sizes[0] = nextWidth;
            sizes[1] = nextHeight;

            if (s_window != null) {
                s_window.ApplySize();
            }

            if (s_pointerId >= 0) {
                // Mid drag: only the active mod rebuilds. Every other mod
                // rebuilds when the player releases.
                NotifyActiveHandler();
                return;
            }
            // Not dragging (double-click reset): run every registered handler.
            NotifyHandlers();
        }

        /// <summary>Run only the active mod's refresh handler, used during a drag.</summary>
        private static void NotifyActiveHandler() {
            Dictionary<string, Action> handlers = AppDomain.CurrentDomain.GetData(HandlerKey) as Dictionary<string, Action>;
            if (handlers == null || s_window == null) {
                return;
            }
            string active = s_window.ActiveModId;
            Action handler;
            // Mods without a registered handler simply do not rebuild until release.
            if (active != null && handlers.TryGetValue(active, out handler) && handler != null) {
                try {
                    handler();
                } catch (Exception) {
                    // A handler that fails is skipped for this frame.
                }
            }
        }

        /// <summary>The rendered panel size in real pixels, derived from the
        /// grip's own panel, so the screen bound matches the actual panel even
        /// though the layout units are scaled. Screen.width and Screen.height
        /// are the fallback before the element is laid out.</summary>
        private static void GetPanelSize(out int width, out int height) {
            width = Screen.width;
            height = Screen.height;
            try {
                if (s_grip == null || s_grip.RootElement == null) {
                    return;
                }
                IPanel panel = s_grip.RootElement.panel;
                if (panel == null || panel.visualTree == null) {
                    return;
                }
                // The visual tree fills the game viewport, so its world bound is
                // the panel's size.
                Rect b = panel.visualTree.worldBound;
                // Bounds of 100 or less are treated as not yet laid out, and the screen size
                // stays.
                if (b.width > 100f && b.height > 100f) {
                    width = Mathf.RoundToInt(b.width);
                    height = Mathf.RoundToInt(b.height);
                }
            } catch (Exception) {
                // Nothing else changes, the screen size stands.
            }
        }

        private static void NotifyHandlers() {
            Dictionary<string, Action> handlers = AppDomain.CurrentDomain.GetData(HandlerKey) as Dictionary<string, Action>;
            if (handlers == null) {
                return;
            }
            // Every handler runs in its own try, so one failing mod does not stop the rest.
            foreach (KeyValuePair<string, Action> pair in handlers) {
                try {
                    pair.Value();
                } catch (Exception) {
                    // One mod whose refresh fails is skipped, the others still
                    // refresh and nothing else changes.
                }
            }
        }

        private static int[] Current() {
            // Cached on the AppDomain after the first load, so the file is read at most once per
            // process unless the slot is cleared.
            int[] sizes = AppDomain.CurrentDomain.GetData(SizeKey) as int[];
            if (sizes == null) {
                sizes = Load();
                AppDomain.CurrentDomain.SetData(SizeKey, sizes);
            }
            return sizes;
        }

        private static string SettingsFile() {
            // The file sits under the user's roaming application data folder.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Captain of Industry", "Bradelin++ Saved settings", "Overlord", "window_size.txt");
        }

        private static int[] Load() {
            int[] sizes = new int[2];
            try {
                string file = SettingsFile();
                if (!File.Exists(file)) {
                    return sizes;
                }
                string[] lines = File.ReadAllLines(file);
                foreach (string raw in lines) {
                    // Skips lines with no '=' and lines where '=' is the first character, since
                    // they have no key.
                    int eq = raw.IndexOf('=');
                    if (eq <= 0) {
                        continue;
                    }
                    string key = raw.Substring(0, eq).Trim();
                    int value;
                    if (!int.TryParse(raw.Substring(eq + 1).Trim(),
                            System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out value)) {
                        continue;
                    }
                    // Saved values are bounded to zero through three thousand.
                    value = Math.Max(0, Math.Min(3000, value));
                    if (key == "width") {
                        sizes[0] = value;
                    } else if (key == "height") {
                        sizes[1] = value;
                    }
                }
            } catch (Exception) {
                // Start from the default size.
            }
            // The array is allocated before the try, so on a read error any values already parsed
            // are kept and the rest stay 0.
            return sizes;
        }

        private static void Save() {
            try {
                string file = SettingsFile();
                string dir = Path.GetDirectoryName(file);
                if (dir != null) {
                    // CreateDirectory does nothing when the folder already exists.
                    Directory.CreateDirectory(dir);
                }
                int[] sizes = Current();
                // Overwrites the whole file with both keys in invariant culture, in the same width
                // and height format that Load parses.
                File.WriteAllText(file,
                    "width=" + sizes[0].ToString(System.Globalization.CultureInfo.InvariantCulture) + Environment.NewLine +
                    "height=" + sizes[1].ToString(System.Globalization.CultureInfo.InvariantCulture) + Environment.NewLine);
            } catch (Exception) {
                // The size still applies for this session, it just does not
                // stick on the next one.
            }
        }
    }
}
