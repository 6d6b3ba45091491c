/*
 * Holds the mod's feature switches as public static fields, saves them as one value per line in a
 * text file, and applies the camera, shadow, sound, HUD and logistics changes they select, mostly
 * by writing game fields through reflection. The constructor stores game services and publishes
 * the instance. Initialize must then run to load settings, build the window, register with
 * OverlordHub and create the HUD layout manager. Vehicle helpers queue scrap and build orders and
 * record them as tasks, which the update methods later mark complete by recounting vehicles. A
 * simulation-update handler finds vehicles cut off from every reachable depot and requests
 * recovery, and an upgrade window is opened and closed together with this object's root escape
 * handler.
 */
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System;
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Factory.Lifts;
using Mafi.Core.Factory.Sorters;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Factory.Zippers;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Vehicles;
using Mafi.Core.Input;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Simulation;
using Mafi.Core.PathFinding;
using Mafi.Core.World;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.Camera;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.UiToolkit;
using CyleRio.Overlord;
using UnityEngine;
using UnityEngine.UIElements;
using ShadowQuality = UnityEngine.ShadowQuality;
using Object = UnityEngine.Object;
using QualitySettings = UnityEngine.QualitySettings;
using GlobalGfxSettings = Mafi.Unity.GlobalGfxSettings;

namespace TweaksPP
{
    /// <summary>
    /// Implements IRootEscapeHandler for the upgrade window: the handler is added when that window
    /// opens, and OnEscape decides whether the escape key was consumed.
    /// </summary>
    public class TweaksPPManager : IRootEscapeHandler
    {
        /// <summary>
        /// Assigned in the constructor, so it exposes the most recently constructed manager.
        /// </summary>
        public static TweaksPPManager Instance { get; private set; }

        /// <summary>
        /// Game services injected through the constructor; the vehicle, entity and proto services
        /// feed the scrap, order, throughput and stuck-sweep code below.
        /// </summary>
        private readonly HudController _hudController;
        private readonly UiRoot _uiRoot;
        private readonly IRootEscapeManager _escapeManager;
        private readonly VehiclesManager _vehiclesManager;
        private readonly IEntitiesManager _entitiesManager;
        private readonly UnlockedProtosDb _unlockedProtosDb;
        private readonly ProtosDb _protosDb;
        private readonly IInputScheduler _inputScheduler;
        private readonly VehiclesReplacer _vehiclesReplacer;
        /// <summary>
        /// Created in Initialize; stays null until then, and ToggleWindow and ToggleOverlord return
        /// early while it is null.
        /// </summary>
        private TweaksPPWindow _window;
        /// <summary>
        /// True while this object is registered as the root escape handler, so it is never added
        /// twice or cleared when not held.
        /// </summary>
        private bool _escRegistered;
        /// <summary>
        /// Maps a vehicle id to the simulation step at which the sweep first found it fully
        /// blocked. The entry is removed when the vehicle is found unblocked or skipped, or when a
        /// recovery request succeeds.
        /// </summary>
        private readonly Dictionary<int, int> _blockedSince = new Dictionary<int, int>();
        /// <summary>
        /// Scratch list reused by each sweep to collect vehicles blocked past the threshold; it is
        /// cleared at the end of the sweep so nothing carries over.
        /// </summary>
        private readonly List<Vehicle> _stuckCandidates = new List<Vehicle>();

        /// <summary>
        /// The stuck sweep runs only on steps divisible by this value, for example steps 0, 30 and
        /// 60.
        /// </summary>
        private const int SWEEP_INTERVAL_STEPS = 30;
        /// <summary>
        /// A vehicle qualifies once the gap since it was first seen blocked reaches this value.
        /// Because checks happen only every 30 steps, a vehicle first blocked at step 300 is still
        /// short at step 540 (240 steps) and qualifies at step 570 (270 steps).
        /// </summary>
        private const int STUCK_THRESHOLD_STEPS = 250;

        /// <summary>
        /// Public static switches. Each persisted one has a fixed position in BuildTogglePayload,
        /// and SetSaveName writes the default value back to most of them when a save is selected.
        /// </summary>
        public static bool FreeCameraEnabled;
        public static bool GroundClippingEnabled;
        public static bool UnlimitedZoomEnabled;
        public static bool UnlimitedDesignationsEnabled;
        public static bool AutoRecoverStuckEnabled;
        public static bool StuckTruckDumpEnabled;
        /// <summary>
        /// Defaults to true, unlike the switches around it, and SetSaveName resets it to true as
        /// well.
        /// </summary>
        public static bool ParkingHqOffloadToShipyardEnabled = true;
        public static bool PinnedSortedEnabled;
        public static bool PinnedSortedLowHighEnabled;
        public static bool PinnedBarColorsEnabled;
        public static bool PinnedCompactEnabled;
        public static bool PinnedSortedByStorageEnabled;
        public static bool PinnedSortedByStorageLowHighEnabled;
        public static bool PinnedShowLowOnlyEnabled;
        public static bool UnlimitedDemolishEnabled;
        public static bool UnlimitedForestryEnabled;
        public static bool UnlimitedUpgradeEnabled;
        public static bool DisableFogEnabled;
        public static bool ReduceFogEnabled;
        public static bool DisableCloudsEnabled;
        public static bool DisableRainEnabled;
        public static bool QuickRemoveDragEnabled;
        public static bool DisableShadowsEnabled;
        public static bool CustomShadowsEnabled;
        public static bool DisableBuildingSmokeEnabled;
        public static bool DisableVehicleDustEnabled;
        /// <summary>
        /// Custom shadow distance passed to SetShadowsDistanceTemp. Loading raises any smaller
        /// value to 500.
        /// </summary>
        public static float ShadowDistance = 1000f;
        /// <summary>
        /// Level 1 gives high-resolution shadows with two cascades and level 2 gives four. Loading
        /// raises values below 1 to 1, and values above 2 leave the quality settings untouched.
        /// </summary>
        public static int ShadowQualityLevel = 2;
        /// <summary>
        /// The vehicle and machine multipliers scale audio max distance. Loading raises them to at
        /// least 1.0, so they can only widen the range.
        /// </summary>
        public static float VehicleSoundMultiplier = 1.0f;
        public static float MachineSoundMultiplier = 1.0f;
        /// <summary>
        /// Train volume multiplier; loading clamps it to 0 through 1.
        /// </summary>
        public static float TrainSoundMultiplier = 1.0f;
        /// <summary>
        /// Scales each train AudioSource's cached base max distance; loading clamps it to 0.1
        /// through 1.
        /// </summary>
        public static float TrainRangeMultiplier = 1.0f;
        /// <summary>
        /// Base max distance of each train AudioSource, keyed by Unity instance id. It is captured
        /// the first time a source is seen, so repeated applications scale from that base instead
        /// of compounding. SetSaveName clears it.
        /// </summary>
        private static readonly Dictionary<int, float> s_trainBaseMaxDist = new Dictionary<int, float>();
        /// <summary>
        /// Multipliers last written into non-train max distances. ApplySoundMultipliers divides the
        /// current distance by these to get back the base before it applies the new value.
        /// </summary>
        private static float s_lastAppliedVehicleMult = 1.0f;
        private static float s_lastAppliedMachineMult = 1.0f;
        private static float s_lastAppliedTrainMult = 1.0f;
        /// <summary>
        /// Loading clamps this to 0 through 2.
        /// </summary>
        public static int BridgeScaleMode = 1;
        public static bool BridgeTrussEnabled = true;
        public static bool BridgeCableEnabled = true;
        public static bool CenterDrivingEnabled;
        public static bool DraggableHudEnabled;
        public static bool HudDragLocked;
        public static bool ShowHudOnFullscreenViewsEnabled;
        public static bool RecipeDisplaySwapEnabled;
        public static bool PinnedSingleColumnEnabled;
        public static bool PinnedTwentyPerColumnEnabled;
        public static bool MoltenSlopesEnabled;
        public static bool AllowSteamEnabled;
        public static bool AllowExhaustEnabled;
        public static bool AutoShipDeliveryEnabled;
        public static bool DoubleStorageThroughputEnabled;
        public static bool HudBackgroundsEnabled = true;
        /// <summary>
        /// Loading clamps both limits to 10 through 35.
        /// </summary>
        public static int PinnedPerColumnLimit = 20;
        public static int PinnedLowOnlyLimit = 10;
        /// <summary>
        /// Loading clamps the scale to 0.1 through 5, the background alpha to 0 through 1, and the
        /// height to -60 through 20.
        /// </summary>
        public static bool ResourceDepthLabelsEnabled = true;
        public static float ResourceDepthLabelsScale = 3.8f;
        public static float ResourceDepthLabelsBgAlpha = 0.62f;
        public static float ResourceDepthLabelsHeight = 0.0f;
        /// <summary>
        /// Loading clamps the scale and line width to 0.1 through 5, both heights to -30 through
        /// 100, damping to 0 through 1, zoom start to 0 through 1000, and the color index to 0
        /// through 6.
        /// </summary>
        public static bool MiningTowerLabelsEnabled = true;
        public static float MiningTowerLabelsScale = 2.2f;
        public static float MiningTowerLabelsTowerHeight = 50.0f;
        public static float MiningTowerLabelsAreaHeight = 67.0f;
        public static float MiningTowerLabelsLineWidth = 3.8f;
        public static float MiningTowerLabelsZoomDamping = 0.55f;
        public static float MiningTowerLabelsZoomStart = 300f;
        public static int MiningTowerLabelsLineColorIndex = 0;
        /// <summary>
        /// Loading clamps this to 0 through 8.
        /// </summary>
        public static int PlanningBuildingColorIndex = 0;
        public static bool MiningTowerLabelsFireSalesman = false;
        public static float KfKeLabelScale = 0.5f;
        public static bool BattleScoreOnMapEnabled = true;
        public static bool PrePositionMineTrucks = false;
        public static bool PrePositionMineTrucksSkipPureLoads = false;
        public static bool ShowFarmFullBufferToggleAlways = false;
        public static bool SilenceFarmInventoryFullAlerts = false;
        public static bool SilenceFarmCropAlerts = false;
        public static bool DesignationsVisualEnabled = true;
        public static bool StackerDesignationsEnabled = false;

        /// <summary>
        /// Public static slots that nothing in this class writes.
        /// </summary>
        public static Mafi.Core.Terrain.TerrainManager TerrainMgr;
        public static Mafi.Core.Terrain.Resources.TerrainResourcesProvider ResProvider;

        /// <summary>
        /// Root settings folder under the user's roaming application data. Per-save subfolders are
        /// created below it, and the global HUD file sits directly in it.
        /// </summary>
        private static readonly string BaseConfigDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Captain of Industry", "Bradelin++ Saved settings", "Tweaks++ Saved settings");
        /// <summary>
        /// Starts at the root and is switched to a per-save subfolder by SetSaveName. ConfigFile is
        /// derived from it, so both must change together, as SetSaveName does.
        /// </summary>
        private static string ConfigDir = BaseConfigDir;
        private static string ConfigFile = Path.Combine(ConfigDir, "toggles.txt");

        /// <summary>
        /// Read-only view of the folder currently in use, which depends on whether SetSaveName has
        /// run.
        /// </summary>
        public static string CurrentConfigDir => ConfigDir;

        // Global (not save-bound) — these toggles live in the base folder.
        private static readonly string HudGlobalFile = Path.Combine(BaseConfigDir, "hud_toggles.txt");

