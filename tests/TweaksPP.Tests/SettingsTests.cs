/*
 * Exercises the mod's settings layer through the shared fixture: toggles clicked in the Tweaks++
 * tab, per-save toggles.txt files, profiles, the Overlord window and its resize grip, keybind
 * combos, translations and reflection-lookup warnings. Private members of TweaksPPManager and of
 * game types are reached by reflection with the Any flags. LoadSave replays a game load's settings
 * steps in their required order. Every test shares one mod instance and its static settings, so
 * most tests restore what they change in finally blocks, usually by reloading "Test save" or
 * turning a toggle back off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CyleRio.Overlord;
using HarmonyLib;
using Mafi.Core.Mods;
using Mafi.Unity;
using Mafi.Unity.Camera;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using M = TweaksPP.TweaksPPManager;

namespace KeybindFramework
{
    /// <summary>The optional keybind mod another author ships, as KeybindReader finds it by name.</summary>
    public static class KeybindFrameworkApi
    {
        /// <summary>
        /// Collects every entry string passed to RegisterRaw, in call order; J6 searches it for the
        /// defaults the mod registers, each made of "~|~"-separated parts.
        /// </summary>
        public static readonly List<string> Registered = new List<string>();
        /// <summary>
        /// Per-id combo overrides that GetCombo hands back; J6 sets one to rebind a key and clears
        /// the dictionary in finally so later tests see no override.
        /// </summary>
        public static readonly Dictionary<string, string> Combos = new Dictionary<string, string>();
        public static void RegisterRaw(string modId, string display, string[] entries) => Registered.AddRange(entries);
        /// <summary>
        /// Null when no override is set; J6 expects the default Ctrl+Shift+D combo to work in that
        /// case.
        /// </summary>
        public static string GetCombo(string modId, string id) => Combos.TryGetValue(id, out var c) ? c : null;
        public static string GetComboSecondary(string modId, string id) => null;
    }
}

namespace TweaksPP.Tests
{
    /// <summary>
    /// Shares the single ModFixture with the other "Mod" collection class, and with test
    /// parallelization turned off every test runs alone against the same mod instance.
    /// </summary>
    [Collection("Mod")]
    public class SettingsTests
    {
        /// <summary>
        /// Covers public and non-public, static and instance members, so one flag set finds each
        /// private field and method read below.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        private readonly ModFixture _f;
        public SettingsTests(ModFixture f) { _f = f; }

        /// <summary>
        /// Per-save folders are subfolders of this directory: J3 expects toggles.txt at
        /// BaseDir/"Test save"/toggles.txt.
        /// </summary>
        private static string BaseDir => (string)typeof(M).GetField("BaseConfigDir", Any).GetValue(null);
        /// <summary>
        /// Parent of BaseDir; the Profiles and Overlord folders used below sit beside the mod's own
        /// config folder.
        /// </summary>
        private static string SuiteDir => Path.GetDirectoryName(BaseDir);
        /// <summary>
        /// Follows CurrentConfigDir, so it points at a different file after each SetSaveName.
        /// </summary>
        private static string TogglesFile => Path.Combine(M.CurrentConfigDir, "toggles.txt");
        private static string ProfileDir => Path.Combine(SuiteDir, "Profiles", "Tweaks++");
        private static OverlordWindow Overlord => (OverlordWindow)typeof(OverlordHub).GetField("s_window", Any).GetValue(null);
        private HudController Hud => (HudController)typeof(M).GetField("_hudController", Any).GetValue(_f.Manager);
        private UnityInputMgr InputMgr => (UnityInputMgr)typeof(M).GetField("_escapeManager", Any).GetValue(_f.Manager);

        /// <summary>What a game load does with the settings: the save's folder, the old-file move, toggles.txt.</summary>
        private void LoadSave(string save)
        {
            // The save name must be set first so the migration and the load both use the new
            // save's folder.
            M.SetSaveName(save);
            // Runs before LoadToggles so a file moved in from an old location is the one read;
            // SaveFolderIsPerSaveAndOldFilesAreMovedIntoIt depends on this order.
            typeof(M).GetMethod("MigrateOldSettings", Any).Invoke(null, null);
            typeof(M).GetMethod("LoadToggles", Any).Invoke(_f.Manager, null);
        }

        /// <summary>
        /// A fresh, unique save name gives each test an empty config folder; the space in it also
        /// covers names that need no cleanup.
        /// </summary>
        private static string NewSave() => "t1 " + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Holds the keys for one frame, then releases all keys and runs another frame, so each
        /// call produces one key-down edge and the next Press starts with every key up.
        /// </summary>
        private void Press(params KeyCode[] keys)
        {
            foreach (var k in keys) Input.HostSetKey(k, true);
            _f.Run(ModHost.FrameSeconds);
            Input.HostReleaseAll();
            _f.Run(ModHost.FrameSeconds);
        }

        private void OpenOverlord()
        {
            // Alt+W toggles the window (J2 shows a second press closes it), so it is pressed only
            // while the window is closed.
            if (!OverlordHub.IsOpen(Hud)) Press(KeyCode.LeftAlt, KeyCode.W);
            _f.Run(ModHost.FrameSeconds);
            Assert.True(OverlordHub.IsShowing("Tweaks++", Hud));
        }

        /// <summary>
        /// The first click asks for an inline confirmation; the last ButtonText in the button's
        /// subtree is then clicked as the confirming control.
        /// </summary>
        private static void Confirm(ButtonText button)
        {
            Ui.Click(button);
            Ui.Click(Ui.All(button).OfType<ButtonText>().Last());
        }

        /// <summary>
        /// Uses GetField's default public lookup, so only public static fields of the manager can
        /// be read this way.
        /// </summary>
        private static object Field(string name) => typeof(M).GetField(name).GetValue(null);

        [Fact]
        public void J1_LoadAppliesPatchesOnceWiresServicesAndWritesConfig()
        {
            // The fixture's load is expected to have written config.json into the mod folder with
            // a "message" key.
            string config = File.ReadAllText(Path.Combine(_f.Host.ModFolder, "config.json"));
            Assert.Contains("\"message\"", config);
            // Counts prefixes, postfixes and transpilers over every method Harmony has patched,
            // across all Harmony instances.
            static int Patches() => Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .Sum(p => p.Prefixes.Count + p.Postfixes.Count + p.Transpilers.Count);
            int patches = Patches();
            Assert.True(patches > 0);

            // Calling RegisterPrototypes a second time must leave the patch count unchanged, so
            // patches are applied once however often registration runs.
            _f.Host.Mod.RegisterPrototypes(new ProtoRegistrator(_f.Host.Protos));

            Assert.Equal(patches, Patches());
            Assert.Same(_f.Resolve<M>(), M.Instance);
            Assert.NotNull(GameObject.Find("TweaksPPTicker").GetComponent<TweaksPPTicker>().Manager);
            Assert.NotNull(_f.Window);
            Assert.NotNull(_f.Manager.HudLayout);
            // "Test save" is the name the fixture passed to Host.Load.
            Assert.EndsWith("Test save", M.CurrentConfigDir);
        }

        [Fact]
        public void J2_ToolbarButtonAndAltWOpenTheTabEscClosesAndAPinnedWindowOutlastsATool()
        {
            // Starts closed so the toolbar click below is what opens the tab.
            OverlordHub.CloseIfOpen(Hud);
            Assert.True(_f.Host.ToolbarButtonInPlace());
            // The mod's button is expected as the first ButtonIconGlow among the game's calendar
            // controls.
            var calendar = (UiComponent)typeof(HudController).GetField("m_calendarControls", Any).GetValue(Hud);
            Ui.Click(Ui.All(calendar).OfType<ButtonIconGlow>().First());
            Assert.True(OverlordHub.IsShowing("Tweaks++", Hud));
            Assert.Contains(_f.Window, Ui.All(Overlord));

            Press(KeyCode.LeftAlt, KeyCode.W);
            Assert.False(OverlordHub.IsOpen(Hud));
            Press(KeyCode.LeftAlt, KeyCode.W);
            Assert.True(OverlordHub.IsOpen(Hud));
            _f.Run(ModHost.FrameSeconds);

            // Opened with the keyboard and given one frame, the window is pinned, and Escape still
            // closes it.
            Assert.True(Overlord.IsPinned);
            InputMgr.HandleEscape();
            Assert.False(Overlord.IsOpen);

            OpenOverlord();
            _f.Run(ModHost.FrameSeconds);
            // A pinned window stays open when a tool controller activates; after the first
            // ButtonIconGlow in the window unpins it, the same activation closes it.
            InputMgr.ActivateNewController(new Mafi.Unity.Ui.Controllers.Designations.TerrainDesignationController());
            Assert.True(Overlord.IsOpen);
            Ui.Click(Ui.All(Overlord).OfType<ButtonIconGlow>().First());
            Assert.False(Overlord.IsPinned);
            InputMgr.ActivateNewController(new Mafi.Unity.Ui.Controllers.Designations.TerrainDesignationController());
            Assert.False(Overlord.IsOpen);
        }

        [Fact]
        public void J3_ChangingASettingAppliesItAndSavesItForTheNextLoad()
        {
            OpenOverlord();
            var camera = _f.Resolve<OrbitalCameraModel>();
            // Forced off first, so the next SetToggle really clicks and the change is applied and
            // saved.
            Ui.SetToggle(_f.Window, "Unlimited zoom", false);
            try
            {
                Ui.SetToggle(_f.Window, "Unlimited zoom", true);

                Assert.True(M.UnlimitedZoomEnabled);
                // Unlimited zoom raises the camera's maximum pivot distance to 10000 tiles;
                // turning it off returns it to 400.
                Assert.Equal(new Mafi.RelTile1f(10000), camera.MaxPivotDistance);
                Assert.Equal(Path.Combine(BaseDir, "Test save", "toggles.txt"), TogglesFile);
                // Index 1 of toggles.txt holds the unlimited-zoom flag, written as "True" or
                // "False".
                Assert.Equal("True", File.ReadAllLines(TogglesFile)[1]);

                // Clearing the static and reloading shows that the value is read back from the
                // file rather than kept in memory.
                M.UnlimitedZoomEnabled = false;
                LoadSave("Test save");
                Assert.True(M.UnlimitedZoomEnabled);
            }
            finally { Ui.SetToggle(_f.Window, "Unlimited zoom", false); }
            Assert.Equal(new Mafi.RelTile1f(400), camera.MaxPivotDistance);
            Assert.Equal("False", File.ReadAllLines(TogglesFile)[1]);
        }

        [Fact]
        public void J4_ProfileSaveAndLoadWithInlineConfirm()
        {
            OpenOverlord();
            Ui.SetToggle(_f.Window, "Unlimited zoom", true);
            try
            {
                // Saves the current settings as the default profile; 2.1 s of game time later the
                // saved message is still among the tab's labels.
                Confirm(Ui.Button(Overlord, "Save"));
                _f.Run(2.1f);
                Assert.Contains(Ui.All(_f.Window), c => c is Mafi.Unity.UiToolkit.Library.Label l && l.Text == "Tweaks++ profile saved.");
                // The profile file uses the same line layout as toggles.txt, and HUD positions go
                // to a separate file with a [POS] section.
                Assert.Equal("True", File.ReadAllLines(Path.Combine(ProfileDir, "default.txt"))[1]);
                Assert.Contains("[POS]", File.ReadAllText(Path.Combine(ProfileDir, "default_hud.txt")));

                Ui.SetToggle(_f.Window, "Unlimited zoom", false);
                // Loading the profile after switching zoom off turns it back on in the static, the
                // tab toggle and the camera, and also writes the current save's toggles.txt.
                Confirm(Ui.Button(Overlord, "Load"));

                Assert.True(M.UnlimitedZoomEnabled);
                Assert.True(Ui.Near<Toggle>(_f.Window, "Unlimited zoom").IsOn);
                Assert.Equal(new Mafi.RelTile1f(10000), _f.Resolve<OrbitalCameraModel>().MaxPivotDistance);
                Assert.Equal("True", File.ReadAllLines(TogglesFile)[1]);
                Assert.StartsWith("Tweaks++ profile loaded.", _f.Manager.LastStatus);
            }
            finally { Ui.SetToggle(_f.Window, "Unlimited zoom", false); }
        }

        [Fact]
        public void ProfileLoadWithoutAFileKeepsTheSettingsAndSaysSo()
        {
            // With no profile file, LoadProfile is expected to leave FreeCameraEnabled untouched
            // and only report that nothing was found.
            File.Delete(Path.Combine(ProfileDir, "default.txt"));
            M.FreeCameraEnabled = true;
            try
            {
                _f.Manager.LoadProfile();
                Assert.True(M.FreeCameraEnabled);
                Assert.Equal("No saved Tweaks++ profile found.", _f.Manager.LastStatus);
            }
            finally { M.FreeCameraEnabled = false; }
        }

        [Fact]
        public void J5_ResizeGripDragEnlargesDoubleClickResetsAndSizeIsSaved()
        {
            OpenOverlord();
            // The grip is a private static of OverlordResize; events are sent straight to its
            // element.
            var grip = ((UiComponent)typeof(OverlordResize).GetField("s_grip", Any).GetValue(null)).RootElement;
            string file = Path.Combine(SuiteDir, "Overlord", "window_size.txt");
            float Width() => Overlord.Frame.RootElement.style.width.value.value;
            // A double-click resets any extra size left by earlier runs, so baseWidth is the
            // unenlarged width.
            grip.SendEvent(PointerDownEvent.GetPooled(new Vector2(500, 400), clickCount: 2));
            float baseWidth = Width();

            // Drag from (500,400) to (560,380): +60 px wide and 20 px up. The expected result is
            // ExtraWidth 60 and ExtraHeight 0, so the upward move does not take the height below
            // its base.
            grip.SendEvent(PointerDownEvent.GetPooled(new Vector2(500, 400)));
            grip.SendEvent(PointerMoveEvent.GetPooled(new Vector2(560, 380)));
            Assert.True(OverlordResize.IsDragging);
            int rebuilt = 0;
            // Registered mid-drag; the release still rebuilds it exactly once.
            OverlordResize.RegisterResizeHandler("OtherMod", () => rebuilt++);
            grip.SendEvent(PointerUpEvent.GetPooled(new Vector2(560, 380)));

            Assert.False(OverlordResize.IsDragging);
            Assert.Equal(1, rebuilt); // every mod's tab is rebuilt once on release
            Assert.Equal((60, 0), (OverlordResize.ExtraWidth, OverlordResize.ExtraHeight));
            Assert.Equal(baseWidth + 60, Width());
            // The width is saved as a "width=N" line in Overlord/window_size.txt.
            Assert.Contains("width=60", File.ReadAllLines(file));

            // A double-click resets ExtraWidth to 0, restores the base width and saves "width=0".
            grip.SendEvent(PointerDownEvent.GetPooled(new Vector2(560, 380), clickCount: 2));
            Assert.Equal(0, OverlordResize.ExtraWidth);
            Assert.Equal(baseWidth, Width());
            Assert.Contains("width=0", File.ReadAllLines(file));

            // Another element takes the pointer mid-drag: the drag ends with the size reached
            // and every mod's tab is rebuilt, as on release.
            _f.Run(ModHost.FrameSeconds);
            // Counts only the rebuilds caused by the pointer capture below.
            rebuilt = 0;
            grip.SendEvent(PointerDownEvent.GetPooled(new Vector2(500, 400)));
            grip.SendEvent(PointerMoveEvent.GetPooled(new Vector2(540, 400)));
            var other = new VisualElement();
            // Another element capturing pointer 0 ends the drag at the size reached: the 40 px
            // move is saved as width=40 and each registered tab is rebuilt once.
            other.CapturePointer(0);
            Assert.False(OverlordResize.IsDragging);
            Assert.Contains("width=40", File.ReadAllLines(file));
            Assert.Equal(1, rebuilt);
            // Releases the capture and double-clicks the grip so later tests start at the base
            // size.
            other.ReleasePointer(0);
            grip.SendEvent(PointerDownEvent.GetPooled(new Vector2(540, 400), clickCount: 2));
        }

        [Fact]
        public void J6_DefaultKeybindsRegisterWithTheFrameworkAndTextsTranslate()
        {
            var registered = KeybindFramework.KeybindFrameworkApi.Registered;
            // Each entry is id, display name, category and default combo separated by "~|~"; these
            // three defaults must be registered with the keybind framework.
            Assert.Contains(registered, e => e.StartsWith("Tweaks_HudDragModifier~|~Move HUD elements~|~Modifier~|~LeftControl~|~"));
            Assert.Contains(registered, e => e.StartsWith("Tweaks_ToggleDesignationsVisual~|~") && e.Contains("~|~LeftControl + LeftShift + D~|~"));
            Assert.Contains(registered, e => e.StartsWith("Overlord_ToggleWindow~|~") && e.Contains("~|~LeftAlt + W~|~"));

            // Syncing the tab toggle after setting the static makes the checked state match before
            // the keypress flips both.
            M.DesignationsVisualEnabled = true;
            _f.Window.SyncDesignationsVisualToggle();
            Press(KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.D);
            Assert.False(M.DesignationsVisualEnabled);
            Assert.False(Ui.Near<Toggle>(_f.Window, "Show terrain designations (Ctrl+Shift+D)").IsOn);

            // With an override, the default combo no longer fires and only LeftControl + K toggles
            // the setting.
            KeybindFramework.KeybindFrameworkApi.Combos["Tweaks_ToggleDesignationsVisual"] = "LeftControl + K";
            try
            {
                Press(KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.D);
                Assert.False(M.DesignationsVisualEnabled);
                Press(KeyCode.LeftControl, KeyCode.K);
                Assert.True(M.DesignationsVisualEnabled);
            }
            finally { KeybindFramework.KeybindFrameworkApi.Combos.Clear(); }

            // Lines that are comments, blank or without a tab are expected to be skipped. "\n" is
            // unescaped on both sides. "Verschrotte {1}" names an argument the caller does not
            // pass, and GetFmt is expected to fall back to the English text.
            string dir = Directory.CreateTempSubdirectory("t1-tr").FullName;
            File.WriteAllLines(Path.Combine(dir, "translation.txt"), new[] {
                "# comment", "", "Save\tSichern", "no tab here", "Ordered {0} vehicles\t{0} Fahrzeuge bestellt",
                "Scrapping {0} vehicles\tVerschrotte {1}", "Two\\nlines\tZwei\\nZeilen" });
            try
            {
                // Translations are read from the given folder; finally reinitializes from the mod
                // folder so later tests see untranslated text.
                ModTranslation.Initialize(dir);
                Assert.Equal("Sichern", ModTranslation.Get("Save"));
                Assert.Equal("Unknown", ModTranslation.Get("Unknown"));
                Assert.Equal("", ModTranslation.Get(null));
                Assert.Equal("Zwei\nZeilen", ModTranslation.Get("Two\nlines"));
                Assert.Equal("3 Fahrzeuge bestellt", ModTranslation.GetFmt("Ordered {0} vehicles", 3));
                Assert.Equal("Scrapping 2 vehicles", ModTranslation.GetFmt("Scrapping {0} vehicles", 2));
            }
            finally { ModTranslation.Initialize(_f.Host.ModFolder); }
            Assert.Equal("Save", ModTranslation.Get("Save"));
        }

        /// <summary>A saved default file with some lines changed, loaded as the next game load does.</summary>
        private void LoadWithLines(string save, params (int line, string text)[] changes)
        {
            // Saving first fills the new save's toggles.txt with every line, so any index can be
            // overwritten; lines are rejoined with "\n" before the reload.
            M.SetSaveName(save);
            _f.Manager.SaveToggles();
            string[] lines = File.ReadAllLines(TogglesFile);
            foreach (var (line, text) in changes) lines[line] = text;
            File.WriteAllText(TogglesFile, string.Join("\n", lines));
            LoadSave(save);
        }

        [Theory]
        [InlineData(17, "100", nameof(M.ShadowDistance), 500)]
        [InlineData(18, "0", nameof(M.ShadowQualityLevel), 1)]
        [InlineData(20, "0.5", nameof(M.VehicleSoundMultiplier), 1)]
        [InlineData(23, "7", nameof(M.BridgeScaleMode), 2)]
        [InlineData(37, "-100", nameof(M.ResourceDepthLabelsHeight), -60)]
        [InlineData(72, "0", nameof(M.TrainRangeMultiplier), 0.1)]
        [InlineData(77, "-3", nameof(M.PlanningBuildingColorIndex), 0)]
        [InlineData(79, "3", nameof(M.PinnedPerColumnLimit), 10)]
        [InlineData(80, "99", nameof(M.PinnedLowOnlyLimit), 35)]
        [InlineData(80, "30", nameof(M.PinnedLowOnlyLimit), 30)]
        public void TogglesFileValuesAreClampedOnLoad(int line, string text, string field, double expected)
        {
            try
            {
                LoadWithLines(NewSave(), (line, text));
                // Compared as doubles to three decimals, so int and float fields share one check.
                Assert.Equal(expected, Convert.ToDouble(Field(field)), 3);
            }
            finally { LoadSave("Test save"); }
        }

        [Fact]
        public void TogglesFileRoundTripsEverySetting()
        {
            string save = NewSave();
            // Every public static bool, int or float on the manager is treated as a saved setting.
            var fields = typeof(M).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.FieldType == typeof(bool) || f.FieldType == typeof(int) || f.FieldType == typeof(float)).ToList();
            try
            {
                M.SetSaveName(save);
                foreach (var f in fields)
                {
                    object v = f.GetValue(null);
                    // Moves each field off its current value: bools are negated, ints become 2 if
                    // they were 1 and 1 otherwise, floats become 0.2 if they were 0.1 and 0.1
                    // otherwise.
                    f.SetValue(null, v is bool b ? !b : v is int i ? (object)(i == 1 ? 2 : 1) : (float)v == 0.1f ? 0.2f : 0.1f);
                }
                // These fields get values inside their load limits; the clamp cases show, for
                // example, 0.1 raised to the minimum, and a raised value would fail the round
                // trip.
                M.ShadowDistance = 750f;
                M.VehicleSoundMultiplier = M.MachineSoundMultiplier = 2.5f;
                M.PinnedPerColumnLimit = M.PinnedLowOnlyLimit = 12;
                // Snapshot of the values before saving; each field must read back equal after the
                // reload.
                var expected = fields.ToDictionary(f => f.Name, f => f.GetValue(null));
                _f.Manager.SaveToggles();
                LoadSave(save);
                // The global HUD toggles are saved in toggles.txt too, but read back from hud_toggles.txt.
                Assert.Empty(fields.Where(f => f.Name != nameof(M.DraggableHudEnabled) && f.Name != nameof(M.HudDragLocked)
                    && !Equals(f.GetValue(null), expected[f.Name])).Select(f => f.Name));
            }
            finally { LoadSave("Test save"); }
        }

        [Fact]
        public void ShortOrDamagedTogglesFileLoadsWhatItHasAndLeavesTheRestAtDefaults()
        {
            string save = NewSave();
            try
            {
                // Set off its default so the test shows a value missing from the file is reset to
                // 20 rather than kept.
                M.PinnedPerColumnLimit = 30;
                M.SetSaveName(save);
                Directory.CreateDirectory(M.CurrentConfigDir);
                // Only four lines; every setting past index 3 must fall back to its default.
                File.WriteAllLines(TogglesFile, new[] { "True", "False", "True", "False" });
                LoadSave(save);
                Assert.True(M.FreeCameraEnabled && M.UnlimitedDesignationsEnabled);
                // Defaults for lines the short file lacks: ShadowDistance 1000,
                // PinnedPerColumnLimit 20 and both flags below true.
                Assert.Equal(1000f, M.ShadowDistance);
                Assert.True(M.HudBackgroundsEnabled && M.ParkingHqOffloadToShipyardEnabled);
                Assert.Equal(20, M.PinnedPerColumnLimit);

                LoadWithLines(save, (21, "loud"), (81, "False"));
                Assert.Equal(1f, M.MachineSoundMultiplier);
                Assert.False(M.HudBackgroundsEnabled);
            }
            finally { LoadSave("Test save"); }
        }

        [Fact]
        public void SaveFolderIsPerSaveAndOldFilesAreMovedIntoIt()
        {
            // toggles.txt directly in BaseDir is the old location that migration moves into a save
            // folder.
            string rootFile = Path.Combine(BaseDir, "toggles.txt");
            // An older config folder, a sibling of the config suite under the same parent, that
            // migration also reads from.
            string oldDir = Path.Combine(Path.GetDirectoryName(SuiteDir), "Mods", "tweaks-plus-plus");
            string name = NewSave();
            try
            {
                Directory.CreateDirectory(BaseDir);
                File.WriteAllLines(rootFile, new[] { "True", "False", "False", "False" });
                // The save name is trimmed and "/" becomes "_": " name/x " gives the folder
                // name_x. The root file is moved into it and loaded, so FreeCameraEnabled is true.
                LoadSave(" " + name + "/x ");
                Assert.Equal(Path.Combine(BaseDir, name + "_x"), M.CurrentConfigDir);
                Assert.False(File.Exists(rootFile));
                Assert.True(M.FreeCameraEnabled);

                // The save folder already has toggles.txt, so this root file is left where it is
                // and its "False" is not applied.
                File.WriteAllText(rootFile, "False");
                LoadSave(name + "/x");
                Assert.True(File.Exists(rootFile));
                Assert.True(M.FreeCameraEnabled);

                File.Delete(rootFile);
                Directory.CreateDirectory(oldDir);
                // The old-folder file is likewise ignored for a save that already has settings,
                // but a new save ("name old") takes it over and deletes it from the old folder.
                File.WriteAllLines(Path.Combine(oldDir, "toggles.txt"), new[] { "False", "False", "False", "True" });
                LoadSave(name + "/x");
                Assert.True(File.Exists(Path.Combine(oldDir, "toggles.txt")));
                Assert.False(M.AutoRecoverStuckEnabled);
                LoadSave(name + " old");
                Assert.False(File.Exists(Path.Combine(oldDir, "toggles.txt")));
                Assert.True(M.AutoRecoverStuckEnabled);
            }
            finally
            {
                File.Delete(rootFile);
                if (Directory.Exists(oldDir)) Directory.Delete(oldDir, true);
                LoadSave("Test save");
            }
        }

        /// <summary>
        /// Looked up by name because KeybindReader is not public.
        /// </summary>
        private static readonly Type Reader = typeof(M).Assembly.GetType("TweaksPP.KeybindReader");

        /// <summary>
        /// ComboDown cases: modifiers must match exactly (an extra RightShift, or Ctrl held for a
        /// plain "K", fails); AltGr counts as RightAlt; an unknown token such as "Bogus" is
        /// ignored; a combo of only a modifier, "None" or blank never fires.
        /// </summary>
        [Theory]
        [InlineData("LeftControl,LeftShift,K", "LeftControl + LeftShift + K", true)]
        [InlineData("LeftControl,LeftShift,RightShift,K", "LeftControl + LeftShift + K", false)]
        [InlineData("LeftControl,K", "K", false)]
        [InlineData("LeftControl,RightAlt,K", "RightAlt + K", true)]
        [InlineData("AltGr,K", "RightAlt + K", true)]
        [InlineData("K", "Bogus + K", true)]
        [InlineData("LeftControl", "LeftControl", false)]
        [InlineData("K", "None", false)]
        [InlineData("K", " ", false)]
        public void ComboDownNeedsExactModifiersAndAMainKey(string held, string combo, bool expected)
        {
            foreach (var k in held.Split(',')) Input.HostSetKey(Enum.Parse<KeyCode>(k), true);
            try
            {
                // One frame lets the held keys register before the combo is checked.
                _f.Run(ModHost.FrameSeconds);
                Assert.Equal(expected, (bool)Reader.GetMethod("ComboDown", Any).Invoke(null, new object[] { combo }));
            }
            finally { Input.HostReleaseAll(); _f.Run(ModHost.FrameSeconds); }
        }

        /// <summary>
        /// ComboHeld cases: every key in the combo must be down and extra keys are allowed; "None"
        /// and an empty combo count as held.
        /// </summary>
        [Theory]
        [InlineData("LeftControl", "LeftControl", true)]
        [InlineData("LeftControl,LeftShift", "LeftControl", true)]
        [InlineData("LeftShift", "LeftControl", false)]
        [InlineData("LeftShift", "None", true)]
        [InlineData("LeftShift", "", true)]
        public void ComboHeldNeedsEveryKeyDown(string held, string combo, bool expected)
        {
            foreach (var k in held.Split(',')) Input.HostSetKey(Enum.Parse<KeyCode>(k), true);
            // Asked without running a frame first, unlike ComboDown.
            try { Assert.Equal(expected, (bool)Reader.GetMethod("ComboHeld", Any).Invoke(null, new object[] { combo })); }
            finally { Input.HostReleaseAll(); _f.Run(ModHost.FrameSeconds); }
        }

        [Theory]
        [InlineData("type")]
        [InlineData("field")]
        [InlineData("method")]
        [InlineData("property")]
        public void ReflectionLookupsWarnOnceNamingFeatureAndMemberAndReturnNull(string kind)
        {
            var t = typeof(OrbitalCameraModel);
            // Each kind calls its TweaksReflection helper with the feature name "Feature X" that
            // warnings must mention.
            Func<string, object> find = kind switch
            {
                "type" => n => TweaksReflection.GetTypeOrWarn("Mafi.Unity." + n + ", Mafi.Unity", "Feature X"),
                "field" => n => TweaksReflection.GetFieldOrWarn(t, n, Any, "Feature X"),
                "method" => n => TweaksReflection.GetMethodOrWarn(t, n, Any, "Feature X", null),
                _ => n => TweaksReflection.GetPropertyOrWarn(t, n, Any, "Feature X"),
            };
            // Members of OrbitalCameraModel that exist, so the first lookup succeeds.
            string found = kind switch
            {
                "type" => "Camera.OrbitalCameraModel", "field" => "m_maxPivotDistance",
                "method" => "processKeyboardAndEdgePan", _ => "MaxPivotDistance",
            };
            // Console output is captured to count warnings; finally restores the previous writer.
            var output = new StringWriter();
            TextWriter old = Console.Out;
            Console.SetOut(output);
            try
            {
                Assert.NotNull(find(found));
                // A successful lookup must write nothing.
                Assert.Equal("", output.ToString());
                Assert.Null(find("NoSuchThing"));
                // A null owner type must return null; for "type" no second lookup runs, which is
                // why one warning is expected there and two for the others.
                Assert.Null(kind == "type" ? null : kind == "field" ? TweaksReflection.GetFieldOrWarn(null, "x", Any, "F")
                    : kind == "method" ? TweaksReflection.GetMethodOrWarn(null, "x", Any, "F", Type.EmptyTypes)
                    : (object)TweaksReflection.GetPropertyOrWarn(null, "x", Any, "F"));
            }
            finally { Console.SetOut(old); }
            // The first warning names the feature and the missing member and carries the
            // "[Warning]" tag.
            string[] warnings = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            string first = warnings.First();
            Assert.Contains("Feature X", first);
            Assert.Contains("NoSuchThing", first);
            Assert.Contains("[Warning]", first);
            Assert.Equal(kind == "type" ? 1 : 2, warnings.Length);
        }
    }
}
