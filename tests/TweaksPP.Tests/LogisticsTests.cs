/*
 * Integration tests that drive the mod's logistics features through a shared game fixture. Each
 * test flips a setting by its toggle label in the mod window or clicks buttons in built UI,
 * advances simulated time with the fixture's Run, and then checks entity state, vehicle buffer
 * strategies or config files. Entities created through Add are recorded so that each test's
 * finally block can remove them, and settings are switched back there, because the fixture, its
 * window and the config files are shared by the whole collection. Shipyard preload tests also
 * share reservations held in static ShipyardPreloadManager state and written to a per-save text
 * file, so they clear both on exit. Build defaults tests read and write a text file that
 * BuildDefaultsManager.Load parses back into rules and product id lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Mine;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Economy;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Lifts;
using Mafi.Core.Factory.Sorters;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Factory.Zippers;
using Mafi.Core.PathFinding;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.SaveGame;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Core.Vehicles.Trucks.JobProviders;
using Mafi.Core.World;
using Mafi.Core.World.Entities;
using Mafi.Localization;
using Mafi.Unity.Ui.Inspectors;
using Mafi.Unity.Ui.World;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using Xunit;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using M = TweaksPP.TweaksPPManager;

namespace TweaksPP.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time. These tests depend on that because
    /// they share the fixture, its window, the manager and the config files.
    /// </summary>
    [Collection("Mod")]
    public class LogisticsTests
    {
        /// <summary>
        /// Shared fixture that supplies the host protos, resolved services, the mod window, the
        /// manager instance and simulated time.
        /// </summary>
        private readonly ModFixture _f;
        /// <summary>
        /// Every entity placed through Add, in order. RemoveAdded takes them out of the world and
        /// empties the list, so a test that fails midway leaves no entities for the next test.
        /// </summary>
        private readonly List<IEntity> _added = new List<IEntity>();

        public LogisticsTests(ModFixture f) { _f = f; }

        private EntitiesManager Entities => _f.Resolve<EntitiesManager>();
        private VehicleBuffersRegistry Registry => _f.Resolve<VehicleBuffersRegistry>();
        /// <summary>
        /// Looks a product up by its id text. First throws when no proto has that id, so a
        /// misspelled id fails the test at once.
        /// </summary>
        private ProductProto Product(string id) => _f.Host.Protos.All<ProductProto>().First(p => p.Id.Value == id);
        private static Tile2f At(int x, int y) => new Tile2f(x, y);

        /// <summary>
        /// Records the entity before handing it to EntitiesManager and returns what Add gives back,
        /// so the caller keeps working with the registered instance.
        /// </summary>
        private T Add<T>(T e) where T : IEntity { _added.Add(e); return Entities.Add(e); }
        private void RemoveAdded() { foreach (var e in _added) Entities.Remove(e); _added.Clear(); }

        /// <summary>
        /// Sets a mod setting by the text of its toggle in the fixture window, the same path a
        /// player takes.
        /// </summary>
        private void Setting(string label, bool on) => Ui.SetToggle(_f.Window, label, on);

        /// <summary>The first row that shows a label starting with <paramref name="text"/>.</summary>
        private static Row RowOf(UiComponent root, string text) =>
            Ui.All(root).OfType<Row>().First(r => r.AllChildren.OfType<Label>().Any(l => l.Text.StartsWith(text)));

        /// <summary>
        /// Needs an exact label match, unlike RowOf, so a label with more text after the given one
        /// does not count.
        /// </summary>
        private static bool Shows(UiComponent root, string text) => Ui.All(root).OfType<Label>().Any(l => l.Text == text);

        /// <summary>
        /// Spawns a truck at the tile and adds each (product id, quantity) pair to its cargo. The
        /// truck goes through Add, so it is removed after the test.
        /// </summary>
        private Truck LoadedTruck(Tile2f at, params (string Id, int Qty)[] cargo)
        {
            var t = Add(new Truck(new DrivingEntityProto("T4Truck"), at));
            foreach (var (id, q) in cargo) t.Cargo.Add(new ProductQuantity(Product(id), new Quantity(q)));
            return t;
        }

        /// <summary>
        /// Places the shipyard at a tile far from the other test entities. The bool goes straight
        /// to the constructor, and tests that expect ShipyardPreloadManager to report this shipyard
        /// as PrimaryShipyard keep it true.
        /// </summary>
        private Shipyard NewShipyard(bool primary = true) =>
            new Shipyard(new LayoutEntityProto("T4Shipyard"), new Tile2i(300, 300), Registry, new Quantity(1000), primary);

        /// <summary>
        /// Finds the input buffer the registry holds for this shipyard and product. First throws if
        /// none exists, so it is only called after the shipyard was added or a delivery was
        /// requested for it.
        /// </summary>
        private IProductBuffer CargoBuffer(Shipyard sy, ProductProto p) =>
            Registry.InputBuffers.First(kv => kv.Value.Owner == sy && kv.Key.Product == p).Key;

        /// <summary>
        /// Reads the manager's private _upgradeWindow field by reflection. The value can be null,
        /// which CloseUpgradeWindow handles with the null-conditional check.
        /// </summary>
        private UpgradeManagerWindow UpgradeWindow => (UpgradeManagerWindow)typeof(M)
            .GetField("_upgradeWindow", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_f.Manager);

        private void CloseUpgradeWindow()
        {
            // The same button both opens and closes the window, so it is clicked only while the
            // window is open; a click while it is closed would open it.
            if (UpgradeWindow?.IsOpen == true) Ui.Click(Ui.Button(_f.Window, "Upgrade Manager"));
        }

        /// <summary>
        /// Preload reservations are written to this file in the current config dir. Tests delete it
        /// in finally so that a later test starts with nothing on disk.
        /// </summary>
        private static string PreloadFile => Path.Combine(M.CurrentConfigDir, "shipyard_preload.txt");

        [Fact]
        public void J33_ThroughputBoostSpeedsUpConnectorsAndIsReversible()
        {
            const string label = "Faster storages, sorters, grates, zippers and lifts";
            var storage = _f.Host.Protos.All<StorageProto>().First(p => p.Id.Value == "StorageUnit");
            var grate = _f.Host.Protos.Add(new GrateProto("T4Grate", new Duration(29), new Duration(58)));
            var proto = new LayoutEntityProto("T4Connector");
            var sorter = Add(new Sorter(proto, new Tile2i(0, 0)));
            var zipper = Add(new Zipper(proto, new Tile2i(1, 0)));
            var mini = Add(new MiniZipper(proto, new Tile2i(2, 0)));
            var lift = Add(new Lift(proto, new Tile2i(3, 0)));
            // Snapshots every value the boost touches before it is turned on. Item2, Item4, Item5
            // and Item6 are the unnamed delay members of the tuple, and the whole tuple is
            // compared again at the end.
            var before = (storage.TransferLimit, sorter.Delay, sorter.MaxBufferSize, zipper.Delay, mini.Delay, lift.Delay, grate.TransferDelay, grate.MiningDuration);
            try
            {
                // With the boost on, the storage transfer limit doubles and the sorter delay
                // becomes a quarter by integer division, so a 20-tick delay would read 5. Zippers,
                // mini zippers and lifts only have to get faster.
                Setting(label, true);
                Assert.Equal(before.TransferLimit.Value * 2, storage.TransferLimit.Value);
                Assert.Equal(before.Item2.Ticks / 4, sorter.Delay.Ticks);
                Assert.True(sorter.MaxBufferSize.Value > before.MaxBufferSize.Value);
                Assert.True(zipper.Delay.Ticks < before.Item4.Ticks);
                Assert.True(mini.Delay.Ticks < before.Item5.Ticks);
                Assert.True(lift.Delay.Ticks < before.Item6.Ticks);
                // The grate proto was created with 29 and 58 ticks, and with the boost it must
                // read exactly 20 and 40.
                Assert.Equal(20, grate.TransferDelay.Ticks);
                Assert.Equal(40, grate.MiningDuration.Ticks);

                // Turning the boost off must restore each value exactly, so one on/off cycle
                // leaves nothing changed.
                Setting(label, false);
                Assert.Equal(before, (storage.TransferLimit, sorter.Delay, sorter.MaxBufferSize, zipper.Delay, mini.Delay, lift.Delay, grate.TransferDelay, grate.MiningDuration));
            }
            finally { Setting(label, false); RemoveAdded(); }
        }

        /// <summary>A vehicle on a path node cut off from a depot's spawn node (or joined to it).</summary>
        private (Vehicle Vehicle, VehiclePfNode Node) VehicleNearDepot(int x, bool cutOff, bool onRoad = false)
        {
            var pathability = _f.Resolve<ClearancePathabilityProvider>();
            var connectivity = _f.Resolve<VehiclesConnectivityManager>();
            // Reuses the first depot this test added, so every vehicle made in one test shares a
            // depot; only the first call builds one at (900, 900).
            var depot = _added.OfType<VehicleDepot>().FirstOrDefault()
                ?? Add(new VehicleDepot(new VehicleDepotProto("T4Depot", new EntityProto[0]), new Tile2i(900, 900)));
            // The depot's spawn node is put in group 4400. A vehicle node in the same group counts
            // as connected to it, and one in 4401 counts as cut off.
            connectivity.SetGroup(pathability.AddNode(depot.SpawnDrivePosition, 0), 4400);
            var v = Add(new Vehicle(new DrivingEntityProto("T4Excavator"), At(x, 900)));
            // The onRoad case lets J34 check that a vehicle driving on a road is not flagged even
            // when its node is cut off.
            v.IsDrivingOnRoad = onRoad;
            // Adds a path node at the vehicle's own tile so connectivity can be decided for where
            // it stands.
            var node = pathability.AddNode(new Tile2i(x, 900), 0);
            connectivity.SetGroup(node, cutOff ? 4401 : 4400);
            return (v, node);
        }

        [Fact]
        public void J34_StuckVehicleIsRecoveredAfterTheThreshold()
        {
            Setting("Recover vehicles that are stuck", true);
            try
            {
                // The vehicles stand on separate tiles (800, 801, 802) so each gets its own node
                // and group.
                var stuck = VehicleNearDepot(800, cutOff: true).Vehicle;
                var free = VehicleNearDepot(801, cutOff: false).Vehicle;
                var onRoad = VehicleNearDepot(802, cutOff: true, onRoad: true).Vehicle;
                // After 20 seconds a cut-off vehicle is not yet flagged, and after 32 seconds in
                // total it is. The recovery threshold therefore lies between those two times.
                _f.Run(20f);
                Assert.False(stuck.IsRecoveryRequested);
                _f.Run(12f);
                Assert.True(stuck.IsRecoveryRequested);
                // The connected vehicle and the on-road vehicle stay unflagged after the same 32
                // seconds.
                Assert.False(free.IsRecoveryRequested);
                Assert.False(onRoad.IsRecoveryRequested);
            }
            finally { Setting("Recover vehicles that are stuck", false); RemoveAdded(); }
        }

        [Fact]
        public void StuckThreshold_RestartsWhenTheVehicleGetsConnectedAgain()
        {
            Setting("Recover vehicles that are stuck", true);
            try
            {
                var (v, node) = VehicleNearDepot(810, cutOff: true);
                var connectivity = _f.Resolve<VehiclesConnectivityManager>();
                _f.Run(20f);
                // Reconnecting for 4 seconds after 20 cut-off seconds must reset the count.
                // Another 20 seconds cut off (44 in all) is then not enough, and the vehicle is
                // only flagged 32 seconds after the reconnect.
                connectivity.SetGroup(node, 4400);
                _f.Run(4f);
                connectivity.SetGroup(node, 4401);
                _f.Run(20f);
                Assert.False(v.IsRecoveryRequested);
                _f.Run(12f);
                Assert.True(v.IsRecoveryRequested);
            }
            finally { Setting("Recover vehicles that are stuck", false); RemoveAdded(); }
        }

        [Fact]
        public void J35_StuckLoadedTruckDumpsItsCargoAtTheShipyard()
        {
            const string label = "Stuck trucks dump their cargo at the shipyard (off while a Parking HQ exists)";
            // A non-primary shipyard still receives the dumped cargo here.
            var sy = Add(NewShipyard(primary: false));
            var truck = LoadedTruck(At(1000, 1000), ("Iron", 30));
            // Puts the truck into the cannot-deliver state that the dump feature acts on.
            truck.ActivateCannotDeliver();
            try
            {
                // With the feature off, the cargo is still on the truck after 3 seconds, which
                // shows the later move comes from the setting.
                Setting(label, false);
                _f.Run(3f);
                Assert.Equal(30, truck.Cargo.TotalQuantity.Value);

                // Once the feature is on, within 6 seconds all 30 Iron moves into the shipyard's
                // cargo, the notification is cleared and the truck stands on the shipyard's center
                // tile.
                Setting(label, true);
                _f.Run(6f);
                Assert.True(truck.Cargo.IsEmpty);
                Assert.False(truck.IsCannotDeliverNotificationActive);
                Assert.Equal(30, sy.GetCargoQuantity(Product("Iron")).Value);
                Assert.Equal(sy.CenterTile, truck.GroundPositionTile2i);
            }
            finally { Setting(label, false); RemoveAdded(); }
        }

        [Fact]
        public void J36_LoadedMineTruckParksAtAnOreSortingPlant()
        {
            var towerProto = _f.Host.Protos.All<MineTowerProto>().First();
            // Mine tower at (100, 0) and sorting plant at (20, 0). The plant is made for Iron and
            // Copper, which are the products both trucks carry.
            var tower = Add(new MineTower(towerProto, new Tile2i(100, 0), _f.Resolve<TruckJobProviderContext>(),
                new ProductProto[0], new ProductProto[0]));
            var plant = Add(new OreSortingPlant(new LayoutEntityProto("T4Sorting"), new Tile2i(20, 0),
                new[] { Product("Iron"), Product("Copper") }));
            // The mixed truck carries two products and the pure truck carries one, which is the
            // split the exception toggle acts on.
            var mixed = LoadedTruck(At(0, 0), ("Iron", 10), ("Copper", 10));
            var pure = LoadedTruck(At(0, 0), ("Iron", 20));
            var factory = _f.Resolve<ParkAndWaitJobFactory>();
            // Clears the truck's jobs first so the park job enqueued next is Jobs[0], then returns
            // the entity it would park at.
            ILayoutEntity ParkingOf(Truck t)
            {
                t.CancelAllJobsAndResetState();
                factory.TryEnqueueParkingJobIfNeeded(t, tower);
                return ((ParkAndWaitJob)t.Jobs[0]).ParkingEntity;
            }
            try
            {
                // Off: the mixed truck parks at its tower. On: both trucks go to the plant. With
                // the exception also on, only the single-product truck goes back to the tower.
                Setting("Loaded mine trucks wait at an ore sorting plant", false);
                Assert.Same(tower, ParkingOf(mixed));
                Setting("Loaded mine trucks wait at an ore sorting plant", true);
                Assert.Same(plant, ParkingOf(mixed));
                Assert.Same(plant, ParkingOf(pure));
                Setting("... except trucks carrying a single product", true);
                Assert.Same(plant, ParkingOf(mixed));
                Assert.Same(tower, ParkingOf(pure));
            }
            finally
            {
                // Both toggles are turned off even if an assertion failed, so later tests start
                // with the game's parking choice.
                Setting("Loaded mine trucks wait at an ore sorting plant", false);
                Setting("... except trucks carrying a single product", false);
                RemoveAdded();
            }
        }

        [Fact]
        public void J37_FleetToolsScrapOrderReplaceAndListTasks()
        {
            var proto = _f.Host.Protos.Add(new DrivingEntityProto("T4Hauler"));
            // The proto is added and unlocked before the depot that can build it is created.
            _f.Resolve<UnlockedProtosDb>().Unlock(proto);
            var depot = Add(new VehicleDepot(new VehicleDepotProto("T4FleetDepot", new EntityProto[] { proto }), new Tile2i(700, 0)));
            // One hauler is assigned to the depot and one is not, which gives the group row its "1
            // assigned, 1 unassigned" text.
            var assigned = Add(new Vehicle(proto, At(700, 10)) { AssignedTo = Option.Some<IEntity>(depot) });
            var idle = Add(new Vehicle(proto, At(700, 12)));
            var replacer = _f.Resolve<VehiclesReplacer>();
            // Takes the last row whose label is exactly the proto id. RowOf would not work here,
            // because it matches by prefix and the group row also starts with "T4Hauler".
            Row OrderRow() => Ui.All(_f.Window).OfType<Row>().Last(r => r.AllChildren.OfType<Label>().Any(l => l.Text == "T4Hauler"));
            try
            {
                Ui.Click(Ui.Button(_f.Window, "Vehicles & Logistics"));
                Row group = RowOf(_f.Window, "T4Hauler: 2 (1 assigned, 1 unassigned)");
                // Scrap unassigned sends only the idle vehicle to the depot for scrap, and the
                // window reports the count.
                Ui.Click(Ui.Button(group, "Scrap unassigned"));
                Assert.True(idle.IsOnWayToDepotForScrap);
                Assert.False(assigned.IsOnWayToDepotForScrap);
                Assert.True(Shows(_f.Window, "Scrapping 1 vehicles"));

                // Ordering puts one hauler in the depot's build queue. Both the scrap and the
                // order then appear in the task list.
                Ui.Click(Ui.Button(OrderRow(), "Order"));
                Assert.Equal(new[] { proto }, depot.BuildQueue);
                Assert.True(Shows(_f.Window, "Scrapping 1 x T4Hauler"));
                Assert.True(Shows(_f.Window, "Ordered 1 x T4Hauler"));

                // Cancelling the order row empties the build queue and removes the row.
                Ui.Click(Ui.Button(RowOf(_f.Window, "Ordered 1 x T4Hauler"), "Cancel"));
                Assert.Empty(depot.BuildQueue);
                Assert.False(Shows(_f.Window, "Ordered 1 x T4Hauler"));

                // Replace these selects the group as the source and Replace with this selects the
                // target, here the same proto, which the summary line confirms.
                Ui.Click(Ui.Button(RowOf(_f.Window, "T4Hauler: 2"), "Replace these"));
                Ui.Click(Ui.Button(OrderRow(), "Replace with this"));
                Assert.True(Shows(_f.Window, "Replace T4Hauler with T4Hauler"));
                // The new replacer task only appears after simulated time runs, so the count is
                // taken before the click and checked 0.2 seconds later.
                int before = replacer.Tasks.Count;
                Ui.Click(Ui.Button(_f.Window, "Start replacement"));
                _f.Run(0.2f);
                Assert.Equal(before + 1, replacer.Tasks.Count);
                var task = replacer.Tasks.Last();
                Assert.Equal(proto.Id, task.SourceProtoId);

                _f.Run(2f);
                // Cancelling removes the task after a short run; the row only disappears once the
                // window has had 2 more seconds to update.
                Ui.Click(Ui.Button(RowOf(_f.Window, "Replacing T4Hauler with T4Hauler, limit 1"), "Cancel"));
                _f.Run(0.2f);
                Assert.DoesNotContain(task, replacer.Tasks);
                _f.Run(2f);
                Assert.False(Shows(_f.Window, "Replacing T4Hauler with T4Hauler, limit 1"));
            }
            finally
            {
                RemoveAdded();
                // Scrap tasks are held by the manager rather than by the removed vehicles, so they
                // are cleared separately.
                foreach (var t in _f.Manager.ScrapTasks.ToList()) _f.Manager.RemoveTask(t);
                // Leaves the window on the Camera & Graphics tab instead of Vehicles & Logistics.
                Ui.Click(Ui.Button(_f.Window, "Camera & Graphics"));
            }
        }

        [Fact]
        public void J38_BuildDefaultsApplyToNewStoragesAndMineTowers()
        {
            var rock = _f.Host.Protos.Add(new LooseProductProto("T4Rock"));
            // A newly added loose product only gets its own row after the tabs are rebuilt.
            _f.Window.RebuildTabs();
            Row unit = RowOf(_f.Window, "Unit storages");
            Row rockRow = RowOf(_f.Window, "T4Rock");
            try
            {
                Ui.SetToggle(unit, "Use this rule", true);
                Ui.SetToggle(unit, "Block import", true);
                Ui.SetToggle(rockRow, "Dump", true);

                // A unit storage built now gets input blocked and output left open, following the
                // unit storage rule as it was just set.
                var storage = new StorageBase(new UnitStorageProto("T4UnitStorage", new Quantity(100), new Quantity(10)), new Tile2i(0, 0));
                new DefaultLogisticsModeManager().SetDefault(storage);
                Assert.True(storage.IsLogisticsInputDisabled);
                Assert.False(storage.IsLogisticsOutputDisabled);

                // The tower was given Iron as dumpable, but the configured T4Rock replaces it. The
                // notify list keeps Iron because no notify ids are configured.
                var tower = new MineTower(_f.Host.Protos.All<MineTowerProto>().First(), new Tile2i(0, 0),
                    _f.Resolve<TruckJobProviderContext>(), new[] { Product("Iron") }, new[] { Product("Iron") });
                Assert.Equal(new ProductProto[] { rock }, tower.DumpableProducts);
                Assert.Equal(new[] { Product("Iron") }, tower.ProductsToNotifyIfCannotGetRidOf);

                // Each toggle is written to build_defaults.txt at once. The rule line holds
                // enabled, block import and block export in that order, and dump lists product
                // ids.
                string[] file = File.ReadAllLines(Path.Combine(M.CurrentConfigDir, "build_defaults.txt"));
                Assert.Contains("rule0=1,1,0", file);
                Assert.Contains("dump=T4Rock", file);
            }
            finally
            {
                // The toggles are undone through the same rows, with block import before the rule
                // itself.
                Ui.SetToggle(unit, "Block import", false);
                Ui.SetToggle(unit, "Use this rule", false);
                Ui.SetToggle(rockRow, "Dump", false);
            }
        }

        [Fact]
        public void BuildDefaultsFile_ParsesRulesAndProductListsAndResetsWhenMissing()
        {
            string file = Path.Combine(M.CurrentConfigDir, "build_defaults.txt");
            var sand = _f.Host.Protos.Add(new LooseProductProto("T4Sand"));
            try
            {
                // The test expects these results. Blank padding is trimmed, and missing flags read
                // as false ("rule2=1"). A disabled rule keeps its flags ("rule3"). Lines with an
                // index out of range, a non-numeric index, no "=" or no key are ignored, so rule 0
                // stays disabled. Blanks and duplicates are dropped from the id lists while order
                // and unknown ids are kept.
                File.WriteAllLines(file, new[]
                {
                    "rule1=1,0,1", "  rule2=1  ", "rule3=0,1,1", "rule9=1,1,1", "ruleX=1,1,1", "rule0", "=1",
                    "dump=T4Sand, ,T4Sand,T4Missing", "notify=T4Missing",
                });
                BuildDefaultsManager.Load();
                Assert.False(BuildDefaultsManager.Rule(0).Enabled);
                Assert.True(BuildDefaultsManager.Rule(1) is { Enabled: true, BlockImport: false, BlockExport: true });
                Assert.True(BuildDefaultsManager.Rule(2) is { Enabled: true, BlockImport: false, BlockExport: false });
                Assert.True(BuildDefaultsManager.Rule(3) is { Enabled: false, BlockImport: true, BlockExport: true });
                // Rule returns null for an index beyond the rule table rather than throwing.
                Assert.Null(BuildDefaultsManager.Rule(9));
                Assert.Equal(new[] { "T4Sand", "T4Missing" }, BuildDefaultsManager.DumpIds);

                // Ids missing from the protos leave the game's own notify products.
                var tower = new MineTower(_f.Host.Protos.All<MineTowerProto>().First(), new Tile2i(0, 0),
                    _f.Resolve<TruckJobProviderContext>(), new[] { Product("Iron") }, new[] { Product("Copper") });
                // Only T4Sand becomes dumpable because T4Missing has no proto, although DumpIds
                // still keeps the id.
                Assert.Equal(new ProductProto[] { sand }, tower.DumpableProducts);
                Assert.Equal(new[] { Product("Copper") }, tower.ProductsToNotifyIfCannotGetRidOf);

                // Warehouses use their own rule; a side the config sets is left alone.
                BuildDefaultsManager.SetRule(BuildDefaultsManager.WAREHOUSE, true, true, true);
                // The proto id WarehouseV2 makes the warehouse rule the one that applies. That
                // rule was just set to enabled with both sides blocked.
                var warehouse = new StorageBase(new UnitStorageProto("WarehouseV2", new Quantity(1), new Quantity(1)), new Tile2i(0, 0));
                // The passed config already sets the input mode, so only the output side is
                // blocked. SetRule also saved the file, where the warehouse rule shows as
                // rule3=1,1,1.
                new DefaultLogisticsModeManager().SetDefaultIfNotSetInConfig(warehouse,
                    new EntityConfigData { LogisticsInputMode = EntityLogisticsMode.Enabled });
                Assert.False(warehouse.IsLogisticsInputDisabled);
                Assert.True(warehouse.IsLogisticsOutputDisabled);
                Assert.Contains("rule3=1,1,1", File.ReadAllLines(file));

                // Without the file, Load resets every rule to disabled and both id lists to empty,
                // rather than keeping what was loaded before.
                File.Delete(file);
                BuildDefaultsManager.Load();
                Assert.All(Enumerable.Range(0, BuildDefaultsManager.RULE_COUNT), i => Assert.False(BuildDefaultsManager.Rule(i).Enabled));
                Assert.Empty(BuildDefaultsManager.DumpIds);
                Assert.Empty(BuildDefaultsManager.NotifyIds);
            }
            finally { File.Delete(file); BuildDefaultsManager.Load(); }
        }

        [Fact]
        public void J39_MineTowerAreasMayGrowTo1448Tiles()
        {
            // Every mine tower proto allows an area edge of 1448 tiles, while the first still
            // starts 40 tiles wide.
            Assert.All(_f.Host.Protos.All<MineTowerProto>(), p => Assert.Equal(1448, p.Area.MaxAreaEdgeSize.Value));
            Assert.Equal(40, _f.Host.Protos.All<MineTowerProto>().First().Area.InitialSize.X);
        }

        [Fact]
        public void J40_UpgradeManagerRepairsAndUpgradesWorldEntities()
        {
            var map = _f.Resolve<WorldMapManager>().Map;
            // The mine proto is made with 3 levels and the village with 2. Both locations are
            // explored so that the Upgrade Manager lists them.
            var mine = new WorldMapMine(new WorldMapMineProto("T4MineProto", 3), new LocStrFormatted("T4 Mine"), AssetValue.Empty, AssetValue.Empty);
            var village = new WorldMapVillage(new WorldMapVillageProto("T4VillageProto", 2), new LocStrFormatted("T4 Village"), AssetValue.Empty, AssetValue.Empty);
            map.AddLocation(new WorldMapLocation("T4 A") { State = WorldMapLocationState.Explored, Entity = mine });
            map.AddLocation(new WorldMapLocation("T4 B") { State = WorldMapLocationState.Explored, Entity = village });
            // Closes a window left open by an earlier test, so the next click opens it rather than
            // closing it.
            CloseUpgradeWindow();
            Ui.Click(Ui.Button(_f.Window, "Upgrade Manager"));
            var win = UpgradeWindow;
            try
            {
                Assert.True(win.IsOpen);
                // Repair only takes effect after simulated time runs, so the mine is checked for
                // construction after 0.2 seconds.
                Ui.Click(Ui.Button(win, "Repairs"));
                Ui.Click(Ui.Button(RowOf(win, "T4 Mine"), "Repair"));
                _f.Run(0.2f);
                Assert.True(mine.IsUnderConstruction);

                // Finished construction leaves the mine at level 1 of 3. The upgrade row must
                // carry both the name and the "Lvl 1/3" label.
                mine.FinishConstruction();
                Ui.Click(Ui.Button(win, "Mines & Rigs"));
                Row upgrade = Ui.All(win).OfType<Row>().First(r => r.AllChildren.OfType<Label>().Any(l => l.Text == "T4 Mine")
                    && r.AllChildren.OfType<Label>().Any(l => l.Text == "Lvl 1/3"));
                Ui.Click(Ui.Button(upgrade, "Upgrade"));
                _f.Run(0.2f);
                Assert.True(mine.IsUpgrading);

                // The Settlements tab lists the explored village.
                Ui.Click(Ui.Button(win, "Settlements"));
                Assert.True(Shows(win, "T4 Village"));
            }
            finally { CloseUpgradeWindow(); }
        }

        [Fact]
        public void J41_ShipyardPreloadRequestsHoldsAndSurvivesSaves()
        {
            var iron = Product("Iron");
            var stats = _f.Resolve<IProductsManager>().GetStatsFor(iron);
            // Reports 500 Iron as stored and available, so a preload has stock to draw on. The
            // finally block reverses the same amount.
            stats.StoredAvailableQuantityChange(new Quantity(500), false);
            var sy = Add(NewShipyard());
            var saves = _f.Resolve<SaveManager>();
            try
            {
                // After 2.5 seconds the newly added shipyard is reported as the primary shipyard.
                _f.Run(2.5f);
                Assert.Same(sy, ShipyardPreloadManager.PrimaryShipyard);

                // The inspector's Pre load button opens the upgrade window on the preload page.
                var inspector = new ShipyardInspector();
                inspector.SetEntity(sy);
                Ui.Click(Ui.Button(inspector, "Pre load"));
                var win = UpgradeWindow;
                Assert.True(win.IsOpen);
                Ui.Click(Ui.Button(win, "Pick a product to load onto the ship"));
                Ui.Click(Ui.Button(win, "Iron"));
                Ui.Click(Ui.Button(win, "Load"));
                // Loading 100 Iron sets a target of 100 with 0 in the shipyard yet.
                Assert.True(Shows(win, "Trucks are on the way with 100 Iron"));
                Assert.True(Shows(win, "0 / 100  Iron"));
                var buf = CargoBuffer(sy, iron);
                // The requested quantity in the input strategy is the 100 target less the 0 held.
                Assert.Equal(new BufferStrategy(8, new Quantity(100)), Registry.GetInputStrategy(buf, Quantity.Zero));
                // Each file line is "<shipyard id>|<product id>=<target>".
                Assert.Contains(sy.Id.Value + "|Iron=100", File.ReadAllLines(PreloadFile));

                // Once 60 Iron arrives, the output side of the buffer is ignored, which holds that
                // cargo in the shipyard.
                sy.StoreProduct(new ProductQuantity(iron, new Quantity(60)));
                Assert.True(Registry.GetOutputStrategy(buf).IsIgnored);

                // Save: detached while saving, reattached after; construction takes from the cargo.
                sy.StartConstruction(new WorldMapMine(new WorldMapMineProto("T4Rig", 1), new LocStrFormatted("T4 Rig"), AssetValue.Empty, AssetValue.Empty),
                    new[] { new ProductQuantity(iron, new Quantity(25)) });
                // peek runs at OnSaveStart and records the strategy at that moment, when the
                // request is detached. After the save the request is back at 65: the 100 target
                // less 35 cargo, because construction took 25 of the 60.
                BufferStrategy during = default;
                Action peek = () => during = Registry.GetInputStrategy(buf, Quantity.Zero);
                saves.OnSaveStart += peek;
                saves.SaveGame();
                saves.OnSaveStart -= peek;
                Assert.True(during.IsIgnored);
                Assert.Equal(new BufferStrategy(8, new Quantity(65)), Registry.GetInputStrategy(buf, Quantity.Zero));
                Assert.Equal(25, sy.WorldEntityConstructBuffers[0].Quantity.Value);

                // The X on "35 / 100" cancels the order, so input is ignored while 35 stay
                // reserved. Release then drops the reservation, frees the output side and leaves
                // the file empty.
                Ui.Click(Ui.Button(win, "Pre Load Shipyard"));
                Ui.Click(Ui.Button(RowOf(win, "35 / 100  Iron"), "X"));
                Assert.True(Registry.GetInputStrategy(buf, Quantity.Zero).IsIgnored);
                Ui.Click(Ui.Button(RowOf(win, "35  Iron"), "Release"));
                Assert.False(ShipyardPreloadManager.HasReservation(sy, iron));
                Assert.False(Registry.GetOutputStrategy(buf).IsIgnored);
                Assert.Empty(File.ReadAllLines(PreloadFile));
            }
            finally
            {
                CloseUpgradeWindow();
                // Undoes the stock change and all reservations so the next test sees none.
                stats.StoredAvailableQuantityChange(new Quantity(-500), false);
                ShipyardPreloadManager.ClearReservations();
                File.Delete(PreloadFile);
                RemoveAdded();
            }
        }

        [Fact]
        public void J41_ReservationLoadedForTheSaveResumesWithoutAClick()
        {
            var iron = Product("Iron");
            var sy = NewShipyard();
            sy.StoreProduct(new ProductQuantity(iron, new Quantity(10)));
            try
            {
                // The file is written and reloaded before the shipyard is added. Once it is added
                // and 2.5 seconds pass, the request resumes at 50 less the 10 already stored,
                // which is 40, and the stored Iron is held.
                File.WriteAllText(PreloadFile, sy.Id.Value + "|Iron=50\n");
                ShipyardPreloadData.ReloadForCurrentSave();
                Add(sy);
                _f.Run(2.5f);
                Assert.Same(sy, ShipyardPreloadManager.PrimaryShipyard);
                var buf = CargoBuffer(sy, iron);
                Assert.Equal(new BufferStrategy(8, new Quantity(40)), Registry.GetInputStrategy(buf, Quantity.Zero));
                Assert.True(Registry.GetOutputStrategy(buf).IsIgnored);
            }
            finally
            {
                ShipyardPreloadManager.ClearReservations();
                File.Delete(PreloadFile);
                RemoveAdded();
            }
        }

        [Fact]
        public void ShipyardPreloadData_KeepsOnlyWellFormedLinesAndRoundTrips()
        {
            try
            {
                // The test expects only four lines to survive. The value is read after the last
                // "=", so "14|Odd=Name=9" keeps "Odd=Name" as the product. Lines without "|", with
                // an empty or non-numeric shipyard id, an empty product, or a value that is zero,
                // negative or not a number are dropped.
                File.WriteAllLines(PreloadFile, new[]
                {
                    "12|Iron=50", "12|Copper=7", "13|Iron=5", "=5", "x|Iron=5", "12|Iron2=0", "12|Iron3=-3",
                    "12|=5", "12Iron=5", "12|Iron4=abc", "|Iron=5", "", "14|Odd=Name=9",
                });
                ShipyardPreloadData.ReloadForCurrentSave();
                var loaded = ShipyardPreloadManager.EnumerateReservations().OrderBy(kv => kv.Key).ToList();
                Assert.Equal(new[] { ("12|Copper", 7), ("12|Iron", 50), ("13|Iron", 5), ("14|Odd=Name", 9) },
                    loaded.Select(kv => (kv.Key, kv.Value)));

                // Save followed by a reload must give the same reservations, which proves that the
                // written format is the one the reader accepts.
                ShipyardPreloadData.Save();
                ShipyardPreloadManager.ClearReservations();
                Assert.Empty(ShipyardPreloadManager.EnumerateReservations());
                ShipyardPreloadData.ReloadForCurrentSave();
                Assert.Equal(loaded, ShipyardPreloadManager.EnumerateReservations().OrderBy(kv => kv.Key));

                // A missing file loads as no reservations instead of keeping the earlier ones.
                File.Delete(PreloadFile);
                ShipyardPreloadData.ReloadForCurrentSave();
                Assert.Empty(ShipyardPreloadManager.EnumerateReservations());
            }
            finally { ShipyardPreloadManager.ClearReservations(); File.Delete(PreloadFile); }
        }

        [Fact]
        public void ShipyardPreloadManager_RequestReleaseCancelArithmetic()
        {
            var iron = Product("Iron");
            var copper = Product("Copper");
            var sy = NewShipyard(primary: false);
            // Reads the stored target for this shipyard and product by its "<id>|<product>" key,
            // or 0 if there is none.
            int Target(ProductProto p) => ShipyardPreloadManager.EnumerateReservations()
                .Where(kv => kv.Key == sy.Id.Value + "|" + p.Id.Value).Select(kv => kv.Value).SingleOrDefault();
            try
            {
                // A zero amount, a null shipyard or a null product is rejected with false and adds
                // no reservation.
                Assert.False(ShipyardPreloadManager.RequestDelivery(sy, iron, 0));
                Assert.False(ShipyardPreloadManager.RequestDelivery(null, iron, 5));
                Assert.False(ShipyardPreloadManager.RequestDelivery(sy, null, 5));

                // A target of 100 with 30 already held asks for 70, and once 100 are held the
                // input side is ignored.
                Assert.True(ShipyardPreloadManager.RequestDelivery(sy, iron, 100));
                var buf = CargoBuffer(sy, iron);
                Assert.Equal(new BufferStrategy(8, new Quantity(70)), Registry.GetInputStrategy(buf, new Quantity(30)));
                Assert.True(Registry.GetInputStrategy(buf, new Quantity(100)).IsIgnored);

                // Each request adds to whichever is larger, the old target or the stored cargo.
                // With 30 stored, 100 + 50 = 150. With 200 stored, 200 + 10 = 210.
                sy.StoreProduct(new ProductQuantity(iron, new Quantity(30)));
                ShipyardPreloadManager.RequestDelivery(sy, iron, 50);
                Assert.Equal(150, Target(iron));
                sy.StoreProduct(new ProductQuantity(iron, new Quantity(170)));
                ShipyardPreloadManager.RequestDelivery(sy, iron, 10);
                Assert.Equal(210, Target(iron));
                Assert.Equal(210, ShipyardPreloadManager.GetReservedFor(buf));

                // Cancelling drops the target to the 200 actually held and stops further input.
                ShipyardPreloadManager.CancelOrder(sy, iron);
                Assert.Equal(200, Target(iron));
                Assert.True(Registry.GetInputStrategy(buf, Quantity.Zero).IsIgnored);

                // Cancelling copper with none stored leaves nothing to hold, so its reservation is
                // removed.
                ShipyardPreloadManager.RequestDelivery(sy, copper, 40);
                ShipyardPreloadManager.CancelOrder(sy, copper);
                Assert.False(ShipyardPreloadManager.HasReservation(sy, copper));

                // Release removes the iron reservation entirely, leaving nothing reserved for the
                // buffer.
                ShipyardPreloadManager.Release(sy, iron);
                Assert.False(ShipyardPreloadManager.HasReservation(sy, iron));
                Assert.Equal(0, ShipyardPreloadManager.GetReservedFor(buf));
                Assert.Empty(ShipyardPreloadManager.EnumerateReservations());
            }
            finally
            {
                ShipyardPreloadManager.ClearReservations();
                File.Delete(PreloadFile);
            }
        }

        private WorldMapWindow.ShipStatusPanel ShipPanel(int score)
        {
            // Builds a panel over a fresh fleet manager whose fleet has the given battle score. A
            // new panel is built after each toggle.
            var fleet = new TravelingFleetManager { TravelingFleet = new TravelingFleet(new FleetEntity { BattleScore = score }) };
            return new WorldMapWindow.ShipStatusPanel(fleet);
        }

        [Fact]
        public void J42_BattleScoreRowOnTheShipPanelFollowsTheSetting()
        {
            const string label = "Battle score on the world map ship panel";
            try
            {
                Setting(label, true);
                var panel = ShipPanel(42);
                Row row = RowOf(panel, "Battle score:");
                // The score is shown as the single Display in that row.
                Assert.Equal("42", row.AllChildren.OfType<Display>().Single().Text);

                Setting(label, false);
                Assert.False(Shows(ShipPanel(42), "Battle score:"));
            }
            finally { Setting(label, true); }
        }

        [Fact]
        public void J43_AutoShipDeliverySendsTheShipToAMineWithCargo()
        {
            const string label = "Automatic ship delivery";
            // Saves the current fleet and swaps in an empty one, restoring it in finally.
            var fleets = _f.Resolve<TravelingFleetManager>();
            var mine = new WorldMapMine(new WorldMapMineProto("T4CargoMine", 1), new LocStrFormatted("T4 Cargo mine"), AssetValue.Empty, AssetValue.Empty);
            var location = _f.Resolve<WorldMapManager>().Map.AddLocation(new WorldMapLocation("T4 C") { State = WorldMapLocationState.Explored, Entity = mine });
            // Repair and construction are finished first so that the mine can produce cargo.
            mine.StartRepair();
            mine.FinishConstruction();
            var saved = fleets.TravelingFleet;
            fleets.TravelingFleet = new TravelingFleet(new FleetEntity());
            try
            {
                // With delivery off, produced cargo leaves the fleet without a destination. With
                // it on, the next cargo sends the fleet to the mine's location.
                Setting(label, false);
                mine.ProduceCargo(new Quantity(5));
                Assert.Null(fleets.Destination);

                Setting(label, true);
                mine.ProduceCargo(new Quantity(5));
                Assert.Same(location, fleets.Destination);
            }
            finally { Setting(label, false); fleets.TravelingFleet = saved; }
        }
    }
}