        /// <summary>
        /// The profile path lies outside the per-save tree, so a profile saved in one game can be
        /// loaded in any other.
        /// </summary>
        private static readonly string ProfileFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Captain of Industry", "Bradelin++ Saved settings", "Profiles", "Tweaks++", "default.txt");
        /// <summary>
        /// Companion file for the HUD layout snapshot that SaveProfile exports and LoadProfile
        /// imports.
        /// </summary>
        private static readonly string ProfileLayoutFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Captain of Industry", "Bradelin++ Saved settings", "Profiles", "Tweaks++", "default_hud.txt");

        /// <summary>
        /// Outcome text of the last scrap, order or profile operation; empty until one of them
        /// runs.
        /// </summary>
        public string LastStatus => _lastStatus;
        private string _lastStatus = "";

        /// <summary>
        /// Only stores the injected services and static references. No settings are loaded and no
        /// UI is created until Initialize runs.
        /// </summary>
        public TweaksPPManager(HudController hudController, UiRoot uiRoot, IRootEscapeManager escapeManager,
            VehiclesManager vehiclesManager, IEntitiesManager entitiesManager, UnlockedProtosDb unlockedProtosDb,
            IInputScheduler inputScheduler, VehiclesReplacer vehiclesReplacer, ProtosDb protosDb)
        {
            _hudController = hudController;
            _uiRoot = uiRoot;
            _escapeManager = escapeManager;
            _vehiclesManager = vehiclesManager;
            _entitiesManager = entitiesManager;
            _unlockedProtosDb = unlockedProtosDb;
            _inputScheduler = inputScheduler;
            _vehiclesReplacer = vehiclesReplacer;
            _protosDb = protosDb;
            // Gives HudDragManipulator its static UI root here, before any HUD dragging can be
            // enabled in Initialize.
            HudDragManipulator.UiRootRef = uiRoot;
            Instance = this;
        }

        // ========================================================
        // Scrapping system
        // ========================================================

        public class ScrapTask
        {
            /// <summary>
            /// Vehicle type whose count the task tracks.
            /// </summary>
            public DrivingEntityProto Proto;
            /// <summary>
            /// Number of scrap requests that succeeded. The task completes once the filtered count
            /// has fallen by this much from InitialCount.
            /// </summary>
            public int TotalRequested;
            /// <summary>
            /// Number of vehicles that matched the type and assignment filter when scrapping was
            /// requested, not only the ones scrapped.
            /// </summary>
            public int InitialCount;
            public bool Completed;
            /// <summary>
            /// Which side of the assignment filter was scrapped: true counts only vehicles assigned
            /// to something, false only unassigned ones.
            /// </summary>
            public bool AssignedOnly;
            /// <summary>
            /// The vehicles whose scrap request succeeded; RemoveTask cancels scrapping on exactly
            /// these.
            /// </summary>
            public List<Vehicle> Vehicles;
        }

        /// <summary>
        /// Tracks a batch of build-queue orders for one vehicle type. It completes once the total
        /// count of that type reaches InitialCount plus TotalOrdered.
        /// </summary>
        public class OrderTask
        {
            public DrivingEntityProto Proto;
            public int TotalOrdered;
            public int InitialCount;
            public bool Completed;
        }

        /// <summary>
        /// Open and finished scrap tasks. Finished ones stay in the list until ClearCompletedTasks
        /// removes them.
        /// </summary>
        private readonly List<ScrapTask> _scrapTasks = new List<ScrapTask>();
        public IReadOnlyList<ScrapTask> ScrapTasks => _scrapTasks;

        private readonly List<OrderTask> _orderTasks = new List<OrderTask>();
        public IReadOnlyList<OrderTask> OrderTasks => _orderTasks;

        /// <summary>
        /// Recounts vehicles for each open task with the same type and assignment filter used when
        /// scrapping. A task is marked done when the drop reaches the requested amount or when none
        /// remain. Example: InitialCount 10 and TotalRequested 3 complete at a count of 7, because
        /// 10 minus 7 is 3.
        /// </summary>
        public void UpdateScrapTasks()
        {
            foreach (var task in _scrapTasks)
            {
                // Finished tasks are not recounted, so a task never reopens once it is marked
                // complete.
                if (task.Completed) continue;

                int currentCount = 0;
                foreach (var v in _vehiclesManager.AllVehicles)
                {
                    var dE = v as DrivingEntity;
                    if (dE == null) continue;
                    if (dE.Prototype != task.Proto) continue;
                    // AssignedTo.IsNone means the vehicle is unassigned. Comparing with
                    // AssignedOnly keeps only vehicles on the same side of the filter that the
                    // scrap used.
                    bool isCurrentlyAssigned = !v.AssignedTo.IsNone;
                    if (isCurrentlyAssigned == task.AssignedOnly) currentCount++;
                }

                // A count of zero also completes the task, so a filter group that empties for any
                // reason, such as vehicles becoming assigned, does not stay open.
                if (task.InitialCount - currentCount >= task.TotalRequested || currentCount == 0)
                    task.Completed = true;
            }
        }

        public VehiclesReplacer VehiclesReplacer => _vehiclesReplacer;
        public ProtosDb ProtosDb => _protosDb;

        /// <summary>
        /// Removes finished scrap tasks only; completed order tasks stay in their list.
        /// </summary>
        public void ClearCompletedTasks()
        {
            _scrapTasks.RemoveAll(t => t.Completed);
        }

        /// <summary>
        /// Counts all vehicles of each open task's type, assigned or not. Example: InitialCount 5
        /// and TotalOrdered 2 complete at 7 or more vehicles, so vehicles that arrive by other
        /// means count toward completion too.
        /// </summary>
        public void UpdateOrderTasks()
        {
            foreach (var task in _orderTasks)
            {
                if (task.Completed) continue;

                int currentCount = 0;
                foreach (var v in _vehiclesManager.AllVehicles)
                {
                    var dE = v as DrivingEntity;
                    if (dE == null) continue;
                    if (dE.Prototype != task.Proto) continue;
                    currentCount++;
                }

                if (currentCount >= task.InitialCount + task.TotalOrdered)
                    task.Completed = true;
            }
        }

        /// <summary>
        /// Removes every queued build of the task's type from every depot, including entries that
        /// were not queued through this task, and then drops the task.
        /// </summary>
        public void RemoveOrderTask(OrderTask task)
        {
            foreach (var depot in _entitiesManager.GetAllEntitiesOfType<VehicleDepot>())
            {
                // Walks each build queue from the end, so a removal does not shift the indexes
                // still to be visited.
                for (int i = depot.BuildQueue.Count - 1; i >= 0; i--)
                {
                    if (depot.BuildQueue[i] != task.Proto) continue;
                    // The index passed to the removal call is offset by ReplaceQueue.Count,
                    // treating replacement entries as coming before build entries. For example,
                    // with 2 replacements queued, build entry 1 becomes index 3.
                    int actualIndex = depot.ReplaceQueue.Count + i;
                    depot.RemoveVehicleFromBuildOrReplaceQueue(actualIndex);
                }
            }
            // The task is removed even if no queued entries were found, for example after all
            // ordered vehicles were built.
            _orderTasks.Remove(task);
        }

        /// <summary>
        /// Cancels scrapping only on the vehicles this task requested, checking each one's type
        /// again, then forgets the task whether or not the cancellation took effect.
        /// </summary>
        public void RemoveTask(ScrapTask task)
        {
            foreach (var v in task.Vehicles)
            {
                var dE = v as DrivingEntity;
                if (dE == null) continue;
                if (dE.Prototype != task.Proto) continue;
                v.CancelScrap();
            }
            _scrapTasks.Remove(task);
        }

        /// <summary>
        /// Counts vehicles of one type on one side of the assignment filter, using the same rule
        /// ScrapVehiclesOfType uses to choose candidates.
        /// </summary>
        public int GetFilteredVehicleCount(DrivingEntityProto proto, bool assignedOnly)
        {
            int count = 0;
            foreach (var v in _vehiclesManager.AllVehicles)
            {
                var dE = v as DrivingEntity;
                if (dE == null) continue;
                if (dE.Prototype != proto) continue;
                bool isAssigned = !v.AssignedTo.IsNone;
                if (isAssigned == assignedOnly) count++;
            }
            return count;
        }

        /// <summary>
        /// Groups every driving entity by prototype and returns (prototype, count) pairs. Vehicles
        /// that are not DrivingEntity or have a null prototype are skipped.
        /// </summary>
        public List<(DrivingEntityProto Proto, int Count)> GetVehicleGroups()
        {
            var dict = new Dictionary<DrivingEntityProto, int>();
            foreach (var v in _vehiclesManager.AllVehicles)
            {
                var dE = v as DrivingEntity;
                if (dE == null) continue;
                var proto = dE.Prototype;
                if (proto == null) continue;
                if (!dict.ContainsKey(proto)) dict[proto] = 0;
                dict[proto]++;
            }
            // Sorting by TranslatedString makes the order follow the current language.
            return dict.OrderBy(kv => kv.Key.Strings.Name.TranslatedString).Select(kv => (kv.Key, kv.Value)).ToList();
        }

        /// <summary>
        /// Returns unlocked driving prototypes that at least one existing depot can build, sorted
        /// by translated name. With no depots the buildable set is empty, so the result is empty
        /// too.
        /// </summary>
        public List<DrivingEntityProto> GetOrderableVehicleProtos()
        {
            var buildable = new HashSet<DrivingEntityProto>();
            foreach (var depot in _entitiesManager.GetAllEntitiesOfType<VehicleDepot>())
            {
                foreach (var entProto in depot.Prototype.BuildableEntities)
                {
                    var drivProto = entProto as DrivingEntityProto;
                    if (drivProto != null) buildable.Add(drivProto);
                }
            }
            // The unlocked list is filtered by the buildable set, so depot-buildable types that
            // are still locked are left out.
            var unlocked = _unlockedProtosDb.AllUnlocked<DrivingEntityProto>();
            var result = new List<DrivingEntityProto>();
            foreach (var p in unlocked)
            {
                if (buildable.Contains(p)) result.Add(p);
            }
            return result.OrderBy(p => p.Strings.Name.TranslatedString).ToList();
        }

        /// <summary>
        /// Collects matching vehicles first, then requests scrap until maxAmount requests succeed
        /// or the candidates run out. Example: with 8 matches, maxAmount 5 and one refused request,
        /// 6 vehicles are tried, and the task records TotalRequested 5 and InitialCount 8.
        /// </summary>
        public int ScrapVehiclesOfType(DrivingEntityProto proto, int maxAmount, bool assignedOnly)
        {
            int count = 0;
            var toScrap = new List<Vehicle>();
            foreach (var v in _vehiclesManager.AllVehicles)
            {
                var dE = v as DrivingEntity;
                if (dE != null && dE.Prototype == proto)
                {
                    bool isAssigned = !v.AssignedTo.IsNone;
                    if (assignedOnly == isAssigned) toScrap.Add(v);
                }
            }

            // InitialCount is the candidate count before any request, the same filtered count that
            // UpdateScrapTasks recomputes later.
            int initialCount = toScrap.Count;
            var scrapped = new List<Vehicle>();
            foreach (var v in toScrap)
            {
                // The limit counts successful requests, not attempts, so refused vehicles do not
                // use up the quota.
                if (count >= maxAmount) break;
                if (v.TryRequestScrap()) { count++; scrapped.Add(v); }
            }

            // A task is recorded only when at least one request succeeded, so a zero result leaves
            // the task list unchanged.
            if (count > 0)
            {
                _scrapTasks.Add(new ScrapTask
                {
                    Proto = proto,
                    TotalRequested = count,
                    InitialCount = initialCount,
                    Completed = false,
                    AssignedOnly = assignedOnly,
                    Vehicles = scrapped
                });
            }

            // The status is set even when nothing was scrapped, and then reports 0.
            _lastStatus = ModTranslation.GetFmt("Scrapping {0} vehicles", count);
            return count;
        }

