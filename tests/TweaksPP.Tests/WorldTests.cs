/*
 * Drives world-facing features through the shared mod fixture: farm alert silencing, the farm
 * inspector's bell row, mining tower labels on the game's overlay and their billboard fallback,
 * per-save tower area colours, depth labels over deposits, the recipe display swap, steam and
 * exhaust storage, and product statistics. Settings are changed by clicking the Tweaks++ tab's
 * toggles and steppers or by writing the manager's statics. Overlay internals are read by
 * reflection. Because every test shares one mod instance, each restores what it changes in
 * finally, often through LabelSettings' defaults.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Mafi;
using Mafi.Core.Buildings.Farms;
using Mafi.Core.Buildings.Mine;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Notifications;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain;
using Mafi.Core.Terrain.Resources;
using Mafi.Core.Vehicles.Trucks.JobProviders;
using Mafi.Unity;
using Mafi.Unity.InputControl.ResVis;
using Mafi.Unity.Mine;
using Mafi.Unity.Ui.Inspectors;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using Xunit;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using M = TweaksPP.TweaksPPManager;

namespace TweaksPP.Tests
{
    /// <summary>J44-J51: farms, mining towers, resource labels, recipe display, steam storage, statistics.</summary>
    [Collection("Mod")]
    public class WorldTests
    {
        /// <summary>
        /// The tab text of the master mining-tower-labels toggle.
        /// </summary>
        private const string LABELS = "Mining tower labels";
        /// <summary>
        /// Per-save file, in the current config folder, that holds tower area colours as "id=index"
        /// lines.
        /// </summary>
        private const string COLORS_FILE = "mining_tower_colors.txt";
        /// <summary>
        /// Expected line colours: CYAN for index 0, RED for the inspector's Red button (stored as
        /// 2), PURPLE for the highest index the clamp allows (6).
        /// </summary>
        private static readonly Color CYAN = new Color(0.31f, 0.55f, 1f), RED = new Color(1f, 0.31f, 0.31f), PURPLE = new Color(0.71f, 0.39f, 1f);
        private readonly ModFixture F;

        public WorldTests(ModFixture fixture) { F = fixture; }

        /// <summary>
        /// The Tweaks++ tab, searched for setting rows by label text.
        /// </summary>
        private UiComponent Tab => F.Window;

        /// <summary>Clicks the stepper button <paramref name="sign"/> in the settings row <paramref name="label"/>.</summary>
        private void Frame() => F.Run(ModHost.FrameSeconds);

        /// <summary>
        /// With an output buffer the farm counts as growing; the empty array gives a bare farm with
        /// nothing to store.
        /// </summary>
        private Farm NewFarm(bool withOutput) =>
            new Farm(new LayoutEntityProto("T5Farm"), new Tile2i(30, 30),
                withOutput ? new[] { new ProductBuffer(new Quantity(10), new ProductProto("T5Crop")) } : new ProductBuffer[0],
                F.Resolve<NotificationsManager>());

        /// <summary>
        /// Uses the first mining tower proto the host registered, with empty product lists.
        /// </summary>
        private MineTower NewTower(int x, int y) =>
            new MineTower(F.Host.Protos.All<MineTowerProto>().First(), new Tile2i(x, y),
                F.Resolve<TruckJobProviderContext>(), new ProductProto[0], new ProductProto[0]);

        /// <summary>
        /// Reads the overlay's private per-tower list; index i matches the order towers were added.
        /// </summary>
        private static object OverlayData(TowerAreaStatusOverlay overlay, int i) =>
            ((IList)typeof(TowerAreaStatusOverlay).GetField("m_overlayData", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(overlay)!)[i]!;

        private static PanelWithHeader PanelOf(TowerAreaStatusOverlay overlay, int i)
        {
            object data = OverlayData(overlay, i);
            // Each overlay entry carries its label panel in a public field named Panel.
            return (PanelWithHeader)data.GetType().GetField("Panel")!.GetValue(data)!;
        }

        /// <summary>
        /// The x component of the panel's style scale, which is what label scale changes.
        /// </summary>
        private static float ScaleOf(PanelWithHeader panel) => panel.RootElement.style.scale.value.value.x;

        /// <summary>
        /// The default arguments are the values every test restores; callers override only the
        /// settings they examine.
        /// </summary>
        private static void LabelSettings(float scale = 2.2f, float width = 3.8f, int color = 0, float damping = 0.55f,
            float zoomStart = 300f, float towerHeight = 50f, float areaHeight = 67f)
        {
            M.MiningTowerLabelsScale = scale;
            M.MiningTowerLabelsLineWidth = width;
            M.MiningTowerLabelsLineColorIndex = color;
            M.MiningTowerLabelsZoomDamping = damping;
            M.MiningTowerLabelsZoomStart = zoomStart;
            M.MiningTowerLabelsTowerHeight = towerHeight;
            M.MiningTowerLabelsAreaHeight = areaHeight;
        }

        [Fact]
        public void J44_SilenceFarmAlerts()
        {
            var notifs = F.Resolve<NotificationsManager>();
            var world = F.Resolve<EntitiesManager>();
            // The farm is added to the world and given a crop so crop alerts apply to it.
            Farm farm = world.Add(NewFarm(false));
            farm.HasCrop = true;
            var full = new NotificationProto("CropCouldNotBeStored");
            var died = new NotificationProto("CropDiedNoWater");
            try
            {
                // With both silences on, neither added alert stays active for the farm and the
                // crop-will-dry flag stays off after 0.1 s.
                Ui.SetToggle(Tab, "Silence farm inventory full alerts", true);
                Ui.SetToggle(Tab, "Silence farm crop alerts", true);
                notifs.AddNotification(full, farm);
                notifs.AddNotification(died, farm);
                F.Run(0.1f);
                Assert.DoesNotContain(notifs.ActiveNotifications, n => n.Entity == farm);
                Assert.False(farm.IsCropWillDryNotificationActive);

                // With both off, the two added alerts stay and a CropWillDry alert appears during
                // the 0.1 s run, setting the farm's flag.
                Ui.SetToggle(Tab, "Silence farm inventory full alerts", false);
                Ui.SetToggle(Tab, "Silence farm crop alerts", false);
                notifs.AddNotification(full, farm);
                notifs.AddNotification(died, farm);
                F.Run(0.1f);
                Assert.Equal(new[] { "CropCouldNotBeStored", "CropDiedNoWater", "CropWillDry" },
                    notifs.ActiveNotifications.Where(n => n.Entity == farm).Select(n => n.Proto.Id.Value).OrderBy(s => s));
                Assert.True(farm.IsCropWillDryNotificationActive);
            }
            finally
            {
                // Removes the farm and any alerts still tied to it so later tests start clean.
                world.Remove(farm);
                foreach (var n in notifs.ActiveNotifications.Where(n => n.Entity == farm).ToArray()) notifs.RemoveNotification(n.Proto, farm);
            }
        }

        /// <summary>
        /// Inventory-full silencing covers only CropCouldNotBeStored; crop silencing covers the
        /// three CropDied ids; any other id is shown whatever the settings.
        /// </summary>
        [Theory]
        [InlineData("CropCouldNotBeStored", true, false, false)]
        [InlineData("CropCouldNotBeStored", false, true, true)]
        [InlineData("CropDiedNoMaintenance", false, true, false)]
        [InlineData("CropDiedNoFertility", false, true, false)]
        [InlineData("CropDiedNoWater", true, false, true)]
        [InlineData("SomeOtherAlert", true, true, true)]
        public void FarmAlertsSilenceOnlyTheirOwnIds(string id, bool silenceFull, bool silenceCrops, bool shown)
        {
            var notifs = F.Resolve<NotificationsManager>();
            var proto = new NotificationProto(id);
            M.SilenceFarmInventoryFullAlerts = silenceFull;
            M.SilenceFarmCropAlerts = silenceCrops;
            try
            {
                // Added with no entity, so the filter must decide by the notification id alone.
                notifs.AddNotification(proto, null);
                Assert.Equal(shown, notifs.ActiveNotifications.Any(n => n.Proto == proto));
            }
            finally
            {
                M.SilenceFarmInventoryFullAlerts = M.SilenceFarmCropAlerts = false;
                notifs.RemoveNotification(proto, null);
            }
        }

        [Fact]
        public void J45_FarmInspectorBellRowAlwaysShown()
        {
            const string ALWAYS = "Always show the full-buffer bell row in the farm window";
            var bare = new FarmInspector();
            var growing = new FarmInspector();
            // Each inspector has exactly one PanelRow, the bell row under test.
            PanelRow bareRow = Ui.All(bare).OfType<PanelRow>().Single();
            PanelRow growingRow = Ui.All(growing).OfType<PanelRow>().Single();
            try
            {
                Ui.SetToggle(Tab, ALWAYS, false);
                // Without the setting, the bare farm's row is hidden and the growing farm's row
                // shown; with it, the bare row shows too, and switching it back hides it again.
                bare.SetEntity(NewFarm(false));
                growing.SetEntity(NewFarm(true));
                Frame();
                Assert.False(bareRow.IsVisible);
                Assert.True(growingRow.IsVisible);

                Ui.SetToggle(Tab, ALWAYS, true);
                Frame();
                Assert.True(bareRow.IsVisible);

                Ui.SetToggle(Tab, ALWAYS, false);
                Frame();
                Assert.False(bareRow.IsVisible);
                Assert.True(growingRow.IsVisible);
            }
            finally { Ui.SetToggle(Tab, ALWAYS, false); }
        }

        [Fact]
        public void J46_MiningTowerLabelsRestyleTheGameOverlay()
        {
            var overlay = F.Resolve<TowerAreaStatusOverlay>();
            // Zero damping keeps the label scale at the set 2.2 during this test.
            LabelSettings(damping: 0f);
            Ui.SetToggle(Tab, LABELS, true);
            // Off, so the labels use the mod's own panel with a picture.
            Ui.SetToggle(Tab, "Keep the game's own label panels (no picture)", false);
            overlay.AddTower(NewTower(100, 100), new Vector3(105f, 0f, 100f));
            overlay.AddTower(NewTower(300, 300), new Vector3(360f, 0f, 300f));
            // The two towers just added are the last two overlay entries.
            int above = overlay.TowersCount - 2, over = above + 1;
            // The first child of the panel body holds the picture as its background image.
            System.Func<UnityEngine.UIElements.VisualElement> icon = () => PanelOf(overlay, above).Body.RootElement[0];
            try
            {
                Assert.NotNull(icon().style.backgroundImage.value.texture);
                // One step each: tower height 50 → 51 and line width 3.8 → 3.7. After two render
                // updates the lines end at 20+51 and 5+67.
                Ui.Step(Tab, "Label height over the tower", "+");
                Ui.Step(Tab, "Area line width", "-");
                overlay.RenderUpdate();
                overlay.RenderUpdate();
                Assert.Equal(20f + 51f, overlay.LineOf(above)!.Points[1].y, 3);
                Assert.Equal(5f + 67f, overlay.LineOf(over)!.Points[1].y, 3);
                Assert.Equal(3.7f, overlay.LineOf(above)!.Width, 3);
                Assert.Equal(CYAN, overlay.LineOf(above)!.Color);
                Assert.Equal(2.2f, ScaleOf(PanelOf(overlay, above)), 3);

                // Off, the picture is removed and the game's values return: line end 20, width
                // 0.6, scale 1.
                Ui.SetToggle(Tab, LABELS, false);
                overlay.RenderUpdate();
                overlay.RenderUpdate();
                Assert.Null(icon().style.backgroundImage.value.texture);
                Assert.Equal(20f, overlay.LineOf(above)!.Points[1].y, 3);
                Assert.Equal(0.6f, overlay.LineOf(above)!.Width, 3);
                Assert.Equal(1f, ScaleOf(PanelOf(overlay, above)), 3);

                // The game's own panels (no picture) are restyled too, and undone when the labels go off.
                Ui.SetToggle(Tab, LABELS, true);
                // Keeping the game's panels still applies the mod's scale, and turning the labels
                // off undoes it as before.
                Ui.SetToggle(Tab, "Keep the game's own label panels (no picture)", true);
                overlay.RenderUpdate();
                Assert.Equal(2.2f, ScaleOf(PanelOf(overlay, above)), 3);
                Ui.SetToggle(Tab, LABELS, false);
                overlay.RenderUpdate();
                overlay.RenderUpdate();
                Assert.Equal(0.6f, overlay.LineOf(above)!.Width, 3);
                Assert.Equal(1f, ScaleOf(PanelOf(overlay, above)), 3);
                Assert.Equal(20f, overlay.LineOf(above)!.Points[1].y, 3);
            }
            finally
            {
                // Restores the toggles and label settings, then saves so toggles.txt matches.
                Ui.SetToggle(Tab, "Keep the game's own label panels (no picture)", false);
                Ui.SetToggle(Tab, LABELS, true);
                LabelSettings();
                F.Manager.SaveToggles();
            }
        }

        [Fact]
        public void J46_FallbackBillboardsWhenTheOverlayCannotBeHooked()
        {
            var world = F.Resolve<EntitiesManager>();
            MineTower tower = world.Add(NewTower(64, 64));
            // A camera for the fallback labels to face.
            GameObject cam = new GameObject("T5Camera");
            cam.AddComponent<Camera>();
            LabelSettings(scale: 1.5f);
            Ui.SetToggle(Tab, LABELS, true);
            // The fallback is booted directly and must report itself active with its own host
            // object.
            MiningTowerLabelFallback.SetModPath(F.Host.ModFolder);
            MiningTowerLabelFallback.Boot(F.Host.Resolver, F.Resolve<Mafi.Unity.UiToolkit.UiRoot>());
            GameObject host = GameObject.Find("TweaksPP.MTLFallback")!;
            try
            {
                Assert.True(MiningTowerLabelFallback.IsActive);
                Frame();
                // Tile (64,64) is expected at world x = z = 128, at height 10.7 and with the set
                // scale 1.5.
                GameObject label = Object.FindObjectsOfType<GameObject>()
                    .Single(g => g.name == "TweaksPP.MTLabel" && g.transform.position.x == 128f && g.transform.position.z == 128f);
                Assert.Equal(4f + 6.7f, label.transform.position.y, 3);
                Assert.Equal(1.5f, label.transform.localScale.x, 3);

                // Turning labels off only hides the billboard; once the tower is removed, turning
                // them on destroys it, so Unity's == null is true.
                Ui.SetToggle(Tab, LABELS, false);
                Frame();
                Assert.False(label.activeSelf);
                world.Remove(tower);
                Ui.SetToggle(Tab, LABELS, true);
                Frame();
                Assert.True(label == null);
            }
            finally
            {
                // Destroys the fallback host and camera and removes the tower so later tests see
                // no extra objects.
                Object.Destroy(host);
                Object.Destroy(cam);
                world.Remove(tower);
                Ui.SetToggle(Tab, LABELS, true);
                LabelSettings();
            }
        }

        /// <summary>
        /// Each case: settings in, then expected scale, line width and colour index. Scale 0 is
        /// floored to 0.01, width 0 to 0.05, colour 9 clamps to 6 and -1 to 0. With the camera 400
        /// away, damping 0.5 from zoom start 100 gives 0.75, damping 5 from 0 gives 0.18, and a
        /// start of 1000 leaves 1.2.
        /// </summary>
        [Theory]
        [InlineData(0f, 0f, 9, 0f, 300f, 0.01f, 0.05f, 6)]
        [InlineData(1.2f, 1f, -1, 0.5f, 100f, 0.75f, 1f, 0)]
        [InlineData(1.2f, 1f, 0, 5f, 0f, 0.18f, 1f, 0)]
        [InlineData(1.2f, 1f, 0, 0.5f, 1000f, 1.2f, 1f, 0)]
        public void MiningTowerLabelSettingsAreFlooredAndClamped(float scale, float width, int color, float damping,
            float zoomStart, float wantScale, float wantWidth, int wantColor)
        {
            var overlay = F.Resolve<TowerAreaStatusOverlay>();
            var centroid = new Vector3(500f, 0f, 500f);
            overlay.AddTower(NewTower(440, 500), centroid);
            int i = overlay.TowersCount - 1;
            GameObject cam = new GameObject("T5Camera");
            cam.AddComponent<Camera>();
            // Places the camera about 400 units from the tower centroid, 5 up and 400 along z.
            cam.transform.position = centroid + new Vector3(0f, 5f, 400f);
            // Zero label heights keep the heights out of this test.
            LabelSettings(scale, width, color, damping, zoomStart, towerHeight: 0f, areaHeight: 0f);
            M.MiningTowerLabelsEnabled = true;
            try
            {
                overlay.RenderUpdate();
                Assert.Equal(wantScale, ScaleOf(PanelOf(overlay, i)), 3);
                Assert.Equal(wantWidth, overlay.LineOf(i)!.Width, 3);
                Assert.Equal(wantColor == 6 ? PURPLE : CYAN, overlay.LineOf(i)!.Color);
            }
            finally
            {
                Object.Destroy(cam);
                LabelSettings();
            }
        }

        [Fact]
        public void J47_AreaColourPickedInTheMineTowerInspector()
        {
            MineTower tower = NewTower(700, 700);
            var renderer = F.Resolve<TowerAreasRenderer>();
            var inspector = new MineTowerInspector();
            // A new tower has the default area colour until a button in its inspector is clicked.
            inspector.SetEntity(tower);
            string file = Path.Combine(M.CurrentConfigDir, COLORS_FILE);
            try
            {
                Assert.Equal(TowerAreasRenderer.DEFAULT_AREA_COLOR, renderer.AreaColorOf(tower));
                // Red stores index 2 as "id=2" in the current save's colour file; None restores
                // the default colour and removes that line.
                Ui.Click(Ui.Button(inspector, "Red"));
                Assert.Equal(RED, renderer.AreaColorOf(tower));
                Assert.Contains(tower.Id.Value + "=2", File.ReadAllLines(file));
                Assert.Equal("Test save", Path.GetFileName(M.CurrentConfigDir));

                Ui.Click(Ui.Button(inspector, "None"));
                Assert.Equal(TowerAreasRenderer.DEFAULT_AREA_COLOR, renderer.AreaColorOf(tower));
                Assert.DoesNotContain(tower.Id.Value + "=2", File.ReadAllLines(file));
            }
            finally { MiningTowerColorData.SetIndex(tower.Id.Value, 0); }
        }

        [Fact]
        public void MiningTowerColorData_FileFormatAndOneFilePerSave()
        {
            string saveDir = M.CurrentConfigDir;
            string file = Path.Combine(Directory.CreateDirectory(saveDir).FullName, COLORS_FILE);
            string? before = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                // Index 0, a negative index, an empty or non-numeric id, a non-numeric index or a
                // missing "=" are expected to be dropped; for the duplicate 9006 the later value 5
                // wins.
                File.WriteAllLines(file, new[] { "9001=3", "9002=0", "9003=-1", "=4", "x=2", "9004=y", "9005", "9006=2", "9006=5" });
                MiningTowerColorData.ReloadForCurrentSave();
                Assert.Equal(3, MiningTowerColorData.GetIndex(9001));
                Assert.Equal(5, MiningTowerColorData.GetIndex(9006));
                foreach (int id in new[] { 9002, 9003, 9004, 9005 })
                    Assert.False(MiningTowerColorData.TryGetIndex(id, out _));

                // Setting 9001 to 0 removes it, and the file is rewritten with only the remaining
                // entry and "\n" endings.
                MiningTowerColorData.SetIndex(9001, 0);
                Assert.Equal("9006=5\n", File.ReadAllText(file));

                // Another save reads and writes its own file, so 9006 has no colour there and 9010
                // is written only to that file.
                M.SetSaveName("T5 other save");
                MiningTowerColorData.ReloadForCurrentSave();
                Assert.Equal(0, MiningTowerColorData.GetIndex(9006));
                MiningTowerColorData.SetIndex(9010, 4);
                Assert.Equal("9010=4\n", File.ReadAllText(Path.Combine(M.CurrentConfigDir, COLORS_FILE)));

                // Back on "Test save", its file still has 9006=5 and no 9010.
                M.SetSaveName("Test save");
                MiningTowerColorData.ReloadForCurrentSave();
                Assert.Equal(5, MiningTowerColorData.GetIndex(9006));
                Assert.Equal(0, MiningTowerColorData.GetIndex(9010));
            }
            finally
            {
                // Restores the save and the original file contents (deleting a file that did not
                // exist), then reloads the colours.
                if (M.CurrentConfigDir != saveDir) M.SetSaveName("Test save");
                if (before == null) File.Delete(file);
                else File.WriteAllText(file, before);
                MiningTowerColorData.ReloadForCurrentSave();
            }
        }

        [Fact]
        public void J48_DepthLabelsShowWhileTheResourceOverlayIsOn()
        {
            var terrain = F.Resolve<TerrainManager>();
            var bars = F.Resolve<ResVisBarsRenderer>();
            var ore = new LooseProductProto("T5Ore");
            var other = new LooseProductProto("T5Other");
            var rock = new TerrainMaterialProto("T5OreRock", ore);
            // Every fourth tile in 128..191 becomes a column 10 tiles high with 6 tiles of ore
            // rock, inside chunk (2,2).
            for (int y = 128; y < 192; y += 4)
                for (int x = 128; x < 192; x += 4)
                    terrain.SetColumn(new Tile2i(x, y), new HeightTilesF(10), (rock, new ThicknessTilesF(6)));
            bars.AddChunkWithProduct(ore, new Chunk2i(2, 2));
            // The load's Init, as the terrain of this world holds the ore only now.
            GameObject.Find("TweaksPPTicker")!.GetComponent<ResourceDepthLabels>()!
                .Init(terrain, bars, F.Resolve<TerrainResourcesProvider>(), F.Resolve<AssetsDb>());
            GameObject cam = new GameObject("T5Camera");
            cam.AddComponent<Camera>();
            M.ResourceDepthLabelsScale = 2f;
            M.ResourceDepthLabelsHeight = 0f;
            try
            {
                Ui.SetToggle(Tab, "Depth labels over deposits", true);
                bars.SetActive(true);
                bars.SetProductVisible(ore, true);
                Frame();
                GameObject label = GameObject.Find("T++_NodeLabel")!;
                // bar top 13 tiles: 26 m + the bar's 6 m at scale 2
                Assert.Equal(new Vector3(316f, 26f + 12f, 316f), label.transform.position);
                Assert.Equal(2f, label.transform.localScale.x, 3);

                // An offset of -60, the lowest the load clamp allows, puts the label at y 22.
                M.ResourceDepthLabelsHeight = -60f;
                Frame();
                Assert.Equal(22f, label.transform.position.y, 3);

                // Turning the resource overlay off hides the label, and turning it back on shows
                // the same object again.
                bars.SetActive(false);
                Frame();
                Assert.False(label.activeSelf);
                bars.SetActive(true);
                Frame();
                Assert.True(label.activeSelf);

                // Mined down by 2 tiles, then another product shown before the next debounce: the
                // label is built afresh from the mined terrain and the old one's meshes go with it.
                Mesh mesh = label.GetComponentsInChildren<MeshFilter>()[0].sharedMesh!;
                // The columns drop from 10 to 8 tiles. The rebuilt label sits 2 tiles × 2 m lower:
                // 38 − 4 = 34, written as 22 + 12.
                M.ResourceDepthLabelsHeight = 0f;
                for (int y = 128; y < 192; y += 4)
                    for (int x = 128; x < 192; x += 4)
                        terrain.SetColumn(new Tile2i(x, y), new HeightTilesF(8), (rock, new ThicknessTilesF(6)));
                bars.SetProductVisible(other, true);
                Frame();
                Assert.True(label == null);
                Assert.True(mesh == null);
                label = GameObject.Find("T++_NodeLabel")!;
                Assert.Equal(22f + 12f, label.transform.position.y, 3);

                // Turning the setting off destroys the label object.
                Ui.SetToggle(Tab, "Depth labels over deposits", false);
                Frame();
                Assert.True(label == null);
            }
            finally
            {
                // Hides both products, turns the overlay off, turns the setting back on and
                // restores scale 3.8 and height 0.
                bars.SetProductVisible(other, false);
                bars.SetProductVisible(ore, false);
                bars.SetActive(false);
                Ui.SetToggle(Tab, "Depth labels over deposits", true);
                M.ResourceDepthLabelsScale = 3.8f;
                M.ResourceDepthLabelsHeight = 0f;
                Object.Destroy(cam);
            }
        }

        [Fact]
        public void J49_RecipeDisplaySwapFollowsTheSetting()
        {
            const string SWAP = "Swap the recipe display";
            var input = new ProductProto("T5In");
            var output = new ProductProto("T5Out");
            var display = new RecipeDisplay();
            try
            {
                Ui.SetToggle(Tab, SWAP, false);
                // Unswapped, inputs are on the left; swapped, outputs go left and inputs right on
                // the next SetRecipe.
                display.SetRecipe(new[] { input }, new[] { output });
                Assert.Same(input, display.Left[0]);

                Ui.SetToggle(Tab, SWAP, true);
                display.SetRecipe(new[] { input }, new[] { output });
                Assert.Same(output, display.Left[0]);
                Assert.Same(input, display.Right[0]);
            }
            finally
            {
                Ui.SetToggle(Tab, SWAP, false);
            }
        }

        [Fact]
        public void J50_SteamAndExhaustCanBeStored()
        {
            // A separate protos database with only the ids the patch looks at, a fluid tank and a
            // unit store.
            var db = new ProtosDb();
            ProductProto steam = db.Add(new ProductProto("SteamHi"));
            ProductProto exhaust = db.Add(new ProductProto("Exhaust"));
            ProductProto water = db.Add(new ProductProto("Water"));
            FluidStorageProto tank = db.Add(new FluidStorageProto("T5Tank", new Quantity(100), new Quantity(10)));
            UnitStorageProto crates = db.Add(new UnitStorageProto("T5Crates", new Quantity(100), new Quantity(10)));
            try
            {
                Ui.SetToggle(Tab, "Steam can be stored", true);
                Ui.SetToggle(Tab, "Exhaust can be stored", false);
                // The patch reads the settings when run, so it is run again after a toggle
                // changes; only the fluid tank gains steam, and water is never made storable.
                SteamStoragePatch.PatchProducts(db);
                Assert.True(tank.CanStore(steam));
                Assert.False(tank.CanStore(exhaust));
                Assert.False(tank.CanStore(water));
                Assert.False(crates.CanStore(steam));

                Ui.SetToggle(Tab, "Exhaust can be stored", true);
                SteamStoragePatch.PatchProducts(db);
                Assert.True(tank.CanStore(exhaust));
            }
            finally
            {
                Ui.SetToggle(Tab, "Steam can be stored", false);
                Ui.SetToggle(Tab, "Exhaust can be stored", false);
            }
        }

        [Fact]
        public void J51_StatisticsTotalsFollowEveryStoredChange()
        {
            var stats = new ProductStats(new ProductProto("T5Stat"));
            // The total adds both kinds of stored quantity: 7 + 50 = 57; a −20 change gives 37,
            // and both totals are kept as values.
            stats.StoredUnavailableQuantityChange(new Quantity(7));
            stats.StoredAvailableQuantityChange(new Quantity(50), false);
            Assert.Equal(57L, stats.StoredQuantityTotalStats.Current.Value);

            stats.StoredAvailableQuantityChange(new Quantity(-20), true);
            Assert.Equal(new[] { 57L, 37L }, stats.StoredQuantityTotalStats.Values.Select(v => v.Value));
        }
    }
}
