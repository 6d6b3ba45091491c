/*
 * Drives the Tweaks++ settings tab the way a player does, with toggles and +/- steppers through
 * the Ui helpers on the fixture's window, and then checks that the game objects react. It covers
 * camera clearance and zoom limits, Unity shadow settings, fog, cloud and rain intensities,
 * particle counts, audio ranges, tool area caps, quick-remove commands, the designation overlay
 * and the colour of paused blueprints. Most objects come from the shared ModFixture resolver or
 * are built fresh, and settings are read back through the static manager aliased as M. Every test
 * changes settings inside try and restores them in finally, and many then assert that the game's
 * default behaviour has returned. The fixture, its window and M are shared by the whole "Mod"
 * collection, so a setting left on would change the results of later tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Forestry;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Input;
using Mafi.Unity;
using Mafi.Unity.Audio;
using Mafi.Unity.Camera;
using Mafi.Unity.Entities.Static;
using Mafi.Unity.Particles;
using Mafi.Unity.Terrain.Designation;
using Mafi.Unity.Ui.Controllers;
using Mafi.Unity.Ui.Controllers.Designations;
using Mafi.Unity.Ui.Controllers.Tools;
using Mafi.Unity.Ui.Inspectors;
using Mafi.Unity.UiToolkit.Library;
using Mafi.Unity.Weather;
using UnityEngine;
using Xunit;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using M = TweaksPP.TweaksPPManager;

namespace TweaksPP.Tests
{
    /// <summary>J7-J20: camera, graphics, weather, particles, sound and the tool tweaks.</summary>
    [Collection("Mod")]
    public class CameraToolsTests
    {
        /// <summary>
        /// Exact label texts of the settings controls. Set, StepTo and the Ui helpers locate
        /// controls by this text, so a label changed in the mod must be changed here as well.
        /// </summary>
        private const string FreeCam = "Free camera: lower ground clearance", Clip = "Camera can go below the ground",
            Zoom = "Unlimited zoom", NoShadows = "Disable shadows", CustomShadows = "Custom shadow distance",
            ShadowDist = "Shadow distance", ShadowQ = "Shadow quality", NoFog = "Disable fog", LessFog = "Reduce fog",
            NoClouds = "Disable clouds", NoRain = "Disable rain", NoSmoke = "Disable building smoke", NoDust = "Disable vehicle dust",
            VehicleSound = "Vehicle sound distance", MachineSound = "Machine sound distance", TrainVolume = "Train volume",
            TrainRange = "Train sound distance", Designations = "Unlimited terrain designation area",
            Demolish = "Unlimited demolish area", Upgrade = "Unlimited upgrade area", Forestry = "Unlimited forestry and tower area",
            QuickRemove = "Quick remove after a demolish drag", ShowDesignations = "Show terrain designations (Ctrl+Shift+D)",
            BlueprintColor = "Colour of paused blueprints";

        /// <summary>
        /// Collection fixture that xUnit hands to each test of the "Mod" collection. It provides
        /// the settings window, the resolver and F.Run, which advances the mod's time.
        /// </summary>
        private readonly ModFixture F;

        public CameraToolsTests(ModFixture fixture) { F = fixture; }

        // ---- helpers: the player's clicks in the settings tab ----

        private void Set(string label, bool on)
        {
            F.Window.RebuildTabs(); // the controls show the current settings
            // The finally blocks call Set with values that may already be in place, so this helper
            // is used both to switch a setting and to reassert it.
            Ui.SetToggle(F.Window, label, on);
        }

        /// <summary>
        /// Clicks "-" while the value is above the target and "+" while it is below, one click per
        /// pass, until the value is within 1e-3 of the target. It then asserts equality to three
        /// decimals.
        /// </summary>
        private void StepTo(string label, Func<float> value, float target)
        {
            // The 40-click cap stops a target that the stepper can never reach from looping
            // forever; the assertion below then fails instead.
            for (int i = 0; i < 40 && Math.Abs(value() - target) > 1e-3f; i++) Ui.Step(F.Window, label, value() > target ? "-" : "+");
            Assert.Equal(target, value(), 3);
        }

        /// <summary>
        /// Builds a fresh GameObject carrying an EntitySoundMb initialised with the given asset
        /// path and max distance; the sound tests vary the name and path to pick a multiplier
        /// category.
        /// </summary>
        private static EntitySoundMb Sound(string name, string desc, int maxDistance)
        {
            var sound = new GameObject(name).AddComponent<EntitySoundMb>();
            sound.Initialize(desc, maxDistance);
            return sound;
        }

        /// <summary>
        /// The AudioSource max distance on the sound's GameObject is the value that the
        /// sound-distance multipliers are asserted against.
        /// </summary>
        private static float Range(EntitySoundMb s) => s.GetComponent<AudioSource>().maxDistance;

        /// <summary>
        /// Stacker tower with a paused or running construction; the blueprint colour tests put one
        /// of each into the renderer to check that only paused ones are recoloured.
        /// </summary>
        private static StackerTower Paused(bool paused) =>
            new StackerTower(new LayoutEntityProto("Blueprint"), new Tile2i(5, 5)) { ConstructionProgress = new ConstructionProgress { IsPaused = paused } };

        // ---- jobs ----

        [Fact]
        public void J7_FreeCameraAndGroundClipping()
        {
            var model = F.Resolve<OrbitalCameraModel>();
            var ctrl = F.Resolve<CameraController>();
            // A terrain height of 10 at the pivot gives the pivot height assertions a nonzero base
            // to compare against.
            model.SetTerrainHeightAtPivot(new HeightTilesF(10));
            try
            {
                // Clipping is switched off first so that the free camera is measured on its own.
                Set(Clip, false);
                Set(FreeCam, true);
                // F.Run lets the mod apply the changed settings; model.Update then recomputes the
                // pivot from them.
                F.Run(0.1f);
                model.Update(0.1f);
                // Free camera: minimum clearance 0, the pivot stays at the terrain height of 10,
                // and a requested height of -3 over ground 0 is clamped up to 0.
                Assert.Equal(0f, model.GetMinGroundClearance().Value.ToFloat());
                Assert.Equal(10f, model.PivotHeight.Value.ToFloat());
                Assert.Equal(0f, ctrl.ClampCameraHeight(-3f, 0f));

                Set(Clip, true); // wins over the free camera
                F.Run(0.1f);
                model.Update(0.1f);
                // With clipping on, the clearance becomes -500 and the pivot sinks to 10 − 500 −
                // 15 = −505; the clip check is skipped and -3 passes through unclamped.
                Assert.Equal(-500f, model.GetMinGroundClearance().Value.ToFloat());
                Assert.Equal(10f - 500f - 15f, model.PivotHeight.Value.ToFloat());
                Assert.True(ctrl.IsTerrainClipCheckSkipped);
                Assert.Equal(-3f, ctrl.ClampCameraHeight(-3f, 0f));
            }
            finally
            {
                // Both settings are cleared and the terrain height is reset so that the default
                // checks below, and later tests, see the game's own camera.
                Set(FreeCam, false);
                Set(Clip, false);
                F.Run(0.1f);
                model.SetTerrainHeightAtPivot(HeightTilesF.Zero);
            }
            // Back to the defaults: clearance 2, the clip check active, and -3 clamped up to 2.
            Assert.Equal(2f, model.GetMinGroundClearance().Value.ToFloat());
            Assert.False(ctrl.IsTerrainClipCheckSkipped);
            Assert.Equal(2f, ctrl.ClampCameraHeight(-3f, 0f));
        }

        [Fact]
        public void J8_UnlimitedZoomWidensThePivotDistance()
        {
            var model = F.Resolve<OrbitalCameraModel>();
            try
            {
                // With unlimited zoom, a huge zoom out or in is clamped only at 10000 and 1.
                Set(Zoom, true);
                model.Zoom(20000f);
                Assert.Equal(10000f, model.PivotDistance.Value.ToFloat());
                model.Zoom(-20000f);
                Assert.Equal(1f, model.PivotDistance.Value.ToFloat());
            }
            finally { Set(Zoom, false); }
            // After the setting is off, zooming both ways shows that the default range of 16 to
            // 400 is back.
            model.Zoom(-20000f);
            Assert.Equal(16f, model.PivotDistance.Value.ToFloat());
            model.Zoom(20000f);
            Assert.Equal(400f, model.PivotDistance.Value.ToFloat());
        }

        [Fact]
        public void J9_ShadowsOffCustomDistanceAndQuality()
        {
            try
            {
                // Disable shadows writes straight to QualitySettings.shadows, and switching it off
                // restores All.
                Set(NoShadows, true);
                Assert.Equal(ShadowQuality.Disable, QualitySettings.shadows);
                Set(NoShadows, false);
                Assert.Equal(ShadowQuality.All, QualitySettings.shadows);

                Set(CustomShadows, true);
                // A custom distance of 1250 reaches both the game's GlobalGfxSettings and Unity's
                // QualitySettings.
                StepTo(ShadowDist, () => M.ShadowDistance, 1250f);
                Assert.Equal(1250f, GlobalGfxSettings.ShadowsDistance);
                Assert.Equal(1250f, QualitySettings.shadowDistance);

                // Quality level 1 maps to 2 cascades at High resolution; level 2 gives 4 cascades,
                // as ShadowQualityStepsBetweenItsTwoLevels checks.
                StepTo(ShadowQ, () => M.ShadowQualityLevel, 1);
                Assert.Equal(2, QualitySettings.shadowCascades);
                Assert.Equal(ShadowResolution.High, QualitySettings.shadowResolution);
            }
            finally
            {
                Set(CustomShadows, false);
                // The stepper values go back to 1000 and 2, where the other shadow tests expect
                // them to start.
                StepTo(ShadowDist, () => M.ShadowDistance, 1000f);
                StepTo(ShadowQ, () => M.ShadowQualityLevel, 2);
            }
            // With custom shadows off, the override flag is cleared and the game's default
            // distance is in force again.
            Assert.False(GlobalGfxSettings.IsShadowsDistanceOverridden);
            Assert.Equal(GlobalGfxSettings.DEFAULT_SHADOWS_DISTANCE, GlobalGfxSettings.ShadowsDistance);
        }

        [Fact]
        public void J10_WeatherFogCloudsAndRainOff()
        {
            var weather = F.Resolve<WeatherController>();
            var fog = F.Resolve<FogController>();
            var sky = F.Resolve<SkyboxController>();
            var sim = F.Resolve<WeatherManager>();
            try
            {
                // Rainy weather at 80 % is rendered once so that the fog has a nonzero baseline of
                // 70 to be switched off from.
                sim.SetWeather(WeatherKind.Rainy, Percent.FromPercentVal(80));
                weather.RenderUpdate();
                Assert.Equal(70f, fog.FogIntensity);

                Set(NoFog, true);
                Set(NoClouds, true);
                Set(NoRain, true);
                for (int pass = 0; pass < 2; pass++) // at once, then on the next weather frame
                {
                    Assert.Equal(0f, fog.FogIntensity);
                    Assert.Equal(0f, fog.FogDensity);
                    Assert.Equal(0f, sky.CloudIntensity);
                    Assert.Equal(0f, weather.RainIntensity);
                    weather.RenderUpdate();
                }

                // Switching the settings off restores fog 70, clouds 1 and rain 0.8 at once,
                // without waiting for another RenderUpdate.
                Set(NoFog, false);
                Set(NoClouds, false);
                Set(NoRain, false);
                Assert.Equal(70f, fog.FogIntensity);
                Assert.Equal(1f, sky.CloudIntensity);
                Assert.Equal(0.8f, weather.RainIntensity, 3);
            }
            finally
            {
                Set(NoFog, false);
                Set(NoClouds, false);
                Set(NoRain, false);
                // Weather goes back to sunny at zero, the state that FogDisableBeatsReduce relies
                // on for its 20 % fog.
                sim.SetWeather(WeatherKind.Sunny, Percent.Zero);
                weather.RenderUpdate();
            }
        }

        [Fact]
        public void J11_BuildingSmokeAndVehicleDustOff()
        {
            var smoke = new GameObject("smoke").AddComponent<ParticleSystem>();
            var dust = new GameObject("dust").AddComponent<ParticleSystem>();
            // The smoke controller is built before the setting changes, so it tests how the mod
            // treats a machine that already exists.
            var machine = new MachineParticlesController(new[] { new ParticleSystemData(smoke, 60f) });
            var vehicles = new DustParticlesController(new GameObject("clonable").AddComponent<ParticleSystem>(), new[] { dust });
            // This controller's particle GameObject is destroyed before the setting is switched
            // on, to check that the mod drops controllers whose object is gone.
            var demolished = new GameObject("smoke3");
            var gone = new MachineParticlesController(new[] { new ParticleSystemData(demolished.AddComponent<ParticleSystem>(), 60f) });
            UnityEngine.Object.Destroy(demolished);
            // Reflection into the mod's private static set of tracked machine controllers; the
            // test breaks if the field is renamed or is no longer a HashSet<object>.
            var tracked = (HashSet<object>)typeof(M).Assembly.GetType("TweaksPP.TweaksPPParticles")!
                .GetField("s_machineCtrls", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
            machine.SetWorking(true);
            try
            {
                // Five dust particles are emitted before the setting, so the clearing asserted
                // below has something to remove.
                vehicles.EmitForVehicle(0, 100f, 5);
                Assert.Equal(5, dust.particleCount);
                Set(NoSmoke, true);
                Set(NoDust, true);
                Assert.Equal(0, dust.particleCount); // what was in the air is cleared
                Assert.DoesNotContain(gone, tracked); // a demolished building's machine is let go
                Assert.Contains(machine, tracked);
                // A full-second render and another emit after switching on must produce no smoke
                // or dust at all.
                machine.RenderUpdate(1f);
                vehicles.EmitForVehicle(0, 100f, 5);
                Assert.Equal(0, smoke.particleCount);
                Assert.Equal(0, dust.particleCount);

                var later = new GameObject("smoke2").AddComponent<ParticleSystem>();
                new MachineParticlesController(new[] { new ParticleSystemData(later, 60f) }).RenderUpdate(1f);
                Assert.Equal(0, later.particleCount); // a machine built while the setting is on
            }
            finally
            {
                Set(NoSmoke, false);
                Set(NoDust, false);
            }
            // After the settings are off, the same calls yield 60 smoke and 5 dust particles
            // again, so the existing controllers were not left disabled.
            machine.RenderUpdate(1f);
            vehicles.EmitForVehicle(0, 100f, 5);
            Assert.Equal(60, smoke.particleCount);
            Assert.Equal(5, dust.particleCount);
        }

        [Fact]
        public void J12_SoundMultipliersScaleVehicleAndTrainAudio()
        {
            // Truck with a base range of 100, created before the multiplier changes.
            var truck = Sound("TruckEngine", "Assets/Sounds/Vehicles/Truck", 100);
            EntitySoundMb train = null;
            try
            {
                // Stepping the vehicle multiplier to 2 rescales the existing truck at once: 100 ×
                // 2 = 200.
                StepTo(VehicleSound, () => M.VehicleSoundMultiplier, 2f);
                Assert.Equal(200f, Range(truck));

                StepTo(TrainVolume, () => M.TrainSoundMultiplier, 0.5f);
                StepTo(TrainRange, () => M.TrainRangeMultiplier, 0.5f);
                train = Sound("Locomotive", "Assets/Sounds/Trains/Diesel", 300);
                // A train sound created after the multipliers changed still has its base 300 until
                // the mod's next periodic pass.
                Assert.Equal(300f, Range(train));
                F.Run(3.1f); // picked up by the next 3 s pass
                // 300 × 0.5 = 150 once the pass has run.
                Assert.Equal(150f, Range(train));
                Assert.Equal(0.5f, train.Volume); // the listener stands on the sound
                Assert.Equal(200f, Range(truck)); // passes keep the applied range, not compound it
            }
            finally
            {
                // Every multiplier goes back to 1.
                StepTo(VehicleSound, () => M.VehicleSoundMultiplier, 1f);
                StepTo(TrainVolume, () => M.TrainSoundMultiplier, 1f);
                StepTo(TrainRange, () => M.TrainRangeMultiplier, 1f);
            }
            // Ranges return exactly to their bases of 100 and 300.
            Assert.Equal(100f, Range(truck));
            Assert.Equal(300f, Range(train));
            UnityEngine.Object.Destroy(truck.gameObject);
            UnityEngine.Object.Destroy(train.gameObject);
        }

        [Fact]
        public void J13_UnlimitedTerrainDesignations()
        {
            var tool = new TerrainDesignationController();
            try
            {
                Set(Designations, true);
                // A drag from 0 to 400 along x; with the cap lifted, the area reaches x 400 and
                // gets 400 / 4 + 1 = 101 origins.
                tool.StartDrag(new Tile2i(0, 0), remove: false);
                tool.DragTo(new Tile2i(400, 0));
                tool.EndDrag();
                Assert.Equal(new Tile2i(400, 0), tool.AreaEnd);
                Assert.Equal(101, tool.DesignatedOrigins.Count); // every 4 tiles, past the 192 cap

                // A remove drag over the same span clears every origin that the first drag added.
                tool.StartDrag(new Tile2i(0, 0), remove: true);
                tool.DragTo(new Tile2i(400, 0));
                tool.EndDrag();
                Assert.Empty(tool.DesignatedOrigins);
            }
            finally { Set(Designations, false); }
            // Without the setting, the same drag stops at x 191 and yields 192 / 4 = 48 origins.
            tool.StartDrag(new Tile2i(0, 0), remove: false);
            tool.DragTo(new Tile2i(400, 0));
            tool.EndDrag();
            Assert.Equal(new Tile2i(191, 0), tool.AreaEnd);
            Assert.Equal(48, tool.DesignatedOrigins.Count);
        }

        [Fact]
        public void J14_UnlimitedDemolishArea()
        {
            var handler = new AreaRemovalHandler();
            try
            {
                Set(Demolish, true);
                // The drag runs from (0,0) to (2000,-900); the area's min and max are taken per
                // axis, giving max (2000,0) and min (0,-900).
                handler.StartDrag(new Tile2i(0, 0));
                Assert.True(handler.TryHandleHover(new Tile2i(2000, -900)));
                Assert.Equal(new Tile2i(2000, 0), handler.AreaMax);
                Assert.Equal(new Tile2i(0, -900), handler.AreaMin);
            }
            finally { Set(Demolish, false); }
            // No new StartDrag: the earlier drag from (0,0) is hovered again, now clamped at x 511
            // by the game's cap.
            handler.TryHandleHover(new Tile2i(2000, -900));
            Assert.Equal(new Tile2i(511, 0), handler.AreaMax);
        }

        [Fact]
        public void J15_UnlimitedUpgradeArea()
        {
            var tool = new UpgradeToolInputController();
            try
            {
                Set(Upgrade, true);
                tool.Activate();
                tool.AreaSelection.Select(new Tile2i(0, 0), new Tile2i(1000, 1000));
                Assert.Equal(new Tile2i(1000, 1000), tool.AreaSelection.AreaMax);
            }
            finally { Set(Upgrade, false); }
            tool.Activate();
            tool.AreaSelection.Select(new Tile2i(0, 0), new Tile2i(1000, 1000));
            Assert.Equal(new Tile2i(99, 99), tool.AreaSelection.AreaMax);
        }

        [Fact]
        public void J16_QuickRemoveFollowsADemolish()
        {
            var scheduler = F.Resolve<InputScheduler>();
            var tool = new DeleteEntityInputController(scheduler);
            // Collects the scheduler's pending deconstruction and quick-remove commands for one
            // entity id, keeping the order in which they were queued.
            var cmds = (EntityId id) => scheduler.PendingCommands.Where(c =>
                c is QuickRemoveFromEntityCmd q && q.EntityId == id || c is StartDeconstructionOfStaticEntityCmd s && s.EntityId == id).ToList();
            try
            {
                Set(QuickRemove, true);
                // With quick remove on, the deconstruction command is queued first and the
                // quick-remove command after it.
                tool.DemolishEntity(new EntityId(9001));
                var both = cmds(new EntityId(9001));
                Assert.Equal(2, both.Count);
                Assert.IsType<StartDeconstructionOfStaticEntityCmd>(both[0]);
                Assert.IsType<QuickRemoveFromEntityCmd>(both[1]);
            }
            finally { Set(QuickRemove, false); }
            // A second id keeps the commands queued above out of this count, so a single
            // deconstruction proves that quick remove stopped.
            tool.DemolishEntity(new EntityId(9002));
            Assert.IsType<StartDeconstructionOfStaticEntityCmd>(Assert.Single(cmds(new EntityId(9002))));
        }

        [Fact]
        public void J17_UnlimitedForestryAreaAndBackToItsRealSize()
        {
            var proto = new ForestryTowerProto("Forestry", new ForestryTowerProto.ForestryArea(new RelTile2i(20, 20), new RelTile1i(50)));
            var inspector = new ForestryTowerInspector();
            inspector.SetEntity(new ForestryTower(proto, new Tile2i(100, 100)));
            try
            {
                Set(Forestry, true);
                // The area editor is opened through the inspector's button, so its limit is taken
                // from the setting in force at that moment.
                Ui.Click(Ui.Button(inspector, "Edit area"));
                // The editor's max edge becomes 9999 and a vertex moves freely to (-1000,-1000).
                Assert.Equal((Fix32)9999, inspector.AreaEditor.MaxEdgeSize);
                Vector2f moved = inspector.AreaEditor.MoveVertex(0, new Vector2f(-1000, -1000));
                Assert.Equal(new Vector2f(-1000, -1000), moved);
                Assert.Equal(50, proto.Area.MaxAreaEdgeSize.Value); // the proto keeps its size
            }
            finally { Set(Forestry, false); }
            // Reopening after the setting is off shows the proto's own limit of 50, and the same
            // move is clamped to (60,60).
            Ui.Click(Ui.Button(inspector, "Edit area"));
            Assert.Equal((Fix32)50, inspector.AreaEditor.MaxEdgeSize);
            Assert.Equal(new Vector2f(60, 60), inspector.AreaEditor.MoveVertex(0, new Vector2f(-1000, -1000)));
        }

        [Fact]
        public void J18_DesignationVisualsKeyToastAndTab()
        {
            var renderer = F.Resolve<TerrainDesignationsRenderer>();
            // The activator is switched on so that the renderer would draw; only the mod's visual
            // switch can then stop it.
            var activator = renderer.CreateActivator();
            activator.SetActive(true);
            try
            {
                Set(ShowDesignations, true);
                // Baseline frame count; RenderUpdate is expected to leave it unchanged while the
                // visuals are off and to raise it by one while they are on.
                int frames = renderer.RenderedFrames;
                // One Ctrl+Shift+D flips the visuals off, shows an OFF toast and clears the
                // matching settings toggle.
                PressCtrlShiftD();
                Assert.False(M.DesignationsVisualEnabled);
                Assert.Contains(GUI.HostLabels, l => l.text == "Designation visuals: OFF");
                Assert.False(Ui.Near<Toggle>(F.Window, ShowDesignations).IsOn);
                renderer.RenderUpdate();
                Assert.Equal(frames, renderer.RenderedFrames);

                PressCtrlShiftD();
                Assert.True(M.DesignationsVisualEnabled);
                Assert.Contains(GUI.HostLabels, l => l.text == "Designation visuals: ON");
                renderer.RenderUpdate();
                Assert.Equal(frames + 1, renderer.RenderedFrames);
                // After 1.5 s, no toast text starting with "Designation visuals" is left.
                F.Run(1.5f);
                Assert.DoesNotContain(GUI.HostLabels, l => l.text.StartsWith("Designation visuals"));
            }
            finally
            {
                activator.SetActive(false);
                // Visuals are left on, the state this test starts from.
                Set(ShowDesignations, true);
            }
        }

        private void PressCtrlShiftD()
        {
            // All three keys are held for one frame and then released for another, so each call is
            // one full press and the next call starts from released keys.
            Input.HostSetKey(KeyCode.LeftControl, true);
            Input.HostSetKey(KeyCode.LeftShift, true);
            Input.HostSetKey(KeyCode.D, true);
            F.Run(ModHost.FrameSeconds);
            Input.HostReleaseAll();
            F.Run(ModHost.FrameSeconds);
        }

        [Fact]
        public void J19_StackerDesignationsPanelShowsTheOverlay()
        {
            var renderer = F.Resolve<TerrainDesignationsRenderer>();
            var inspector = new StackerTowerInspector();
            try
            {
                // The stacker inspector shows a "Designations" label that the mod adds.
                Assert.Contains(Ui.All(inspector), c => c is Label l && l.Text == "Designations");
                Ui.SetToggle(inspector, "Designations on/off", true);
                Assert.True(M.StackerDesignationsEnabled);
                // After 2.1 s, the settings window toggle mirrors the switch made in the
                // inspector.
                F.Run(2.1f);
                Assert.True(Ui.Near<Toggle>(F.Window, "Designations around the stacker selected in the stacker window").IsOn);
                // Selecting a stacker shows the designations renderer, and deactivating the
                // inspector hides it again.
                inspector.SetEntity(new StackerTower(new LayoutEntityProto("Stacker"), new Tile2i(0, 0)));
                F.Run(ModHost.FrameSeconds);
                Assert.True(renderer.IsShown);
                inspector.Deactivate();
                F.Run(ModHost.FrameSeconds);
                Assert.False(renderer.IsShown);

                // Another save loaded: its renderer shows the designations.
                var next = new Mafi.DependencyResolverBuilder().BuildResolver();
                // Booting the overlay with a new resolver makes it drive that resolver's renderer,
                // as happens when another save is loaded.
                StackerDesignationOverlay.Boot(next);
                inspector.SetEntity(new StackerTower(new LayoutEntityProto("Stacker"), new Tile2i(0, 0)));
                F.Run(ModHost.FrameSeconds);
                Assert.True(next.Resolve<TerrainDesignationsRenderer>().IsShown);
                inspector.Deactivate();
                F.Run(ModHost.FrameSeconds);
                Assert.False(next.Resolve<TerrainDesignationsRenderer>().IsShown);
            }
            finally
            {
                // The overlay is booted on the fixture's resolver again so that later tests find
                // its renderer in use.
                StackerDesignationOverlay.Boot(F.Host.Resolver);
                Ui.SetToggle(inspector, "Designations on/off", false);
            }
            Assert.False(M.StackerDesignationsEnabled);
        }

        [Fact]
        public void J20_PausedBlueprintColour()
        {
            var renderer = new InstancedChunkBasedLayoutEntitiesRenderer();
            // Instance 0 is paused and instance 1 is not.
            renderer.AddEntity(Paused(true));
            renderer.AddEntity(Paused(false));
            try
            {
                // Index 1 recolours only the paused instance; the running one keeps the game's
                // BLUEPRINT_COLOR.
                StepTo(BlueprintColor, () => M.PlanningBuildingColorIndex, 1);
                renderer.RenderUpdate();
                Assert.Equal(new ColorRgba(255, 221, 40, 128), renderer.Instances[0].Color);
                Assert.Equal(InstancedChunkBasedLayoutEntitiesRenderer.BLUEPRINT_COLOR, renderer.Instances[1].Color);
            }
            finally { StepTo(BlueprintColor, () => M.PlanningBuildingColorIndex, 0); }
            // Index 0 means the game's own paused colour.
            renderer.RenderUpdate();
            Assert.Equal(InstancedChunkBasedLayoutEntitiesRenderer.PAUSED_BLUEPRINT_COLOR, renderer.Instances[0].Color);
        }

        // ---- rules ----

        [Fact]
        public void ZoomLimitsReachACameraThatEntersAMode()
        {
            // A fresh model, not the fixture's, to check that the zoom limits are applied when a
            // camera enters a mode.
            var camera = new OrbitalCameraModel();
            try
            {
                Set(Zoom, true);
                // Entering Photo mode with the setting on gives limits of 1 and 10000.
                camera.SetMode(CameraMode.Photo);
                Assert.Equal(1f, camera.MinPivotDistance.Value.ToFloat());
                Assert.Equal(10000f, camera.MaxPivotDistance.Value.ToFloat());
            }
            finally { Set(Zoom, false); }
            // Switching the setting off restores 16 and 400 on this camera too.
            Assert.Equal(16f, camera.MinPivotDistance.Value.ToFloat());
            Assert.Equal(400f, camera.MaxPivotDistance.Value.ToFloat());
            F.Resolve<OrbitalCameraModel>().SetMode(CameraMode.Default);
        }

        [Fact]
        public void ShadowQualityStepsBetweenItsTwoLevels()
        {
            try
            {
                // Three "-" clicks from level 2 stop at 1, and three "+" clicks stop at 2; both
                // ends of the stepper are clamped.
                Ui.Step(F.Window, ShadowQ, "-", 3);
                Assert.Equal(1, M.ShadowQualityLevel);
                Assert.Equal(2, QualitySettings.shadowCascades);
                Ui.Step(F.Window, ShadowQ, "+", 3);
                Assert.Equal(2, M.ShadowQualityLevel);
                Assert.Equal(4, QualitySettings.shadowCascades);
            }
            finally { StepTo(ShadowQ, () => M.ShadowQualityLevel, 2); }
        }

        [Fact]
        public void CustomShadowDistanceWaitsWhileShadowsAreOff()
        {
            try
            {
                // Custom distance is switched on while shadows are disabled, so the distance has
                // to wait.
                Set(CustomShadows, false);
                Set(NoShadows, true);
                Set(CustomShadows, true);
                StepTo(ShadowDist, () => M.ShadowDistance, 1500f);
                // While shadows are off, the game keeps its default distance even though 1500 has
                // been chosen.
                Assert.Equal(GlobalGfxSettings.DEFAULT_SHADOWS_DISTANCE, GlobalGfxSettings.ShadowsDistance);
                Set(NoShadows, false);
                // Enabling shadows again applies the 1500 that was waiting.
                Assert.Equal(1500f, GlobalGfxSettings.ShadowsDistance);
            }
            finally
            {
                Set(NoShadows, false);
                Set(CustomShadows, false);
                StepTo(ShadowDist, () => M.ShadowDistance, 1000f);
            }
            Assert.Equal(GlobalGfxSettings.DEFAULT_SHADOWS_DISTANCE, GlobalGfxSettings.ShadowsDistance);
        }

        /// <summary>
        /// Disable alone gives 0, reduce alone gives 10, and both give 0, so disable wins.
        /// </summary>
        [Theory]
        [InlineData(true, false, 0f)]
        [InlineData(false, true, 10f)]
        [InlineData(true, true, 0f)]
        public void FogDisableBeatsReduce(bool disable, bool reduce, float expected)
        {
            var fog = F.Resolve<FogController>();
            try
            {
                Set(NoFog, disable);
                Set(LessFog, reduce);
                F.Resolve<WeatherController>().RenderUpdate(); // sunny: 20 %
                Assert.Equal(expected, fog.FogIntensity);
            }
            finally
            {
                Set(NoFog, false);
                Set(LessFog, false);
            }
            // With both off, sunny fog is back at 20.
            Assert.Equal(20f, fog.FogIntensity);
        }

        /// <summary>
        /// Expected ranges per category on a base of 100: vehicles ×2 = 200, machines and power
        /// ×1.5 = 150, trains ×0.5 = 50, and the bare Smelter path 150.
        /// </summary>
        [Theory]
        [InlineData("TruckEngine", "Assets/Sounds/Vehicles/Truck", 200f)]
        [InlineData("ExcavatorArm", "Assets/Sounds/Machines/Crusher", 150f)]
        [InlineData("CombustionEngine", "Assets/Sounds/Power/Engine", 150f)]
        [InlineData("TrainEngine", "Assets/Sounds/Trains/Diesel", 50f)]
        [InlineData("Smelter", "Assets/Sounds/Smelter", 150f)]
        public void SoundCategoryPicksTheMultiplier(string name, string desc, float expected)
        {
            // The sound exists before the multipliers change, so the steps themselves must
            // re-apply its range; J12 shows that a sound created afterwards waits for the periodic
            // pass instead.
            var sound = Sound(name, desc, 100);
            try
            {
                StepTo(VehicleSound, () => M.VehicleSoundMultiplier, 2f);
                StepTo(MachineSound, () => M.MachineSoundMultiplier, 1.5f);
                StepTo(TrainRange, () => M.TrainRangeMultiplier, 0.5f);
                Assert.Equal(expected, Range(sound), 3);
            }
            finally
            {
                StepTo(VehicleSound, () => M.VehicleSoundMultiplier, 1f);
                StepTo(MachineSound, () => M.MachineSoundMultiplier, 1f);
                StepTo(TrainRange, () => M.TrainRangeMultiplier, 1f);
                UnityEngine.Object.Destroy(sound.gameObject);
            }
        }

        [Fact]
        public void UnlimitedDesignationsFreePolygonVertices()
        {
            var editor = new PolygonEditState();
            // Triangle editor with a limit of 50; without the setting, moving a vertex far away is
            // clamped.
            editor.Initialize(new[] { new Vector2f(0, 0), new Vector2f(10, 0), new Vector2f(10, 10) }, 50);
            try
            {
                Set(Designations, true);
                // With unlimited designations, the vertex goes wherever it is moved.
                Assert.Equal(new Vector2f(900, 900), editor.MoveVertex(0, new Vector2f(900, 900)));
            }
            finally { Set(Designations, false); }
            // With the setting off, the same move ends at (60,50).
            Assert.Equal(new Vector2f(60, 50), editor.MoveVertex(0, new Vector2f(900, 900)));
        }

        [Fact]
        public void BlueprintColourIndexZeroIsTheGameColourAndTheRangeIsClamped()
        {
            var renderer = new InstancedChunkBasedLayoutEntitiesRenderer();
            renderer.AddEntity(Paused(true));
            try
            {
                // Two "-" clicks from 0 stay at 0, and index 0 keeps the game's paused colour.
                Ui.Step(F.Window, BlueprintColor, "-", 2);
                Assert.Equal(0, M.PlanningBuildingColorIndex);
                renderer.RenderUpdate();
                Assert.Equal(InstancedChunkBasedLayoutEntitiesRenderer.PAUSED_BLUEPRINT_COLOR, renderer.Instances[0].Color);

                // Twelve "+" clicks stop at 8, the top of the stepper.
                Ui.Step(F.Window, BlueprintColor, "+", 12);
                Assert.Equal(8, M.PlanningBuildingColorIndex);
                renderer.RenderUpdate();
                Assert.Equal(new ColorRgba(245, 245, 245, 128), renderer.Instances[0].Color);

                M.PlanningBuildingColorIndex = 9; // past the palette: the game's colour stays
                renderer.RenderUpdate();
                Assert.Equal(InstancedChunkBasedLayoutEntitiesRenderer.PAUSED_BLUEPRINT_COLOR, renderer.Instances[0].Color);
            }
            finally
            {
                // The index is put back inside the stepper's range before stepping down to 0.
                M.PlanningBuildingColorIndex = 8;
                StepTo(BlueprintColor, () => M.PlanningBuildingColorIndex, 0);
            }
        }
    }
}