        /// <summary>
        /// Queues builds across depots in round-robin order. Example: 5 orders over 2 depots put 3
        /// on the first depot and 2 on the second.
        /// </summary>
        public int OrderNewVehiclesOfType(DrivingEntityProto proto, int amount)
        {
            // An amount of zero or less is treated as 1.
            if (amount <= 0) amount = 1;
            int count = 0;
            int currentCount = 0;
            foreach (var v in _vehiclesManager.AllVehicles)
            {
                if (v is DrivingEntity dE && dE.Prototype == proto) currentCount++;
            }

            var depots = new List<VehicleDepot>();
            foreach (var d in _entitiesManager.GetAllEntitiesOfType<VehicleDepot>())
            {
                depots.Add(d);
            }
            // Returns without changing _lastStatus when no depot exists, so the previous status
            // text remains.
            if (depots.Count == 0)
            {
                return 0;
            }

            for (int i = 0; i < amount; i++)
            {
                var depot = depots[i % depots.Count];
                // Only accepted additions are counted, so TotalOrdered can be lower than the
                // requested amount.
                if (depot.AddVehicleToBuildQueue(proto)) count++;
            }

            // InitialCount is the count of that type before ordering, so UpdateOrderTasks waits
            // for the total to grow by the number accepted.
            if (count > 0)
            {
                _orderTasks.Add(new OrderTask
                {
                    Proto = proto,
                    TotalOrdered = count,
                    InitialCount = currentCount,
                    Completed = false
                });
            }
            _lastStatus = ModTranslation.GetFmt("Ordered {0} vehicles", count);
            return count;
        }

        /// <summary>
        /// Builds a game replacement command from source to target type, passing the default
        /// logistics zone, the given limit, and null or false for the remaining arguments.
        /// </summary>
        public void StartReplacementTask(DrivingEntityProto source, DrivingEntityProto target, int limit)
        {
            var cmd = new AddVehicleReplacementTaskCmd(
                source.Id, 
                target.Id, 
                default(LogisticsZoneId),
                null, 
                false, 
                null, 
                limit);
            // The command only takes effect when the input scheduler processes it, so nothing has
            // changed by the time this method returns.
            _inputScheduler.ScheduleInputCmd(cmd);
        }

        /// <summary>
        /// Cancels through the scheduler as well, by the game's task id.
        /// </summary>
        public void CancelReplacementTask(uint taskId)
        {
            _inputScheduler.ScheduleInputCmd(new RemoveVehicleReplacementTaskCmd(taskId));
        }

        public TweaksPPWindow Window => _window;

        // HUD elements from other mods register here; they are added to the
        // layout manager's element list.
        public void RegisterExternalHudElement(string key, string label,
            VisualElement element)
        {
            // Once the layout manager exists, registration goes straight to it and nothing is
            // queued.
            if (_hudLayoutManager != null)
            {
                _hudLayoutManager.RegisterExternalHudElement(key, label, element);
                return;
            }
            // No layout manager yet: queue and replay once it exists.
            for (int i = _pendingExternalRegistrations.Count - 1; i >= 0; i--)
                if (_pendingExternalRegistrations[i].Item1 == key)
                    _pendingExternalRegistrations.RemoveAt(i);
            // Any earlier pending entry with the same key was removed just above, so the latest
            // registration per key is the one Initialize replays.
            _pendingExternalRegistrations.Add(
                (key, label, element));
        }

        // Mirror of RegisterExternalHudElement: drops the pending registration and
        // tells the layout manager to stop tracking the element.
        public void UnregisterExternalHudElement(string key)
        {
            // Clearing the queue as well covers elements unregistered before Initialize created
            // the layout manager; otherwise a stale entry would be replayed.
            for (int i = _pendingExternalRegistrations.Count - 1; i >= 0; i--)
                if (_pendingExternalRegistrations[i].Item1 == key)
                    _pendingExternalRegistrations.RemoveAt(i);
            _hudLayoutManager?.UnregisterExternalHudElement(key);
        }

        /// <summary>
        /// Key, label and element triples held until Initialize creates the layout manager; emptied
        /// after they are replayed.
        /// </summary>
        private readonly List<(string, string, VisualElement)> _pendingExternalRegistrations
            = new List<(string, string, VisualElement)>();

        /// <summary>
        /// Must run before the window, HUD layout or camera features can work. It stores the camera
        /// model and coroutine host, migrates and loads settings, creates the window, registers it
        /// with OverlordHub, builds the layout manager, replays queued HUD registrations, installs
        /// the overlay guard, and applies the settings that are switched on.
        /// </summary>
        public void Initialize(MonoBehaviour coroutineHost, OrbitalCameraModel cameraModel)
        {
            _cameraModel = cameraModel;
            _coroutineHost = coroutineHost;

            // Migration runs before loading, so a file moved from the old folder is read in this
            // same call.
            MigrateOldSettings();
            LoadToggles();
            _window = new TweaksPPWindow(this);
            // The tab factory returns the already created window, and the supplied callback
            // refreshes its stuck-truck-dump toggle.
            OverlordHub.RegisterTab("Tweaks++", 40, () => _window, _hudController, 1350, 1090,
                () => { _window?.RefreshStuckTruckDumpToggle(); }, null);
            // Registers SaveProfile and LoadProfile so OverlordHub can save and restore this mod's
            // profile.
            OverlordHub.RegisterProfileProvider("Tweaks++", SaveProfile, LoadProfile);
            // Button creation runs as a coroutine on the supplied host rather than inline.
            coroutineHost.StartCoroutine(OverlordHub.EnsureButtonDeferred(_hudController, _uiRoot, _escapeManager));

            // The layout manager is created after the window and hub registration, and before the
            // pending external HUD registrations are replayed into it.
            _hudLayoutManager = new HudLayoutManager(_hudController);
            if (_pendingExternalRegistrations.Count > 0)
            {
                foreach (var (key, label, element) in _pendingExternalRegistrations)
                    _hudLayoutManager.RegisterExternalHudElement(key, label, element);
                _pendingExternalRegistrations.Clear();
            }
            // Dragging is enabled only when switched on, and the lock is applied after Enable.
            if (DraggableHudEnabled)
            {
                _hudLayoutManager.Enable(coroutineHost);
                if (HudDragLocked) _hudLayoutManager.Lock();
            }
            // Scale-only pass: always on, even when the drag manager is off.
            _hudLayoutManager.EnableScaleOnly(coroutineHost);

            // The overlay guard is installed only when a UI root was injected.
            if (_uiRoot != null)
            {
                // Destroying any existing object with the same name first keeps a single guard
                // after repeated initialization; DontDestroyOnLoad keeps the new one across scene
                // loads.
                var oldGuard = GameObject.Find("TPP_HudOverlayGuard");
                if (oldGuard != null) UnityEngine.Object.Destroy(oldGuard);
                var go = new GameObject("TPP_HudOverlayGuard");
                UnityEngine.Object.DontDestroyOnLoad(go);
                var guard = go.AddComponent<TweaksHudOverlayGuard>();
                guard.Begin(_uiRoot);
            }

            // Most settings are applied here only when switched on, leaving game defaults
            // untouched otherwise. Shadow quality is applied regardless, and the custom distance
            // is skipped while shadows are disabled.
            if (UnlimitedZoomEnabled) ApplyCameraSettings();
            if (DisableShadowsEnabled) QualitySettings.shadows = ShadowQuality.Disable;
            ApplyShadowQuality();
            if (CustomShadowsEnabled && !DisableShadowsEnabled) ApplyCustomShadows();
            if (DoubleStorageThroughputEnabled) ApplyStorageThroughput();
        }

        /// <summary>
        /// Serializes the full toggle state to the toggles.txt payload format.
        /// Shared by SaveToggles (writes config dir) and SaveProfile (writes profiles dir).
        /// Format is positional - append new fields at the end, never reorder existing ones.
        /// </summary>
        private string BuildTogglePayload()
        {
            // Positions are zero-based and must match ParseTogglePayload: FreeCameraEnabled is
            // position 0, QuickRemoveDragEnabled 14, VehicleSoundMultiplier 20 and
            // HudBackgroundsEnabled 81, which gives 82 lines. Underscore lines are placeholders
            // that keep later positions fixed. Numbers are formatted by interpolation and parsed
            // without a culture argument, so both sides use the current culture.
            return $"{FreeCameraEnabled}\n{UnlimitedZoomEnabled}\n{UnlimitedDesignationsEnabled}\n{AutoRecoverStuckEnabled}" +
                   $"\n{DisableFogEnabled}\n{DisableCloudsEnabled}\n{ReduceFogEnabled}\n{UnlimitedDemolishEnabled}" +
                   $"\n_\n_\n_\n_\n_\n_" + // 9-14: Removed items occupy positions
                   $"\n{QuickRemoveDragEnabled}" +
                   $"\n{DisableShadowsEnabled}\n{CustomShadowsEnabled}\n{ShadowDistance}\n{ShadowQualityLevel}\n{GroundClippingEnabled}" +
                   $"\n{VehicleSoundMultiplier}\n{MachineSoundMultiplier}\n{UnlimitedForestryEnabled}\n{BridgeScaleMode}\n{BridgeTrussEnabled}\n{BridgeCableEnabled}" +
                   $"\n{DisableBuildingSmokeEnabled}\n{DisableVehicleDustEnabled}\n{CenterDrivingEnabled}\n{DraggableHudEnabled}\n{HudDragLocked}" +
                   $"\n{RecipeDisplaySwapEnabled}\n{PinnedSingleColumnEnabled}\n_" +
                   $"\n{ResourceDepthLabelsEnabled}\n{ResourceDepthLabelsScale}\n{ResourceDepthLabelsBgAlpha}\n{ResourceDepthLabelsHeight}" +
                   $"\n{AllowSteamEnabled}\n{AutoShipDeliveryEnabled}\n{MoltenSlopesEnabled}\n{DoubleStorageThroughputEnabled}" +
                   $"\n{UnlimitedUpgradeEnabled}" +
                   $"\n{MiningTowerLabelsEnabled}\n{MiningTowerLabelsScale}\n{MiningTowerLabelsTowerHeight}\n{MiningTowerLabelsAreaHeight}" +
                   $"\n{BattleScoreOnMapEnabled}" +
                   $"\n{PrePositionMineTrucks}\n_\n_" +
                   $"\n{PrePositionMineTrucksSkipPureLoads}" +
                   $"\n{ShowFarmFullBufferToggleAlways}" +
                   $"\n{SilenceFarmInventoryFullAlerts}" +
                   $"\n{SilenceFarmCropAlerts}" +
                   $"\n{MiningTowerLabelsLineWidth}\n{MiningTowerLabelsZoomDamping}\n{MiningTowerLabelsZoomStart}\n{MiningTowerLabelsLineColorIndex}" +
                   $"\n{KfKeLabelScale}" +
                   $"\n{ParkingHqOffloadToShipyardEnabled}" +
                   $"\n{MiningTowerLabelsFireSalesman}\n{StuckTruckDumpEnabled}" +
                   $"\n{PinnedSortedEnabled}\n{PinnedSortedLowHighEnabled}\n{PinnedBarColorsEnabled}\n{PinnedCompactEnabled}\n{PinnedSortedByStorageEnabled}\n{PinnedSortedByStorageLowHighEnabled}\n{PinnedShowLowOnlyEnabled}" +
                   $"\n{AllowExhaustEnabled}" +
                   $"\n{TrainSoundMultiplier}\n{TrainRangeMultiplier}" +
                   $"\n{DesignationsVisualEnabled}" +
                   $"\n{StackerDesignationsEnabled}" +
                   $"\n{DisableRainEnabled}" +
                   $"\n{PinnedTwentyPerColumnEnabled}" +
                   $"\n{PlanningBuildingColorIndex}" +
                   $"\n{ShowHudOnFullscreenViewsEnabled}" +
                   $"\n{PinnedPerColumnLimit}" +
                   $"\n{PinnedLowOnlyLimit}" +
                   $"\n{HudBackgroundsEnabled}";
        }

        /// <summary>
        /// Creates the current folder, which may be a per-save one, and overwrites its file.
        /// Exceptions are swallowed, so a failed write leaves the previous file in place and gives
        /// no feedback.
        /// </summary>
        public void SaveToggles()
        {
            try
            {
                Directory.CreateDirectory(ConfigDir);
                File.WriteAllText(ConfigFile, BuildTogglePayload());
            }
            catch (Exception) { }
        }

        /// <summary>Save the global (non-save-bound) HUD toggles to the base-folder hud file.</summary>
        public void SaveHudGlobal()
        {
            try
            {
                Directory.CreateDirectory(BaseConfigDir);
                // Two lines, drag enabled then drag locked, written to the base folder so they
                // apply in every save.
                File.WriteAllText(HudGlobalFile, $"{DraggableHudEnabled}\n{HudDragLocked}");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reads the two global HUD lines. A missing file keeps the current values, and bad text
        /// makes bool.Parse throw into the empty catch, leaving any later line unread.
        /// </summary>
        private static void LoadHudGlobal()
        {
            try
            {
                if (!File.Exists(HudGlobalFile)) return;
                var lines = File.ReadAllLines(HudGlobalFile);
                if (lines.Length >= 1) DraggableHudEnabled = bool.Parse(lines[0]);
                if (lines.Length >= 2) HudDragLocked = bool.Parse(lines[1]);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Vanilla TransferLimit per storage proto, keyed by the proto id string. It is captured
        /// the first time the proto is seen and reused, so doubling never compounds across repeated
        /// calls.
        /// </summary>
        private static readonly Dictionary<string, Quantity> s_originalTransferLimits = new Dictionary<string, Quantity>();
        private static readonly Dictionary<string, Duration> s_originalGrateTransferDelay = new Dictionary<string, Duration>();
        private static readonly Dictionary<string, Duration> s_originalGrateMiningDuration = new Dictionary<string, Duration>();
        /// <summary>
        /// Vanilla sorter static delays, captured only once, the first time s_sorterDelaysSaved is
        /// found false.
        /// </summary>
        private static Duration s_originalMaxDelay;
        private static Duration s_originalMediumDelay;
        private static Duration s_originalMinDelay;
        private static bool s_sorterDelaysSaved = false;
        // Zipper delays saved separately because Zipper type uses distinct
        // static fields from Sorter.
        private static Duration s_originalZipperMaxDelay;
        private static Duration s_originalZipperMediumDelay;
        private static Duration s_originalZipperMinDelay;
        /// <summary>
        /// Set once the zipper statics are captured, so the later writes can never be mistaken for
        /// originals.
        /// </summary>
        private static bool s_zipperDelaysSaved = false;

        /// <summary>
        /// Doubles the storage throughput by multiplying <see cref="StorageBaseProto.TransferLimit"/> by 2,
        /// dividing <see cref="Sorter"/> duration delays by 4, and scaling grate and zipper delays down.
        /// Vanilla values are cached per storage type so the operation is reversible.
        /// </summary>
        public void ApplyStorageThroughput()
        {
            // Storages: multiply TransferLimit
            try
            {
                // The field handle is used to write the proto directly. Returning on null exits
                // the whole method, so the sorter, grate, zipper and lift sections are skipped
                // too.
                var field = typeof(StorageBaseProto).GetField("TransferLimit", BindingFlags.Public | BindingFlags.Instance);
                if (field == null) return;

                // Example: a vanilla limit of 30 becomes 60 when enabled and 30 again when
                // disabled, because the new value is computed from the cached original each time.
                foreach (var proto in _protosDb.All<StorageProto>())
                {
                    string key = proto.Id.ToString();
                    if (!s_originalTransferLimits.ContainsKey(key))
                        s_originalTransferLimits[key] = proto.TransferLimit;
                    var original = s_originalTransferLimits[key];
                    var newValue = DoubleStorageThroughputEnabled ? new Quantity(original.Value * 2) : original;
                    field.SetValue(proto, newValue);
                }
            }
            catch (Exception) { }

            // Sorters: MAX_DELAY / MEDIUM_DELAY / MIN_DELAY are static Duration fields;
            // bootstrap from originals then write them divided by 4 or back to originals,
            // then call each sorter's private recomputeBufferSizeAndDelay().
            try
            {
                // Reflection on the sorter's public static fields, so the game's sorter settings
                // change for every sorter at once.
                var sorterType = typeof(Sorter);
                var maxField = sorterType.GetField("MAX_DELAY", BindingFlags.Static | BindingFlags.Public);
                var medField = sorterType.GetField("MEDIUM_DELAY", BindingFlags.Static | BindingFlags.Public);
                var minField = sorterType.GetField("MIN_DELAY", BindingFlags.Static | BindingFlags.Public);
                // If any of the three fields is missing, the method returns entirely, so grates,
                // zippers, mini-zippers and lifts are not processed either.
                if (maxField == null || medField == null || minField == null) return;

                // The statics are captured before their first write; capturing later would record
                // already divided values as originals.
                if (!s_sorterDelaysSaved)
                {
                    s_originalMaxDelay    = (Duration)maxField.GetValue(null);
                    s_originalMediumDelay = (Duration)medField.GetValue(null);
                    s_originalMinDelay    = (Duration)minField.GetValue(null);
                    s_sorterDelaysSaved = true;
                }
                if (DoubleStorageThroughputEnabled)
                {
                    // Integer division of the original ticks, so 20 ticks become 5. The value is
                    // computed from the saved originals, so repeated enabling does not divide
                    // again.
                    maxField.SetValue(null, new Duration(s_originalMaxDelay.Ticks / 4));
                    medField.SetValue(null, new Duration(s_originalMediumDelay.Ticks / 4));
                    minField.SetValue(null, new Duration(s_originalMinDelay.Ticks / 4));
                }
                else
                {
                    maxField.SetValue(null, s_originalMaxDelay);
                    medField.SetValue(null, s_originalMediumDelay);
                    minField.SetValue(null, s_originalMinDelay);
                }

                // After the statics change, each existing sorter is told to recompute through its
                // private method.
                var recompute = sorterType.GetMethod("recomputeBufferSizeAndDelay",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                var maxBufProp = sorterType.GetProperty("MaxBufferSize", BindingFlags.Instance | BindingFlags.Public);
                // The setter is looked up with nonPublic true so that a private setter is found;
                // it stays null if the property has none.
                var maxBufSetter = maxBufProp?.GetSetMethod(nonPublic: true);
                if (recompute != null)
                {
                    foreach (var sorter in _entitiesManager.GetAllEntitiesOfType<Sorter>())
                    {
                        recompute.Invoke(sorter, null);
                        // Enlarge the recomputed buffer through its private setter.
                        if (DoubleStorageThroughputEnabled && maxBufSetter != null)
                        {
                            // The size is read after recompute, so the multiplication starts from
                            // the freshly computed value; for example 4 becomes 16. When the
                            // feature is disabled only the recompute runs.
                            var current = (Quantity)maxBufProp.GetValue(sorter);
                            maxBufSetter.Invoke(sorter, new object[] { new Quantity(current.Value * 4) });
                        }
                    }
                }
            }
            catch (Exception) { }

            // Runs after the sorter block. An exception there is caught so this call still
            // happens, but the early returns above skip it.
            ApplyGrateAndZipperThroughput();
        }

        /// <summary>
        /// Grates divide their delay and mining duration by kFactor, and zippers do the same to
        /// their static delays; mini-zippers and lifts are only asked to recompute. Each section
        /// has its own try, so one failing does not stop the rest.
        /// </summary>
        private void ApplyGrateAndZipperThroughput()
        {
            // Example with rounding and a floor of one tick: 10 ticks become round(6.9) = 7, and 1
            // tick becomes round(0.69) = 1.
            const float kFactor = 1.45f;

            // Grates: TransferDelay and MiningDuration are public instance fields on GrateProto.
            try
            {
                // Both field handles must exist, or grate protos are left unchanged while the
                // zipper section still runs.
                var delayField = typeof(GrateProto).GetField("TransferDelay", BindingFlags.Public | BindingFlags.Instance);
                var miningField = typeof(GrateProto).GetField("MiningDuration", BindingFlags.Public | BindingFlags.Instance);
                if (delayField != null && miningField != null)
                {
                    foreach (var proto in _protosDb.All<GrateProto>())
                    {
                        string key = proto.Id.ToString();
                        // The two originals are cached independently by proto id, so each value is
                        // captured the first time its proto is seen.
                        if (!s_originalGrateTransferDelay.ContainsKey(key))
                            s_originalGrateTransferDelay[key] = proto.TransferDelay;
                        if (!s_originalGrateMiningDuration.ContainsKey(key))
                            s_originalGrateMiningDuration[key] = proto.MiningDuration;
                        var origDelay = s_originalGrateTransferDelay[key];
                        var origMining = s_originalGrateMiningDuration[key];
                        // Math.Max(1, ...) keeps the new delay at one tick or more even for very
                        // short vanilla values.
                        var newDelay = DoubleStorageThroughputEnabled
                            ? new Duration(Math.Max(1, (int)Math.Round(origDelay.Ticks / kFactor)))
                            : origDelay;
                        var newMining = DoubleStorageThroughputEnabled
                            ? new Duration(Math.Max(1, (int)Math.Round(origMining.Ticks / kFactor)))
                            : origMining;
                        delayField.SetValue(proto, newDelay);
                        miningField.SetValue(proto, newMining);
                    }
                }
            }
            catch (Exception) { }

            // Zippers: MAX_DELAY / MEDIUM_DELAY / MIN_DELAY are static fields on Zipper.
            // Bootstrap vanilla once, then write the scaled values or restore, and let
            // each entity recompute via recomputeBufferSizeAndThresholds.
            try
            {
                var zipperType = typeof(Zipper);
                // Zipper statics are read from the Zipper type and saved separately from the
                // sorter originals.
                var maxField = zipperType.GetField("MAX_DELAY", BindingFlags.Static | BindingFlags.Public);
                var medField = zipperType.GetField("MEDIUM_DELAY", BindingFlags.Static | BindingFlags.Public);
                var minField = zipperType.GetField("MIN_DELAY", BindingFlags.Static | BindingFlags.Public);
                // Unlike the sorter section, missing fields only skip the static update; the
                // recompute below still runs.
                if (maxField != null && medField != null && minField != null)
                {
                    // Captured once, before any scaled value is written.
                    if (!s_zipperDelaysSaved)
                    {
                        s_originalZipperMaxDelay    = (Duration)maxField.GetValue(null);
                        s_originalZipperMediumDelay = (Duration)medField.GetValue(null);
                        s_originalZipperMinDelay    = (Duration)minField.GetValue(null);
                        s_zipperDelaysSaved = true;
                    }
                    if (DoubleStorageThroughputEnabled)
                    {
                        maxField.SetValue(null, new Duration(Math.Max(1, (int)Math.Round(s_originalZipperMaxDelay.Ticks / kFactor))));
                        medField.SetValue(null, new Duration(Math.Max(1, (int)Math.Round(s_originalZipperMediumDelay.Ticks / kFactor))));
                        minField.SetValue(null, new Duration(Math.Max(1, (int)Math.Round(s_originalZipperMinDelay.Ticks / kFactor))));
                    }
                    else
                    {
                        maxField.SetValue(null, s_originalZipperMaxDelay);
                        medField.SetValue(null, s_originalZipperMediumDelay);
                        minField.SetValue(null, s_originalZipperMinDelay);
                    }
                }

                // Existing zippers recompute through their private method so they pick up the
                // changed statics.
                var recompute = zipperType.GetMethod("recomputeBufferSizeAndThresholds",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (recompute != null)
                {
                    foreach (var z in _entitiesManager.GetAllEntitiesOfType<Zipper>())
                        recompute.Invoke(z, null);
                }
            }
            catch (Exception) { }

            // Mini-zippers: recompute their buffers and thresholds.
            try
            {
                // MiniZipper statics are not changed here; its instances are only asked to
                // recompute.
                var miniType = typeof(MiniZipper);
                var recompute = miniType.GetMethod("recomputeBufferSizeAndThresholds",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (recompute != null)
                {
                    foreach (var mz in _entitiesManager.GetAllEntitiesOfType<MiniZipper>())
                        recompute.Invoke(mz, null);
                }
            }
            catch (Exception) { }

            // Lifts: recompute their buffer size and delay.
            try
            {
                // Lift statics are not changed either; each lift recomputes its buffer size and
                // delay through its private method.
                var liftType = typeof(Lift);
                var recompute = liftType.GetMethod("recomputeBufferSizeAndDelay",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (recompute != null)
                {
                    foreach (var l in _entitiesManager.GetAllEntitiesOfType<Lift>())
                        recompute.Invoke(l, null);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Moves toggles.txt from an older mod folder into the current ConfigDir only when the old
        /// file exists and no new one does, so an existing new file is never overwritten. Errors
        /// are swallowed, and the old file stays where it is.
        /// </summary>
        private static void MigrateOldSettings()
        {
            try
            {
                var oldDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Captain of Industry", "Mods", "tweaks-plus-plus");
                var oldFile = Path.Combine(oldDir, "toggles.txt");
                // One-time move of the old settings file to the new config dir.
                var newFile = Path.Combine(ConfigDir, "toggles.txt");
                if (File.Exists(oldFile) && !File.Exists(newFile))
                {
                    Directory.CreateDirectory(ConfigDir);
                    File.Move(oldFile, newFile);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Points settings at a subfolder named after the save and resets the in-memory switches to
        /// defaults; it does not read that folder's file itself. When a save name's folder does not
        /// yet exist, a root-level toggles.txt is moved into it, so only the first save selected
        /// takes over that file.
        /// </summary>
        public static void SetSaveName(string gameName)
        {
            try
            {
                // Example: a save named "My/Save" gets the folder "My_Save", because '/' is an
                // invalid file-name character.
                string safeName = SanitizeFolderName(gameName);
                string newDir = Path.Combine(BaseConfigDir, safeName);

                // When the folder already exists, any root-level file is left where it is.
                if (!Directory.Exists(newDir))
                {
                    // Migrate from root if it exists
                    string oldFile = Path.Combine(BaseConfigDir, "toggles.txt");
                    if (File.Exists(oldFile))
                    {
                        Directory.CreateDirectory(newDir);
                        File.Move(oldFile, Path.Combine(newDir, "toggles.txt"));
                    }
                }

                // ConfigDir and ConfigFile are updated together; SaveToggles and LoadToggles use
                // the new location from here on.
                ConfigDir = newDir;
                ConfigFile = Path.Combine(ConfigDir, "toggles.txt");

                // Reset feature toggles to their defaults; the global HUD
                // toggles are reloaded from their own file.
                FreeCameraEnabled = false;
                GroundClippingEnabled = false;
                UnlimitedZoomEnabled = false;
                UnlimitedDesignationsEnabled = false;
                AutoRecoverStuckEnabled = false;
                ParkingHqOffloadToShipyardEnabled = true;
                StuckTruckDumpEnabled = false;
                PinnedSortedEnabled = false;
                PinnedSortedLowHighEnabled = false;
                PinnedBarColorsEnabled = false;
                PinnedCompactEnabled = false;
                PinnedSortedByStorageEnabled = false;
                PinnedSortedByStorageLowHighEnabled = false;
                PinnedShowLowOnlyEnabled = false;
                UnlimitedDemolishEnabled = false;
                UnlimitedForestryEnabled = false;
                UnlimitedUpgradeEnabled = false;
                DisableFogEnabled = false;
                ReduceFogEnabled = false;
                DisableCloudsEnabled = false;
                DisableRainEnabled = false;
                QuickRemoveDragEnabled = false;
                DisableShadowsEnabled = false;
                CustomShadowsEnabled = false;
                ShadowDistance = 1000f;
                ShadowQualityLevel = 2;
                VehicleSoundMultiplier = 1.0f;
                MachineSoundMultiplier = 1.0f;
                TrainSoundMultiplier = 1.0f;
                TrainRangeMultiplier = 1.0f;
                DesignationsVisualEnabled = true;
                StackerDesignationsEnabled = false;
                HudBackgroundsEnabled = true;
                // Cached train base distances are dropped, so the next ApplySoundMultipliers reads
                // fresh bases.
                s_trainBaseMaxDist.Clear();
                DisableBuildingSmokeEnabled = false;
                DisableVehicleDustEnabled = false;
                BridgeScaleMode = 1;
                BridgeTrussEnabled = true;
                BridgeCableEnabled = true;
                CenterDrivingEnabled = false;
                // The HUD drag switches are not reset to defaults; LoadHudGlobal reads them from
                // the global file, leaving them unchanged when that file is missing.
                LoadHudGlobal();
                ShowHudOnFullscreenViewsEnabled = false;
                RecipeDisplaySwapEnabled = false;
                PinnedSingleColumnEnabled = false;
                PinnedTwentyPerColumnEnabled = false;
                PinnedPerColumnLimit = 20;
                PinnedLowOnlyLimit = 10;
                PlanningBuildingColorIndex = 0;
                MoltenSlopesEnabled = false;
                AllowSteamEnabled = false;
                AllowExhaustEnabled = false;
                AutoShipDeliveryEnabled = false;
                DoubleStorageThroughputEnabled = false;
                ResourceDepthLabelsEnabled = true;
                ResourceDepthLabelsScale = 3.8f;
                ResourceDepthLabelsBgAlpha = 0.62f;
                ResourceDepthLabelsHeight = 0.0f;
                MiningTowerLabelsEnabled = true;
                MiningTowerLabelsScale = 2.2f;
                MiningTowerLabelsTowerHeight = 50.0f;
                MiningTowerLabelsAreaHeight = 67.0f;
                MiningTowerLabelsLineWidth = 3.8f;
                MiningTowerLabelsZoomDamping = 0.55f;
                MiningTowerLabelsZoomStart = 300f;
                MiningTowerLabelsLineColorIndex = 0;
                MiningTowerLabelsFireSalesman = false;
                KfKeLabelScale = 0.5f;
                BattleScoreOnMapEnabled = true;
                PrePositionMineTrucks = false;
                PrePositionMineTrucksSkipPureLoads = false;
                ShowFarmFullBufferToggleAlways = false;
                SilenceFarmInventoryFullAlerts = false;
                SilenceFarmCropAlerts = false;
                // Also clears the cache held by PrePositionMineTrucksPatch. Everything here is
                // inside one try, so a null gameName throws in SanitizeFolderName and leaves
                // ConfigDir and all the switches unchanged.
                PrePositionMineTrucksPatch.ResetCache();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Replaces each character from Path.GetInvalidFileNameChars with '_' and then trims
        /// surrounding whitespace.
        /// </summary>
        private static string SanitizeFolderName(string name)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Trim();
        }

        /// <summary>
        /// Reads the current ConfigFile. A missing file keeps the current values, which are
        /// defaults if SetSaveName ran, and a parse exception stops the rest of the parse while
        /// keeping the fields already set.
        /// </summary>
        private void LoadToggles()
        {
            try
            {
                if (!File.Exists(ConfigFile)) return;
                var lines = File.ReadAllLines(ConfigFile);
                ParseTogglePayload(lines);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Parses a toggles.txt-format payload into static fields.
        /// Shared by LoadToggles (config dir) and LoadProfile (profiles dir).
        /// Lines missing from older files leave their fields unchanged.
        /// </summary>
        private void ParseTogglePayload(string[] lines)
        {
            // Each field is guarded by the line count, so an older file with 20 lines leaves every
            // field from position 20 onward unchanged. Earlier fields use bool.Parse or
            // float.Parse, which throw on bad text and stop the whole parse; later fields use
            // TryParse and skip only the bad line.
            if (lines.Length >= 4)
            {
                FreeCameraEnabled = bool.Parse(lines[0]);
                UnlimitedZoomEnabled = bool.Parse(lines[1]);
                UnlimitedDesignationsEnabled = bool.Parse(lines[2]);
                AutoRecoverStuckEnabled = bool.Parse(lines[3]);
            }
            if (lines.Length >= 6)
            {
                DisableFogEnabled = bool.Parse(lines[4]);
                DisableCloudsEnabled = bool.Parse(lines[5]);
            }
            if (lines.Length >= 7) ReduceFogEnabled = bool.Parse(lines[6]);
            if (lines.Length >= 8) UnlimitedDemolishEnabled = bool.Parse(lines[7]);
            // Skipping removed fields
            if (lines.Length >= 15) QuickRemoveDragEnabled = bool.Parse(lines[14]);
            if (lines.Length >= 16) DisableShadowsEnabled = bool.Parse(lines[15]);
            if (lines.Length >= 18)
            {
                CustomShadowsEnabled = bool.Parse(lines[16]);
                // Example: a saved distance of 300 loads as 500.
                ShadowDistance = Math.Max(500f, float.Parse(lines[17]));
            }
            // Example: a saved 0 loads as level 1.
            if (lines.Length >= 19) ShadowQualityLevel = Math.Max(1, int.Parse(lines[18]));
            if (lines.Length >= 20) GroundClippingEnabled = bool.Parse(lines[19]);
            // Fields read with TryParse keep their previous value when the text is not a number.
            if (lines.Length >= 21 && float.TryParse(lines[20], out var vMult)) VehicleSoundMultiplier = Math.Max(1.0f, vMult);
            if (lines.Length >= 22 && float.TryParse(lines[21], out var mMult)) MachineSoundMultiplier = Math.Max(1.0f, mMult);
            // Positions 71 to 81 and 70 are read out of order among the earlier ones; this has no
            // effect, because each read uses a fixed index and a separate field.
            if (lines.Length >= 72 && float.TryParse(lines[71], out var trainVolumeMult)) TrainSoundMultiplier = Math.Max(0.0f, Math.Min(1.0f, trainVolumeMult));
            if (lines.Length >= 73 && float.TryParse(lines[72], out var trainRangeMult)) TrainRangeMultiplier = Math.Max(0.1f, Math.Min(1.0f, trainRangeMult));
            if (lines.Length >= 74 && bool.TryParse(lines[73], out var dv)) DesignationsVisualEnabled = dv;
            if (lines.Length >= 75 && bool.TryParse(lines[74], out var sd)) StackerDesignationsEnabled = sd;
            if (lines.Length >= 76 && bool.TryParse(lines[75], out var dr)) DisableRainEnabled = dr;
            if (lines.Length >= 77 && bool.TryParse(lines[76], out var p20)) PinnedTwentyPerColumnEnabled = p20;
            // Example: a saved 12 loads as 8 and a saved -1 loads as 0.
            if (lines.Length >= 78 && int.TryParse(lines[77], out var pbcIdx)) PlanningBuildingColorIndex = Math.Max(0, Math.Min(8, pbcIdx));
            if (lines.Length >= 79 && bool.TryParse(lines[78], out var sfo)) ShowHudOnFullscreenViewsEnabled = sfo;
            if (lines.Length >= 80 && int.TryParse(lines[79], out var ppcl)) PinnedPerColumnLimit = Math.Max(10, Math.Min(35, ppcl));
            if (lines.Length >= 81 && int.TryParse(lines[80], out var plol)) PinnedLowOnlyLimit = Math.Max(10, Math.Min(35, plol));
            // This and the following bool.Parse reads throw on bad text, which ends the parse and
            // skips the later positions.
            if (lines.Length >= 23) UnlimitedForestryEnabled = bool.Parse(lines[22]);
            if (lines.Length >= 24 && int.TryParse(lines[23], out var modeToUse)) BridgeScaleMode = Math.Max(0, Math.Min(2, modeToUse));
            if (lines.Length >= 26)
            {
                BridgeTrussEnabled = bool.Parse(lines[24]);
                BridgeCableEnabled = bool.Parse(lines[25]);
            }
            if (lines.Length >= 27) DisableBuildingSmokeEnabled = bool.Parse(lines[26]);
            if (lines.Length >= 28) DisableVehicleDustEnabled = bool.Parse(lines[27]);
            if (lines.Length >= 29) CenterDrivingEnabled = bool.Parse(lines[28]);
            if (lines.Length >= 30) DraggableHudEnabled = bool.Parse(lines[29]);
            if (lines.Length >= 31) HudDragLocked = bool.Parse(lines[30]);
            if (lines.Length >= 32) RecipeDisplaySwapEnabled = bool.Parse(lines[31]);
            if (lines.Length >= 33) PinnedSingleColumnEnabled = bool.Parse(lines[32]);
            if (lines.Length >= 35) ResourceDepthLabelsEnabled = bool.Parse(lines[34]);
            // The scale, alpha and height are clamped on load, so values edited by hand outside
            // the range are pulled back to the limits.
            if (lines.Length >= 36 && float.TryParse(lines[35], out var rdlScale)) ResourceDepthLabelsScale = Math.Max(0.1f, Math.Min(5.0f, rdlScale));
            if (lines.Length >= 37 && float.TryParse(lines[36], out var rdlBg)) ResourceDepthLabelsBgAlpha = Math.Max(0f, Math.Min(1f, rdlBg));
            if (lines.Length >= 38 && float.TryParse(lines[37], out var rdlHeight)) ResourceDepthLabelsHeight = Math.Max(-60f, Math.Min(20f, rdlHeight));
            if (lines.Length >= 39) AllowSteamEnabled = bool.Parse(lines[38]);
            if (lines.Length >= 71 && bool.TryParse(lines[70], out var allowExhaust)) AllowExhaustEnabled = allowExhaust;
            if (lines.Length >= 40) AutoShipDeliveryEnabled = bool.Parse(lines[39]);
            if (lines.Length >= 41) MoltenSlopesEnabled = bool.Parse(lines[40]);
            if (lines.Length >= 42) DoubleStorageThroughputEnabled = bool.Parse(lines[41]);
            if (lines.Length >= 43) UnlimitedUpgradeEnabled = bool.Parse(lines[42]);
            if (lines.Length >= 44) MiningTowerLabelsEnabled = bool.Parse(lines[43]);
            if (lines.Length >= 45 && float.TryParse(lines[44], out var mtScale)) MiningTowerLabelsScale = Math.Max(0.1f, Math.Min(5.0f, mtScale));
            if (lines.Length >= 46 && float.TryParse(lines[45], out var mtTower)) MiningTowerLabelsTowerHeight = Math.Max(-30f, Math.Min(100f, mtTower));
            if (lines.Length >= 47 && float.TryParse(lines[46], out var mtArea)) MiningTowerLabelsAreaHeight = Math.Max(-30f, Math.Min(100f, mtArea));
            if (lines.Length >= 48 && bool.TryParse(lines[47], out var bos)) BattleScoreOnMapEnabled = bos;
            if (lines.Length >= 49 && bool.TryParse(lines[48], out var pp)) PrePositionMineTrucks = pp;
            if (lines.Length >= 52 && bool.TryParse(lines[51], out var ppSkipPure)) PrePositionMineTrucksSkipPureLoads = ppSkipPure;
            if (lines.Length >= 53 && bool.TryParse(lines[52], out var sffb)) ShowFarmFullBufferToggleAlways = sffb;
            if (lines.Length >= 54 && bool.TryParse(lines[53], out var sfia)) SilenceFarmInventoryFullAlerts = sfia;
            if (lines.Length >= 55 && bool.TryParse(lines[54], out var sfca)) SilenceFarmCropAlerts = sfca;
            if (lines.Length >= 56 && float.TryParse(lines[55], out var mtLineWidth)) MiningTowerLabelsLineWidth = Math.Max(0.1f, Math.Min(5.0f, mtLineWidth));
            if (lines.Length >= 57 && float.TryParse(lines[56], out var mtZoomDamping)) MiningTowerLabelsZoomDamping = Math.Max(0.0f, Math.Min(1.0f, mtZoomDamping));
            if (lines.Length >= 58 && float.TryParse(lines[57], out var mtZoomStart)) MiningTowerLabelsZoomStart = Math.Max(0.0f, Math.Min(1000.0f, mtZoomStart));
            if (lines.Length >= 59 && int.TryParse(lines[58], out var mtLineColor)) MiningTowerLabelsLineColorIndex = Math.Max(0, Math.Min(6, mtLineColor));
            if (lines.Length >= 60 && float.TryParse(lines[59], out var kfScale)) KfKeLabelScale = Math.Max(0.1f, Math.Min(1.0f, kfScale));
            if (lines.Length >= 61 && bool.TryParse(lines[60], out var parkOffload)) ParkingHqOffloadToShipyardEnabled = parkOffload;
            if (lines.Length >= 62 && bool.TryParse(lines[61], out var mtFireSale)) MiningTowerLabelsFireSalesman = mtFireSale;
            if (lines.Length >= 63 && bool.TryParse(lines[62], out var std)) StuckTruckDumpEnabled = std;
            if (lines.Length >= 64 && bool.TryParse(lines[63], out var pps)) PinnedSortedEnabled = pps;
            if (lines.Length >= 65 && bool.TryParse(lines[64], out var ppl)) PinnedSortedLowHighEnabled = ppl;
            if (lines.Length >= 66 && bool.TryParse(lines[65], out var ppb)) PinnedBarColorsEnabled = ppb;
            if (lines.Length >= 67 && bool.TryParse(lines[66], out var ppc)) PinnedCompactEnabled = ppc;
            if (lines.Length >= 68 && bool.TryParse(lines[67], out var pps2)) PinnedSortedByStorageEnabled = pps2;
            if (lines.Length >= 69 && bool.TryParse(lines[68], out var ppl2)) PinnedSortedByStorageLowHighEnabled = ppl2;
            if (lines.Length >= 70 && bool.TryParse(lines[69], out var pplo)) PinnedShowLowOnlyEnabled = pplo;
            // The last position in the payload; a file with 81 lines leaves HudBackgroundsEnabled
            // at its current value.
            if (lines.Length >= 82 && bool.TryParse(lines[81], out var hb)) HudBackgroundsEnabled = hb;
        }

        /// <summary>
        /// Early load of the sound-related toggles (and a few others stored near them)
        /// from the toggles file, using the same line positions as the full payload.
        /// </summary>
        public static void LoadSoundToggleEarly()
        {
            // Reads ConfigFile as it stands when called, so the result depends on whether
            // SetSaveName has already chosen the per-save folder. It applies the same clamps as
            // ParseTogglePayload.
            try
            {
                if (!File.Exists(ConfigFile)) return;
                var lines = File.ReadAllLines(ConfigFile);
                if (lines.Length >= 21 && float.TryParse(lines[20], out var vMult)) VehicleSoundMultiplier = Math.Max(1.0f, vMult);
                if (lines.Length >= 22 && float.TryParse(lines[21], out var mMult)) MachineSoundMultiplier = Math.Max(1.0f, mMult);
                if (lines.Length >= 72 && float.TryParse(lines[71], out var trainVolumeMult)) TrainSoundMultiplier = Math.Max(0.0f, Math.Min(1.0f, trainVolumeMult));
                if (lines.Length >= 73 && float.TryParse(lines[72], out var trainRangeMult)) TrainRangeMultiplier = Math.Max(0.1f, Math.Min(1.0f, trainRangeMult));
                // bool.Parse throws on bad text, and the catch then skips the remaining reads.
                if (lines.Length >= 39) AllowSteamEnabled = bool.Parse(lines[38]);
                if (lines.Length >= 71 && bool.TryParse(lines[70], out var allowExhaust)) AllowExhaustEnabled = allowExhaust;
                if (lines.Length >= 40) AutoShipDeliveryEnabled = bool.Parse(lines[39]);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Applies the vehicle / machine / train sound multipliers to every
        /// EntitySoundMb: trains get a volume multiplier and a scaled max distance,
        /// other sounds get their max distance rescaled from the last applied multiplier.
        /// </summary>
        public static void ApplySoundMultipliers()
        {
            // The multipliers are copied into locals so one pass uses a consistent set, and these
            // same values are recorded as last applied at the end.
            float vMult = VehicleSoundMultiplier;
            float mMult = MachineSoundMultiplier;
            float trainVolumeMult = TrainSoundMultiplier;
            float trainRangeMult = TrainRangeMultiplier;

            try
            {
                // The sound component type is resolved by name and its instances are found through
                // FindObjectsOfType(Type). If either lookup fails, nothing changes and the
                // last-applied values stay as they were.
                var soundType = Type.GetType("Mafi.Unity.Audio.EntitySoundMb, Mafi.Unity");
                if (soundType == null) return;

                // The overload is looked up by its single Type parameter.
                var findObjects = typeof(UnityEngine.Object).GetMethod("FindObjectsOfType",
                    new Type[] { typeof(Type) });
                if (findObjects == null) return;
                var all = findObjects.Invoke(null, new object[] { soundType }) as Array;
                if (all == null) return;

                var maxDistProp = typeof(AudioSource).GetProperty("maxDistance");
                var audioField = soundType.GetField("m_audioSource",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                if (audioField == null) return;
                var setVolumeMethod = soundType.GetMethod("SetVolumeMultiplier",
                    new Type[] { typeof(float) });

                foreach (var obj in all)
                {
                    var mb = obj as MonoBehaviour;
                    if (mb == null) continue;
                    // The category comes from TweaksPPPatches.GetSoundCategory. Trains get a
                    // volume and range treatment and skip the rescale below.
                    var cat = TweaksPPPatches.GetSoundCategory(mb);
                    if (cat == TweaksPPPatches.SoundCategory.Train)
                    {
                        // The train volume multiplier goes through the component's
                        // SetVolumeMultiplier, when that method exists.
                        if (setVolumeMethod != null) setVolumeMethod.Invoke(mb, new object[] { trainVolumeMult });
                        var trainAudio = audioField.GetValue(mb);
                        if (trainAudio != null && maxDistProp != null)
                        {
                            int id = ((UnityEngine.Object)trainAudio).GetInstanceID();
                            // Keyed by AudioSource instance id, so each train source caches its
                            // own base. Example: a base of 200 with range multiplier 0.5 gives
                            // 100, and a later 1.0 restores 200.
                            if (!s_trainBaseMaxDist.TryGetValue(id, out var baseTrainMax))
                            {
                                baseTrainMax = (float)maxDistProp.GetValue(trainAudio);
                                s_trainBaseMaxDist[id] = baseTrainMax;
                            }
                            maxDistProp.SetValue(trainAudio, baseTrainMax * trainRangeMult);
                        }
                        continue;
                    }
                    var audio = audioField.GetValue(mb);
                    if (audio == null) continue;

                    // Vehicle sounds use the vehicle multiplier, and every other non-train
                    // category uses the machine one.
                    float mult = (cat == TweaksPPPatches.SoundCategory.Vehicle) ? vMult : mMult;
                    float applied = (cat == TweaksPPPatches.SoundCategory.Vehicle) ? s_lastAppliedVehicleMult : s_lastAppliedMachineMult;
                    if (maxDistProp != null)
                    {
                        var cur = (float)maxDistProp.GetValue(audio);
                        // The base distance is recovered by dividing out the last applied
                        // multiplier, and then the new one is applied. Example: a current 150
                        // after a previous 1.5 gives a base of 100, and a new 2.0 sets 200.
                        var orig = cur / applied;
                        maxDistProp.SetValue(audio, orig * mult);
                    }
                }
                // Recorded after the loop, so the next call divides by what was just applied; an
                // exception skips this and the old values remain.
                s_lastAppliedVehicleMult = vMult;
                s_lastAppliedMachineMult = mMult;
                s_lastAppliedTrainMult = trainVolumeMult;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes the camera model's private min and max pivot distances. It does nothing before
        /// Initialize supplies the model, and a missing field is skipped on its own.
        /// </summary>
        public void ApplyCameraSettings()
        {
            if (_cameraModel == null) return;
            var type = typeof(OrbitalCameraModel);
            var fMin = type.GetField("m_minPivotDistance", BindingFlags.NonPublic | BindingFlags.Instance);
            var fMax = type.GetField("m_maxPivotDistance", BindingFlags.NonPublic | BindingFlags.Instance);

            // The values are written into the model fields, so they take effect without recreating
            // the camera.
            if (UnlimitedZoomEnabled)
            {
                // Unlimited Zoom: pivot distance from 1 up to 10000 tiles.
                if (fMin != null) fMin.SetValue(_cameraModel, new RelTile1f(1));
                if (fMax != null) fMax.SetValue(_cameraModel, new RelTile1f(10000));
            }
            else
            {
                // With the switch off, 16 and 400 are written back.
                if (fMin != null) fMin.SetValue(_cameraModel, new RelTile1f(16));
                if (fMax != null) fMax.SetValue(_cameraModel, new RelTile1f(400));
            }
        }

        /// <summary>
        /// Passes ShadowDistance to the game's temporary shadow-distance setter; ResetShadows
        /// undoes it.
        /// </summary>
        public void ApplyCustomShadows()
        {
            GlobalGfxSettings.SetShadowsDistanceTemp(ShadowDistance);
        }

        /// <summary>
        /// Only levels 1 and 2 are handled; any other value leaves QualitySettings as it is.
        /// </summary>
        public void ApplyShadowQuality()
        {
            switch (ShadowQualityLevel)
            {
                case 1:
                    QualitySettings.shadowResolution = ShadowResolution.High;
                    QualitySettings.shadowCascades = 2;
                    break;
                case 2:
                    QualitySettings.shadowResolution = ShadowResolution.High;
                    QualitySettings.shadowCascades = 4;
                    break;
            }
        }

        /// <summary>
        /// Restores the game's shadow distance after a temporary override.
        /// </summary>
        public void ResetShadows()
        {
            GlobalGfxSettings.ResetShadowsDistanceTemp();
        }

        /// <summary>
        /// Fog, cloud and rain changes are delegated to TweaksPPWeather.RefreshNow.
        /// </summary>
        public void ApplyFogSettings()
        {
            TweaksPPWeather.RefreshNow();
        }

        /// <summary>
        /// Supplied by SubscribeStuckSweep; the sweep does nothing while any of them is null.
        /// </summary>
        private VehiclesConnectivityManager _connectivity;
        private ClearancePathabilityProvider _pathability;
        /// <summary>
        /// Set in Initialize; ApplyCameraSettings returns early while it is null.
        /// </summary>
        private Mafi.Unity.Camera.OrbitalCameraModel _cameraModel;
        private HudLayoutManager _hudLayoutManager;
        private MonoBehaviour _coroutineHost;

        public HudLayoutManager HudLayout => _hudLayoutManager;

        /// <summary>
        /// Stores the sim loop and pathing services and adds StuckSweepSimUpdate to the sim update
        /// event through its non-saveable interface. Until this runs the sweep has no services and
        /// stays idle.
        /// </summary>
        public void SubscribeStuckSweep(ISimLoopEvents simLoopEvents, VehiclesConnectivityManager connectivity, ClearancePathabilityProvider pathability)
        {
            _simLoopEvents = simLoopEvents;
            _connectivity = connectivity;
            _pathability = pathability;
            ((IEventNonSaveable)simLoopEvents.Update).AddNonSaveable<TweaksPPManager>(this, StuckSweepSimUpdate);
        }

        /// <summary>
        /// Tracks how long each vehicle has been cut off from all depots, and requests recovery for
        /// those blocked long enough. Exceptions are swallowed, so a failing sweep retries at the
        /// next interval.
        /// </summary>
        private void StuckSweepSimUpdate()
        {
            if (!AutoRecoverStuckEnabled) return;
            if (_simLoopEvents == null || _vehiclesManager == null || _connectivity == null || _pathability == null) return;

            // The step value drives both the interval check and the blocked-time arithmetic.
            int step = _simLoopEvents.CurrentStep.Value;
            if (step % SWEEP_INTERVAL_STEPS != 0) return;

            try
            {
                foreach (var v in _vehiclesManager.AllVehicles)
                {
                    if (v == null) continue;
                    int id = v.Id.Value;

                    // Vehicles driving on a road, or heading to a depot for scrap or replacement,
                    // are not checked, and their blocked timer is reset.
                    bool skip = v.IsDrivingOnRoad || v.IsOnWayToDepotForScrap || v.IsOnWayToDepotForReplacement;
                    if (!skip && IsFullyBlocked(v))
                    {
                        // The first blocked sighting only records the step; recovery can come at a
                        // later sweep.
                        if (!_blockedSince.TryGetValue(id, out int firstBlocked))
                        {
                            _blockedSince[id] = step;
                        }
                        else if (step - firstBlocked >= STUCK_THRESHOLD_STEPS)
                        {
                            // Candidates are collected first and recovered after the loop, so
                            // recovery requests are not made while AllVehicles is being iterated.
                            _stuckCandidates.Add(v);
                        }
                    }
                    else
                    {
                        _blockedSince.Remove(id);
                    }
                }

                // The reason is filled in by CanRecoverVehicle through ref.
                LocStrFormatted reason = default;
                for (int i = 0; i < _stuckCandidates.Count; i++)
                {
                    var v = _stuckCandidates[i];
                    // Recovery is requested only when the vehicles manager allows it. A refused or
                    // failed vehicle keeps its first-blocked step, so it qualifies again at every
                    // following sweep.
                    if (_vehiclesManager.CanRecoverVehicle(v, ref reason))
                    {
                        if (v.TryRequestRecovery())
                        {
                            _blockedSince.Remove(v.Id.Value);
                        }
                    }
                }
                // Cleared so the next sweep starts empty.
                _stuckCandidates.Clear();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns true only when the vehicle's tile maps to a pathfinding node and none of the
        /// depot spawn nodes that exist is connected to it. Depots without a node are ignored, so
        /// if none has one, the loop ends and true is returned. A missing start node, missing
        /// depots or any exception count as not blocked.
        /// </summary>
        private bool IsFullyBlocked(Vehicle v)
        {
            try
            {
                var pp = v.PathFindingParams;
                int pathIdx = _pathability.GetPathabilityClassIndex(pp.PathabilityQueryMask);
                // Positions are converted to corner-tile space with the vehicle's own path
                // parameters, so start and goal nodes use the same pathability class.
                var startOpt = _pathability.GetPfNodeAt(pp.ConvertToCornerTileSpace(v.GroundPositionTile2i), pathIdx);
                if (startOpt.IsNone) return false;

                var depots = GetDepots();
                if (depots == null || depots.Count == 0) return false;

                foreach (var d in depots)
                {
                    var endOpt = _pathability.GetPfNodeAt(pp.ConvertToCornerTileSpace(d.SpawnDrivePosition), pathIdx);
                    if (endOpt.IsNone) continue;
                    // A single connected depot is enough to return false.
                    if (!AreNodesDisconnected(_connectivity, startOpt.Value, endOpt.Value)) return false;
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The lookup is resolved only once. The resolved flag stops repeated reflection even when
        /// nothing was found.
        /// </summary>
        private static MethodInfo s_areDisconnectedMethod;
        private static bool s_areDisconnectedResolved;
        private static bool AreNodesDisconnected(VehiclesConnectivityManager connectivity, VehiclePfNode startNode, VehiclePfNode goalNode)
        {
            // Searches public and non-public instance methods whose two parameters are both
            // VehiclePfNode.
            if (!s_areDisconnectedResolved)
            {
                s_areDisconnectedResolved = true;
                s_areDisconnectedMethod = typeof(VehiclesConnectivityManager).GetMethod(
                    "AreDisconnected",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(VehiclePfNode), typeof(VehiclePfNode) },
                    null);
            }
            // If the method cannot be found, nodes count as connected, so no vehicle is ever
            // considered blocked.
            if (s_areDisconnectedMethod == null) return false;

            object result = s_areDisconnectedMethod.Invoke(connectivity, new object[] { startNode, goalNode });
            // A null or non-bool result also counts as connected.
            return result is bool b && b;
        }

        /// <summary>
        /// Reads the vehicles manager's private depot list by reflection and caches the FieldInfo.
        /// It returns null if the field is missing or holds another type.
        /// </summary>
        private Lyst<VehicleDepotBase> GetDepots()
        {
            // Looked up only while the cache is null, so a missing field is searched for again on
            // each call.
            if (_depotsField == null)
            {
                _depotsField = _vehiclesManager.GetType().GetField("m_depots", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            return _depotsField?.GetValue(_vehiclesManager) as Lyst<VehicleDepotBase>;
        }

        private FieldInfo _depotsField;
        private ISimLoopEvents _simLoopEvents;

        /// <summary>
        /// Updates the switch, enables or disables the layout manager, and then writes both the
        /// per-save file and the global HUD file so they agree.
        /// </summary>
        public void ToggleDraggableHud(bool enabled)
        {
            DraggableHudEnabled = enabled;
            if (enabled)
            {
                _hudLayoutManager?.Enable(_coroutineHost);
                if (HudDragLocked) _hudLayoutManager?.Lock();
            }
            else
            {
                _hudLayoutManager?.Disable();
            }
            // Both files are written, so the change reaches the current save's file and every
            // other save.
            SaveToggles();
            SaveHudGlobal();
        }

        /// <summary>
        /// Same pattern as ToggleDraggableHud for the lock flag; Lock and Unlock are skipped before
        /// Initialize creates the layout manager.
        /// </summary>
        public void ToggleHudDragLock(bool locked)
        {
            HudDragLocked = locked;
            if (locked)
            {
                _hudLayoutManager?.Lock();
            }
            else
            {
                _hudLayoutManager?.Unlock();
            }
            SaveToggles();
            SaveHudGlobal();
        }

        /// <summary>
        /// These forward to the layout manager and return 0, false or nothing before Initialize
        /// creates it.
        /// </summary>
        public void ResetHudPositions() { _hudLayoutManager?.ResetAllPositions(); }
        public void SetElementScale(string key, int percent) { _hudLayoutManager?.SetElementScale(key, percent); }
        public int GetElementScale(string key) { return _hudLayoutManager?.GetElementScale(key) ?? 0; }
        public void ResetAllScales() { _hudLayoutManager?.ResetAllScales(); }
        public void SetElementHidden(string key, bool hidden) { _hudLayoutManager?.SetElementHidden(key, hidden); }
        public bool IsElementHidden(string key) { return _hudLayoutManager?.IsElementHidden(key) ?? false; }
        public void ResetAllVisibility() { _hudLayoutManager?.ResetAllVisibility(); }
        public bool HudElementsDiscovered => _hudLayoutManager?.ElementsDiscovered ?? false;
        public bool IsElementGameHidden(string key) => _hudLayoutManager?.IsElementGameHidden(key) ?? false;

        /// <summary>True while a HUD element is a registered external element.</summary>
        public bool IsExternalHudElement(string key)
            => _hudLayoutManager?.IsExternalHudElement(key) ?? false;

        /// <summary>All discovered HUD elements (key, label) pairs.</summary>
        public IReadOnlyList<(string key, string label)> GetDiscoveredHudElements()
        {
            // Before Initialize, an empty list is returned instead of null, so callers can iterate
            // it either way.
            if (_hudLayoutManager == null) return new List<(string, string)>();
            return _hudLayoutManager.DiscoveredElements;
        }

        /// <summary>
        /// Flips the switch, saves it, and asks the window, if it exists, to sync its toggle
        /// control.
        /// </summary>
        public void ToggleDesignationsVisual()
        {
            DesignationsVisualEnabled = !DesignationsVisualEnabled;
            SaveToggles();
            _window?.SyncDesignationsVisualToggle();
        }

        /// <summary>
        /// Needs the window created in Initialize. Passing the tab name toggles this tab, while
        /// ToggleOverlord passes null.
        /// </summary>
        public void ToggleWindow()
        {
            if (_window == null) return;
            OverlordHub.Toggle("Tweaks++", _hudController);
        }

        /// <summary>
        /// Toggles whatever Overlord window is active, not just Tweaks++.
        /// </summary>
        public void ToggleOverlord()
        {
            // Also guarded by the window, even though the call does not name this tab.
            if (_window == null) return;
            OverlordHub.Toggle(null, _hudController);
        }

        // ========================================================
        // Upgrade manager window
        // ========================================================

        private WorldMapManager _worldMapManager;
        /// <summary>
        /// Stashed by SetProductsManager and passed to the upgrade window when it is first created;
        /// it may still be null then.
        /// </summary>
        private IProductsManager _productsManager;
        private UpgradeManagerWindow _upgradeWindow;
        /// <summary>
        /// Tracks whether the upgrade window is open; it is cleared by OnCloseStart, OnEscape and
        /// ToggleUpgradeManager.
        /// </summary>
        private bool _upgradeWindowOpen;

        /// <summary>
        /// Stashes the WorldMapManager reference for use by the upgrade manager window.
        /// </summary>
        public void SetWorldMapManager(WorldMapManager wmm) => _worldMapManager = wmm;

        /// <summary>
        /// Stashes the IProductsManager reference for use by the upgrade manager window.
        /// </summary>
        public void SetProductsManager(IProductsManager pm) => _productsManager = pm;

        /// <summary>Shadows on or off, their quality and the custom distance, from the settings.</summary>
        public void ApplyShadowSettings()
        {
            // Unlike Initialize, this also switches shadows back on with ShadowQuality.All. The
            // custom distance is reset only when the custom switch is off, so with shadows
            // disabled and custom on, the temporary distance is left as it was.
            if (DisableShadowsEnabled) QualitySettings.shadows = ShadowQuality.Disable;
            else QualitySettings.shadows = ShadowQuality.All;
            ApplyShadowQuality();
            if (CustomShadowsEnabled && !DisableShadowsEnabled) ApplyCustomShadows();
            else if (!CustomShadowsEnabled) ResetShadows();
        }

        /// <summary>
        /// Hands the game's primary shipyard to the preload manager once there is one (or a new one
        /// after a load), then reconciles so held cargo and deliveries resume.
        /// </summary>
        public void CapturePrimaryShipyard()
        {
            // Captures each primary shipyard that differs from the one already held, then
            // reconciles it, so repeated calls do nothing until a different primary appears.
            foreach (var sy in _entitiesManager.GetAllEntitiesOfType<Mafi.Core.Buildings.Shipyard.Shipyard>())
            {
                if (!sy.IsPrimary() || sy == ShipyardPreloadManager.PrimaryShipyard) continue;
                ShipyardPreloadManager.CapturePrimaryShipyard(sy);
                ShipyardPreloadManager.Reconcile(sy);
            }
        }

        /// <summary>Lazily constructs the window on first open. Idempotent — re-opens reuse the same instance.
        /// No-op if the WorldMapManager hasn't been stashed yet.</summary>
        private void EnsureUpgradeWindowCreated()
        {
            // Creation waits until SetWorldMapManager has run; until then the callers return
            // without opening anything.
            if (_upgradeWindow != null) return;
            if (_worldMapManager == null) return;
            _upgradeWindow = new UpgradeManagerWindow(_worldMapManager, _inputScheduler, _productsManager);
            _upgradeWindow.EnablePinning();
            // Closing by any path clears the open flag and releases the escape handler if it is
            // held.
            _upgradeWindow.OnCloseStart += _ =>
            {
                _upgradeWindowOpen = false;
                if (_escRegistered) { _escapeManager.ClearRootEscapeHandler(this); _escRegistered = false; }
            };
        }

        /// <summary>
        /// Toggles the Upgrade Manager child window.
        /// </summary>
        public void ToggleUpgradeManager()
        {
            // The open state lives in _upgradeWindowOpen. Opening adds the escape handler, and a
            // second call closes the window through Close, whose OnCloseStart releases the
            // handler.
            EnsureUpgradeWindowCreated();
            if (_upgradeWindow == null) return;
            // Closing returns early, so the window is not reopened in the same call.
            if (_upgradeWindowOpen)
            {
                _upgradeWindow.Close();
                _upgradeWindowOpen = false;
                return;
            }
            // Dragging is attached on each open, after Open places the window under the UI root.
            _upgradeWindow.Open(_uiRoot);
            WindowHelper.MakeDraggable(_upgradeWindow);
            _upgradeWindowOpen = true;
            _escapeManager.AddRootEscapeHandler(this);
            _escRegistered = true;
        }

        /// <summary>
        /// Opens the window if it is closed, adding dragging and the escape handler, and then
        /// switches to the preload tab either way.
        /// </summary>
        public void OpenUpgradeManagerPreloadTab()
        {
            EnsureUpgradeWindowCreated();
            if (_upgradeWindow == null) return;
            // An already open window is not reopened, so the handler is not added twice.
            if (!_upgradeWindowOpen)
            {
                _upgradeWindow.Open(_uiRoot);
                WindowHelper.MakeDraggable(_upgradeWindow);
                _upgradeWindowOpen = true;
                _escapeManager.AddRootEscapeHandler(this);
                _escRegistered = true;
            }
            _upgradeWindow.SwitchToPreloadTab();
        }

        /// <summary>
        /// Clears the handler first in every case. A pinned open window consumes escape without
        /// closing and re-registers later; an open unpinned window is closed and escape is
        /// consumed; otherwise it returns false.
        /// </summary>
        public bool OnEscape()
        {
            // Clearing first keeps _escRegistered in step with the manager before either branch
            // below decides what to do.
            if (_escRegistered)
            {
                _escapeManager.ClearRootEscapeHandler(this);
                _escRegistered = false;
            }
            // Only pinned windows take this branch, and they stay open.
            if (_upgradeWindowOpen && _upgradeWindow != null && _upgradeWindow.IsPinned)
            {
                // A pinned upgrade window stays open; re-register the handler
                // on the next scheduled UI update.
                _upgradeWindow.Schedule.Execute(() =>
                {
                    if (!_escRegistered && _upgradeWindowOpen)
                    {
                        _escapeManager.AddRootEscapeHandler(this);
                        _escRegistered = true;
                    }
                });
                // Returning true consumes the escape press without closing the pinned window.
                return true;
            }
            // An unpinned open window is closed and the press is consumed.
            if (_upgradeWindowOpen)
            {
                _upgradeWindow?.Close();
                _upgradeWindowOpen = false;
                return true;
            }
            // Nothing was open, so escape is not consumed here.
            return false;
        }

        /// <summary>
        /// Writes the same payload as SaveToggles to the profile file, plus the HUD layout snapshot
        /// when the layout manager exists. Unlike SaveToggles, errors are reported through
        /// _lastStatus instead of being swallowed.
        /// </summary>
        public void SaveProfile()
        {
            try
            {
                var dir = Path.GetDirectoryName(ProfileFile);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ProfileFile, BuildTogglePayload());
                // Before Initialize there is no layout manager, and the profile is saved without a
                // layout file.
                if (_hudLayoutManager != null)
                    File.WriteAllText(ProfileLayoutFile, _hudLayoutManager.ExportLayoutSnapshot());
                _lastStatus = ModTranslation.Get("Tweaks++ profile saved.");
            }
            catch (Exception ex) { _lastStatus = "Error saving profile: " + ex.Message; }
        }

        /// <summary>
        /// Parses the profile into the static fields and writes them to the current save's file. It
        /// then re-applies the camera, zoom, shadow, storage, fog, sound, particle, HUD and
        /// pinned-product settings in order.
        /// </summary>
        public void LoadProfile()
        {
            try
            {
                // A missing profile leaves every setting untouched and only updates the status and
                // the window.
                if (!File.Exists(ProfileFile)) { _lastStatus = ModTranslation.Get("No saved Tweaks++ profile found."); _window?.RebuildTabs(); return; }
                var lines = File.ReadAllLines(ProfileFile);
                ParseTogglePayload(lines);
                // Saving right after parsing makes the current save keep the profile's values on
                // its next load.
                SaveToggles();
                ApplyCameraSettings();
                TweaksPPPatches.ApplyZoomValues();
                ApplyShadowSettings();
                ApplyStorageThroughput();
                ApplyFogSettings();
                ApplySoundMultipliers();
                TweaksPPParticles.ApplySmokeNow(!DisableBuildingSmokeEnabled);
                TweaksPPParticles.ApplyDustNow(!DisableVehicleDustEnabled);
                // Calling the toggle methods with the current values re-applies the enable and
                // lock state, and also writes both settings files again.
                ToggleDraggableHud(DraggableHudEnabled);
                ToggleHudDragLock(HudDragLocked);
                _hudLayoutManager?.RefreshNotificationBackground();
                // The layout snapshot is imported after drag state is restored; it is skipped when
                // the file is missing or the layout manager does not exist.
                if (File.Exists(ProfileLayoutFile))
                    _hudLayoutManager?.ImportLayoutSnapshot(File.ReadAllText(ProfileLayoutFile));
                // The pinned-products patch is re-applied last, after the HUD state is settled.
                PinnedProductsPatch.ApplyNow();
                _lastStatus = ModTranslation.Get("Tweaks++ profile loaded. Some settings (bridges, recipe display, etc.) apply after a save reload.");
            }
            catch (Exception ex) { _lastStatus = "Error loading profile: " + ex.Message; }
            // Runs after both success and failure, so the window shows the new values or the error
            // status.
            _window?.RebuildTabs();
        }
    }
}
