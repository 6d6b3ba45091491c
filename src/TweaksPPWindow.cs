/*
 * Each inner tab is a Column that the builder at the same index in _builders fills, in TAB_NAMES
 * order. Most setting controls are bound by name to public static fields of TweaksPPManager
 * through reflection. Every edit goes through Changed, which runs the setting's apply action and
 * then saves. Numeric and named-option rows share one stepper that re-reads the field, clamps the
 * value and rounds it. The HUD and vehicle pages are rebuilt when their tab activates. A 2 s
 * schedule refreshes the vehicle task list, but only while that tab is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mafi;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using Button = Mafi.Unity.UiToolkit.Library.Button;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using TextField = Mafi.Unity.UiToolkit.Library.TextField;
using M = TweaksPP.TweaksPPManager;

namespace TweaksPP
{
    /// <summary>
    /// The Tweaks++ tab of the shared Overlord window. Inner tabs hold a control for every setting
    /// that some code reads; a change sets the TweaksPPManager field, re-applies what the setting
    /// drives (as LoadProfile does) and saves toggles.txt. Further pages: the HUD element list,
    /// the vehicle fleet tools and the build defaults. Each page is a column that RebuildTabs
    /// clears and fills again from the current settings.
    /// </summary>
    public class TweaksPPWindow : UiComponent
    {
        /// <summary>
        /// The pages and their builders are parallel to TAB_NAMES: builder i fills page i.
        /// </summary>
        private readonly TweaksPPManager _manager;
        private readonly Label _status;
        private readonly TabContainer _tabs;
        private readonly Column[] _pages;
        private readonly Action<Column>[] _builders;

        /// <summary>
        /// These point at controls from the most recent build of their page; each rebuild replaces
        /// them.
        /// </summary>
        private Toggle _designationsToggle;
        private Toggle _stuckTruckToggle;
        private Toggle _stackerToggle;
        /// <summary>
        /// Holds -1 until BuildHud first runs; after that it is the element count that page was
        /// built with.
        /// </summary>
        private int _hudBuiltCount = -1;

        /// <summary>
        /// Created once and re-added on every vehicles-page rebuild, so the typed amount survives
        /// rebuilds.
        /// </summary>
        private readonly TextField _amount;
        /// <summary>
        /// Stays null until the vehicles page is first built; RefreshVehicleTasks returns early
        /// until then.
        /// </summary>
        private Column _vehicleTasks;
        private Label _replaceLabel;
        /// <summary>
        /// The picked source and target persist across rebuilds; replacement starts only when both
        /// are set.
        /// </summary>
        private DrivingEntityProto _replaceSource;
        private DrivingEntityProto _replaceTarget;

        /// <summary>
        /// Order must match _builders and the indexes below: index 2 is the HUD page and index 4 is
        /// vehicles and logistics.
        /// </summary>
        private static readonly string[] TAB_NAMES =
            { "Camera & Graphics", "Tools", "HUD", "Pinned Products", "Vehicles & Logistics", "Build Defaults", "World & Labels" };
        private const int HUD_TAB = 2;
        private const int VEHICLES_TAB = 4;

        /// <summary>
        /// Used with first = 1, so value 1 shows the first name and value 2 the second.
        /// </summary>
        private static readonly string[] SHADOW_QUALITY = { "High, 2 cascades", "High, 4 cascades" };
        private static readonly string[] BLUEPRINT_COLORS = { "Game default", "Yellow", "Orange", "Red", "Pink", "Violet", "Green", "Lime", "White" };
        private static readonly string[] LINE_COLORS = { "Cyan", "Yellow", "Red", "Green", "White", "Orange", "Purple" };
        /// <summary>
        /// Positions 1 to 4 map onto four separate sort flags; position 0 clears them all.
        /// </summary>
        private static readonly string[] SORT_MODES = { "Off", "Quantity, high to low", "Quantity, low to high", "Fill, high to low", "Fill, low to high" };
        /// <summary>
        /// Indexed by rule number in BuildDefaults, one name per rule.
        /// </summary>
        private static readonly string[] RULE_NAMES = { "Unit storages", "Loose storages", "Fluid storages", "Warehouses" };

        private static readonly ColorRgba COLOR_GRAY = new ColorRgba(150, 150, 150, 255);
        private static readonly ColorRgba COLOR_GREEN = new ColorRgba(80, 220, 80, 255);
        private const float LABEL_WIDTH = 380f;

        public TweaksPPWindow(TweaksPPManager manager)
        {
            _manager = manager;
            // Same order as TAB_NAMES.
            _builders = new Action<Column>[] { BuildGraphics, BuildTools, BuildHud, BuildPinned, BuildVehicles, BuildDefaults, BuildWorld };

            var header = new Row(new Px(8f));
            header.AlignItemsCenter();
            // The header row sits outside the tabs, so page rebuilds leave it alone.
            header.Add(Btn("Upgrade Manager", () => _manager.ToggleUpgradeManager()).Width(new Px(200f)));
            _status = new Label(Loc("")).Color(COLOR_GRAY);
            header.Add(_status);
            Add(header);

            _amount = new TextField();
            // Default order/scrap amount is 1, which is also what Amount falls back to.
            _amount.Text("1");
            _amount.MaxWidth(new Px(100f));

            _tabs = new TabContainer();
            _pages = new Column[TAB_NAMES.Length];
            for (int i = 0; i < _pages.Length; i++)
            {
                _pages[i] = new Column(new Px(4f));
                _pages[i].AlignItemsStretch();
                TabCompat.AddTab(_tabs, Loc(TAB_NAMES[i]), _pages[i]);
            }
            // Fires when an inner tab becomes active and rebuilds only the HUD and vehicle pages.
            _tabs.OnTabActivate(OnInnerTabActivated);
            _tabs.RootElement.style.flexGrow = 1f;
            Add(_tabs);

            // Every page is built once here. The 2000 ms schedule calls RefreshVehicleTasks, which
            // does nothing unless the vehicles tab is active.
            RebuildTabs();
            RootElement.schedule.Execute(RefreshVehicleTasks).Every(2000L);
        }

        /// <summary>Fills every page again from the current settings and shows the last status.</summary>
        public void RebuildTabs()
        {
            for (int i = 0; i < _pages.Length; i++)
            {
                RebuildPage(i);
            }
            // A null status shows as empty text.
            _status.Value(LocDyn(_manager.LastStatus ?? ""));
        }

        public void SyncDesignationsVisualToggle()
        {
            // Updates the toggle to match the setting after it changed elsewhere, without
            // rebuilding the page.
            _designationsToggle?.Value(M.DesignationsVisualEnabled);
        }

        /// <summary>
        /// Called when the tab is shown and every 2 s. A Parking HQ takes over stuck trucks, so the
        /// stuck-truck dump stands aside and its control is disabled. The stacker toggle, which the
        /// stacker window also changes, and the status line show the current values. The HUD page is
        /// built again when the list of discovered HUD elements changed, as they are found after this window.
        /// </summary>
        public void RefreshStuckTruckDumpToggle()
        {
            try
            {
                // The control is disabled while a Parking HQ exists, whatever the stored setting
                // is.
                _stuckTruckToggle?.RootElement.SetEnabled(!StuckTruckDumpPatch.ParkingHqPresent);
                _stackerToggle?.Value(M.StackerDesignationsEnabled);
                _status.Value(LocDyn(_manager.LastStatus ?? ""));
                // Only the count is compared, so a change that keeps the count the same does not
                // trigger a rebuild.
                if (_manager.GetDiscoveredHudElements().Count != _hudBuiltCount)
                {
                    RebuildPage(HUD_TAB);
                }
            }
            catch (Exception) { }
        }

        private void RebuildPage(int index)
        {
            // The page is cleared first; if its builder throws, the page keeps the rows added
            // before the exception.
            _pages[index].Clear();
            try { _builders[index](_pages[index]); }
            catch (Exception) { }
        }

        private void OnInnerTabActivated()
        {
            // A null index matches neither tab, so nothing is rebuilt.
            int? index = _tabs.ActiveTabIndex;
            if (index == HUD_TAB || index == VEHICLES_TAB)
            {
                RebuildPage(index.Value);
            }
        }

        // ---- pages ----

        private void BuildGraphics(Column c)
        {
            Header(c, "Camera");
            // A null apply action means only the field and the saved file change; other code reads
            // the field when it needs it.
            AddToggle(c, "Free camera: lower ground clearance", nameof(M.FreeCameraEnabled), null);
            AddToggle(c, "Camera can go below the ground", nameof(M.GroundClippingEnabled), null);
            AddToggle(c, "Unlimited zoom", nameof(M.UnlimitedZoomEnabled), ApplyCamera);
            Header(c, "Shadows");
            AddToggle(c, "Disable shadows", nameof(M.DisableShadowsEnabled), _manager.ApplyShadowSettings);
            AddToggle(c, "Custom shadow distance", nameof(M.CustomShadowsEnabled), _manager.ApplyShadowSettings);
            // Range runs from 500 upward in steps of 250.
            AddNumber(c, "Shadow distance", nameof(M.ShadowDistance), 500f, float.MaxValue, 250f, _manager.ApplyShadowSettings);
            AddChoice(c, "Shadow quality", SHADOW_QUALITY, 1, () => M.ShadowQualityLevel, v => M.ShadowQualityLevel = v, _manager.ApplyShadowSettings);
            Header(c, "Weather and particles");
            AddToggle(c, "Disable fog", nameof(M.DisableFogEnabled), _manager.ApplyFogSettings);
            AddToggle(c, "Reduce fog", nameof(M.ReduceFogEnabled), _manager.ApplyFogSettings);
            AddToggle(c, "Disable clouds", nameof(M.DisableCloudsEnabled), _manager.ApplyFogSettings);
            AddToggle(c, "Disable rain", nameof(M.DisableRainEnabled), _manager.ApplyFogSettings);
            // The lambda passes the inverse of the setting: turning the toggle on calls
            // ApplySmokeNow(false).
            AddToggle(c, "Disable building smoke", nameof(M.DisableBuildingSmokeEnabled), () => TweaksPPParticles.ApplySmokeNow(!M.DisableBuildingSmokeEnabled));
            AddToggle(c, "Disable vehicle dust", nameof(M.DisableVehicleDustEnabled), () => TweaksPPParticles.ApplyDustNow(!M.DisableVehicleDustEnabled));
            Header(c, "Sound");
            // Sound distance multipliers have a floor of 1 and step by 0.5; train volume and train
            // distance stay within 1.
            AddNumber(c, "Vehicle sound distance", nameof(M.VehicleSoundMultiplier), 1f, float.MaxValue, 0.5f, M.ApplySoundMultipliers);
            AddNumber(c, "Machine sound distance", nameof(M.MachineSoundMultiplier), 1f, float.MaxValue, 0.5f, M.ApplySoundMultipliers);
            AddNumber(c, "Train volume", nameof(M.TrainSoundMultiplier), 0f, 1f, 0.1f, M.ApplySoundMultipliers);
            AddNumber(c, "Train sound distance", nameof(M.TrainRangeMultiplier), 0.1f, 1f, 0.1f, M.ApplySoundMultipliers);
        }

        private void BuildTools(Column c)
        {
            Header(c, "Tools");
            AddToggle(c, "Unlimited terrain designation area", nameof(M.UnlimitedDesignationsEnabled), null);
            AddToggle(c, "Unlimited demolish area", nameof(M.UnlimitedDemolishEnabled), null);
            AddToggle(c, "Unlimited upgrade area", nameof(M.UnlimitedUpgradeEnabled), null);
            AddToggle(c, "Unlimited forestry and tower area", nameof(M.UnlimitedForestryEnabled), null);
            AddToggle(c, "Quick remove after a demolish drag", nameof(M.QuickRemoveDragEnabled), null);
            // The reference is kept so SyncDesignationsVisualToggle can update it.
            _designationsToggle = AddToggle(c, "Show terrain designations (Ctrl+Shift+D)", nameof(M.DesignationsVisualEnabled), null);
            _stackerToggle = AddToggle(c, "Designations around the stacker selected in the stacker window", nameof(M.StackerDesignationsEnabled), null);
            AddChoice(c, "Colour of paused blueprints", BLUEPRINT_COLORS, 0, () => M.PlanningBuildingColorIndex, v => M.PlanningBuildingColorIndex = v, null);
        }

        private void BuildHud(Column c)
        {
            Header(c, "HUD");
            // The handlers receive the field's new value, which was written just before.
            AddToggle(c, "Draggable HUD (hold the modifier key and drag a panel)", nameof(M.DraggableHudEnabled), () => _manager.ToggleDraggableHud(M.DraggableHudEnabled));
            AddToggle(c, "Lock HUD positions", nameof(M.HudDragLocked), () => _manager.ToggleHudDragLock(M.HudDragLocked));
            AddToggle(c, "Background plate behind the notifications", nameof(M.HudBackgroundsEnabled), () => _manager.HudLayout?.RefreshNotificationBackground());
            AddToggle(c, "Show the HUD over full-screen windows", nameof(M.ShowHudOnFullscreenViewsEnabled), null);
            var buttons = new Row(new Px(8f));
            buttons.Add(Btn("Reset positions", _manager.ResetHudPositions));
            // Rebuilds the page so the steppers show the reset values.
            buttons.Add(Btn("Reset scales", () => { _manager.ResetAllScales(); RebuildPage(HUD_TAB); }));
            buttons.Add(Btn("Show all", () => { _manager.ResetAllVisibility(); RebuildPage(HUD_TAB); }));
            c.Add(buttons);

            Header(c, "HUD elements: scale and hide");
            IReadOnlyList<(string key, string label)> elements = _manager.GetDiscoveredHudElements();
            // Recorded for the comparison in RefreshStuckTruckDumpToggle.
            _hudBuiltCount = elements.Count;
            if (elements.Count == 0)
            {
                c.Add(new Label(Loc("The HUD elements are listed once the game's HUD is up.")).Color(COLOR_GRAY));
            }
            foreach (var (key, label) in elements)
            {
                // Scale runs from -50 to 100 in steps of 5 and is shown with its sign. For
                // example, 10 shows as "+10 %", 0 as "0 %" and -5 as "-5 %".
                Row row = Stepper(c, label, () => _manager.GetElementScale(key), v => _manager.SetElementScale(key, (int)v),
                    -50f, 100f, 5f, v => (v > 0 ? "+" : "") + v + " %");
                // The hide toggle goes into the same row as the stepper.
                ToggleRow(row, "Hide", _manager.IsElementHidden(key), v => _manager.SetElementHidden(key, v));
            }

            HudLayoutManager layout = _manager.HudLayout;
            // Without a layout manager, the notification-tab section is left out.
            if (layout == null) return;
            Header(c, "Notification tabs");
            foreach (var (key, label) in layout.GetNotifTabEntries())
            {
                // Height runs 200–1400 px and width 300–1000 px, both in steps of 20.
                Stepper(c, ModTranslation.GetFmt("{0}: height", ModTranslation.Get(label)), () => layout.GetNotifTabHeight(key),
                    v => layout.SetNotifTabHeight(key, (int)v), 200f, 1400f, 20f, v => v + " px");
                Stepper(c, ModTranslation.GetFmt("{0}: width", ModTranslation.Get(label)), () => layout.GetNotifTabWidth(key),
                    v => layout.SetNotifTabWidth(key, (int)v), 300f, 1000f, 20f, v => v + " px");
            }
        }

        private void BuildPinned(Column c)
        {
            Header(c, "Pinned products");
            AddToggle(c, "All rows in one column", nameof(M.PinnedSingleColumnEnabled), PinnedProductsPatch.ApplyNow);
            AddToggle(c, "Limit the rows per column", nameof(M.PinnedTwentyPerColumnEnabled), PinnedProductsPatch.ApplyNow);
            AddNumber(c, "Rows per column", nameof(M.PinnedPerColumnLimit), 10f, 35f, 1f, PinnedProductsPatch.ApplyNow);
            AddToggle(c, "Colour the bars by fill", nameof(M.PinnedBarColorsEnabled), null);
            AddToggle(c, "Compact rows", nameof(M.PinnedCompactEnabled), null);
            AddToggle(c, "Show only products that run low", nameof(M.PinnedShowLowOnlyEnabled), null);
            AddNumber(c, "Most low products shown", nameof(M.PinnedLowOnlyLimit), 10f, 35f, 1f, null);
            // The getter returns the first flag that is set, checked in order 1 to 4; when none is
            // set, it returns 0.
            AddChoice(c, "Sort the rows", SORT_MODES, 0,
                () => M.PinnedSortedEnabled ? 1 : M.PinnedSortedLowHighEnabled ? 2 : M.PinnedSortedByStorageEnabled ? 3 : M.PinnedSortedByStorageLowHighEnabled ? 4 : 0,
                v =>
                {
                    // Sets exactly one flag, or none for 0. For example, v = 3 leaves only
                    // PinnedSortedByStorageEnabled true.
                    M.PinnedSortedEnabled = v == 1;
                    M.PinnedSortedLowHighEnabled = v == 2;
                    M.PinnedSortedByStorageEnabled = v == 3;
                    M.PinnedSortedByStorageLowHighEnabled = v == 4;
                }, null);
        }

        private void BuildVehicles(Column c)
        {
            Header(c, "Logistics");
            AddToggle(c, "Faster storages, sorters, grates, zippers and lifts", nameof(M.DoubleStorageThroughputEnabled), _manager.ApplyStorageThroughput);
            AddToggle(c, "Recover vehicles that are stuck", nameof(M.AutoRecoverStuckEnabled), null);
            _stuckTruckToggle = AddToggle(c, "Stuck trucks dump their cargo at the shipyard (off while a Parking HQ exists)", nameof(M.StuckTruckDumpEnabled), null);
            // Called right after the toggle is created, so its enabled state reflects the Parking
            // HQ at once.
            RefreshStuckTruckDumpToggle();
            AddToggle(c, "Loaded mine trucks wait at an ore sorting plant", nameof(M.PrePositionMineTrucks), null);
            AddToggle(c, "... except trucks carrying a single product", nameof(M.PrePositionMineTrucksSkipPureLoads), null);

            Header(c, "Vehicle fleet");
            var amountRow = new Row(new Px(6f));
            amountRow.AlignItemsCenter();
            amountRow.Add(new Label(Loc("Amount to scrap, order or replace:")).Width(new Px(LABEL_WIDTH)));
            amountRow.Add(_amount);
            c.Add(amountRow);
            // One row per vehicle group, with its total, assigned and unassigned counts.
            foreach (var group in _manager.GetVehicleGroups())
            {
                DrivingEntityProto proto = group.Proto;
                Row row = ItemRow(c, ModTranslation.GetFmt("{0}: {1} ({2} assigned, {3} unassigned)", proto.Strings.Name.TranslatedString,
                    group.Count, _manager.GetFilteredVehicleCount(proto, true), _manager.GetFilteredVehicleCount(proto, false)));
                // The scrap buttons rebuild the page afterwards so the counts update.
                row.Add(Btn("Scrap assigned", () => { _manager.ScrapVehiclesOfType(proto, Amount(), true); RebuildPage(VEHICLES_TAB); }));
                row.Add(Btn("Scrap unassigned", () => { _manager.ScrapVehiclesOfType(proto, Amount(), false); RebuildPage(VEHICLES_TAB); }));
                // Only records the source and updates the replacement label; the page is not
                // rebuilt.
                row.Add(Btn("Replace these", () => { _replaceSource = proto; ShowReplacement(); }));
            }

            Header(c, "Order new vehicles");
            foreach (DrivingEntityProto proto in _manager.GetOrderableVehicleProtos())
            {
                Row row = ItemRow(c, proto.Strings.Name.TranslatedString);
                row.Add(Btn("Order", () => { _manager.OrderNewVehiclesOfType(proto, Amount()); RebuildPage(VEHICLES_TAB); }));
                row.Add(Btn("Replace with this", () => { _replaceTarget = proto; ShowReplacement(); }));
            }

            Header(c, "Replacement");
            _replaceLabel = new Label(Loc(""));
            c.Add(_replaceLabel);
            // Shows the current pick on a fresh label, since earlier labels were cleared with the
            // page.
            ShowReplacement();
            var replaceRow = new Row(new Px(6f));
            replaceRow.AlignItemsCenter();
            replaceRow.Add(Btn("Start replacement", () =>
            {
                // The click is ignored unless both a source and a target have been picked.
                if (_replaceSource != null && _replaceTarget != null) { _manager.StartReplacementTask(_replaceSource, _replaceTarget, Amount()); }
            }));
            c.Add(replaceRow);

            Header(c, "Tasks");
            _vehicleTasks = new Column(new Px(2f));
            _vehicleTasks.AlignItemsStretch();
            c.Add(_vehicleTasks);
            // Fills the task list for the first time; later updates come from the schedule and the
            // buttons.
            RefreshVehicleTasks();
        }

        private void BuildDefaults(Column c)
        {
            Header(c, "New storages");
            for (int i = 0; i < BuildDefaultsManager.RULE_COUNT; i++)
            {
                // The index is copied so that each lambda captures its own rule number rather than
                // the shared loop variable.
                int index = i;
                BuildDefaultsManager.StorageRule rule = BuildDefaultsManager.Rule(i);
                Row row = ItemRow(c, RULE_NAMES[i]);
                // SetRule takes all three flags, so each toggle passes its new value along with
                // the other two read from the rule.
                ToggleRow(row, "Use this rule", rule.Enabled, v => BuildDefaultsManager.SetRule(index, v, rule.BlockImport, rule.BlockExport));
                ToggleRow(row, "Block import", rule.BlockImport, v => BuildDefaultsManager.SetRule(index, rule.Enabled, v, rule.BlockExport));
                ToggleRow(row, "Block export", rule.BlockExport, v => BuildDefaultsManager.SetRule(index, rule.Enabled, rule.BlockImport, v));
            }

            Header(c, "New mine towers");
            c.Add(new Label(Loc("The products picked here replace a new tower's dump and notify products; with none picked the game's own stay.")).Color(COLOR_GRAY));
            // Membership in the dump and notify lists is matched by product id string.
            foreach (var product in BuildDefaultsManager.DumpableOptions())
            {
                Row row = ItemRow(c, product.Strings.Name.TranslatedString);
                ToggleRow(row, "Dump", BuildDefaultsManager.DumpIds.Contains(product.Id.Value), v =>
                {
                    if (v) { BuildDefaultsManager.AddDumpProduct(product); }
                    else { BuildDefaultsManager.RemoveDumpProduct(product); }
                });
                ToggleRow(row, "Notify", BuildDefaultsManager.NotifyIds.Contains(product.Id.Value), v =>
                {
                    if (v) { BuildDefaultsManager.AddNotifyProduct(product); }
                    else { BuildDefaultsManager.RemoveNotifyProduct(product); }
                });
            }
        }

        private void BuildWorld(Column c)
        {
            Header(c, "World map and ships");
            AddToggle(c, "Battle score on the world map ship panel", nameof(M.BattleScoreOnMapEnabled), null);
            AddToggle(c, "Automatic ship delivery", nameof(M.AutoShipDeliveryEnabled), null);
            Header(c, "Farms");
            AddToggle(c, "Always show the full-buffer bell row in the farm window", nameof(M.ShowFarmFullBufferToggleAlways), null);
            AddToggle(c, "Silence farm inventory full alerts", nameof(M.SilenceFarmInventoryFullAlerts), null);
            AddToggle(c, "Silence farm crop alerts", nameof(M.SilenceFarmCropAlerts), null);
            Header(c, "Mining tower labels");
            AddToggle(c, "Mining tower labels", nameof(M.MiningTowerLabelsEnabled), null);
            AddNumber(c, "Label scale", nameof(M.MiningTowerLabelsScale), 0.1f, 5f, 0.1f, null);
            AddNumber(c, "Label height over the tower", nameof(M.MiningTowerLabelsTowerHeight), -30f, 100f, 1f, null);
            AddNumber(c, "Label height over the area", nameof(M.MiningTowerLabelsAreaHeight), -30f, 100f, 1f, null);
            AddNumber(c, "Area line width", nameof(M.MiningTowerLabelsLineWidth), 0.1f, 5f, 0.1f, null);
            AddChoice(c, "Area line colour", LINE_COLORS, 0, () => M.MiningTowerLabelsLineColorIndex, v => M.MiningTowerLabelsLineColorIndex = v, null);
            AddNumber(c, "Zoom damping", nameof(M.MiningTowerLabelsZoomDamping), 0f, 1f, 0.05f, null);
            AddNumber(c, "Zoom damping starts at", nameof(M.MiningTowerLabelsZoomStart), 0f, 1000f, 25f, null);
            AddToggle(c, "Keep the game's own label panels (no picture)", nameof(M.MiningTowerLabelsFireSalesman), null);
            Header(c, "Resource depth labels");
            AddToggle(c, "Depth labels over deposits", nameof(M.ResourceDepthLabelsEnabled), null);
            AddNumber(c, "Label scale", nameof(M.ResourceDepthLabelsScale), 0.1f, 5f, 0.1f, null);
            AddNumber(c, "Background opacity", nameof(M.ResourceDepthLabelsBgAlpha), 0f, 1f, 0.05f, null);
            AddNumber(c, "Label height", nameof(M.ResourceDepthLabelsHeight), -60f, 20f, 1f, null);
            // Settings in this section take effect only after a save reload; steam and exhaust are
            // applied in the mod's Initialize.
            Header(c, "Applied after a save reload");
            AddToggle(c, "Swap the recipe display", nameof(M.RecipeDisplaySwapEnabled), null);
            AddToggle(c, "Steam can be stored", nameof(M.AllowSteamEnabled), null);
            AddToggle(c, "Exhaust can be stored", nameof(M.AllowExhaustEnabled), null);
        }

        // ---- what LoadProfile re-applies ----

        private void ApplyCamera()
        {
            // Same camera re-apply that LoadProfile performs: camera settings first, then the zoom
            // values.
            _manager.ApplyCameraSettings();
            TweaksPPPatches.ApplyZoomValues();
        }

        // ---- vehicles ----

        private int Amount()
        {
            // Blank, non-numeric, zero or negative input all give 1. For example, "  5 " gives 5
            // and "0" gives 1.
            return int.TryParse(_amount.GetText().Trim(), out int n) && n > 0 ? n : 1;
        }

        private void ShowReplacement()
        {
            // A missing pick shows as "?".
            _replaceLabel?.Value(LocDyn(ModTranslation.GetFmt("Replace {0} with {1}",
                _replaceSource?.Strings.Name.TranslatedString ?? "?", _replaceTarget?.Strings.Name.TranslatedString ?? "?")));
        }

        private string ProtoName(ProtoId id)
        {
            // Linear search by id; if nothing matches, the raw id string is shown.
            DrivingEntityProto proto = _manager.ProtosDb.All<DrivingEntityProto>().FirstOrDefault(p => p.Id == id);
            return proto != null ? proto.Strings.Name.TranslatedString : id.Value;
        }

        /// <summary>Every 2 s while the vehicles page shows, and after its buttons.</summary>
        private void RefreshVehicleTasks()
        {
            // Skips the work while another tab is showing or before the vehicles page exists.
            if (_vehicleTasks == null || _tabs.ActiveTabIndex != VEHICLES_TAB) return;
            try
            {
                // Task states are updated before they are listed.
                _manager.UpdateScrapTasks();
                _manager.UpdateOrderTasks();
                _vehicleTasks.Clear();
                foreach (TweaksPPManager.ScrapTask task in _manager.ScrapTasks)
                {
                    TaskRow(ModTranslation.GetFmt("Scrapping {0} x {1}", task.TotalRequested, task.Proto.Strings.Name.TranslatedString),
                        task.Completed, () => _manager.RemoveTask(task));
                }
                foreach (TweaksPPManager.OrderTask task in _manager.OrderTasks)
                {
                    TaskRow(ModTranslation.GetFmt("Ordered {0} x {1}", task.TotalOrdered, task.Proto.Strings.Name.TranslatedString),
                        task.Completed, () => _manager.RemoveOrderTask(task));
                }
                foreach (VehiclesReplacer.ReplacementTask t in _manager.VehiclesReplacer.Tasks)
                {
                    // The id is copied to a local so the cancel lambda captures it.
                    uint id = t.Id;
                    TaskRow(ModTranslation.GetFmt("Replacing {0} with {1}, limit {2}", ProtoName(t.SourceProtoId), ProtoName(t.TargetProtoId), t.Limit),
                        false, () => _manager.CancelReplacementTask(id));
                }
                // "(none)" appears only when all three task lists are empty.
                if (_manager.ScrapTasks.Count + _manager.OrderTasks.Count + _manager.VehiclesReplacer.Tasks.Count == 0)
                {
                    _vehicleTasks.Add(new Label(Loc("(none)")).Color(COLOR_GRAY));
                }
                // After clearing completed tasks, the list is redrawn at once.
                _vehicleTasks.Add(Btn("Clear completed", () => { _manager.ClearCompletedTasks(); RefreshVehicleTasks(); }).Width(new Px(200f)));
                _status.Value(LocDyn(_manager.LastStatus ?? ""));
            }
            catch (Exception) { }
        }

        private void TaskRow(string text, bool completed, Action cancel)
        {
            // Completed tasks get a translated "(done)" suffix.
            Row row = ItemRow(_vehicleTasks, completed ? text + "  " + ModTranslation.Get("(done)") : text);
            row.Add(Btn("Cancel", () => { cancel(); RefreshVehicleTasks(); }));
        }

        // ---- controls ----

        /// <summary>A toggle row for a bool setting of TweaksPPManager.</summary>
        private Toggle AddToggle(Column c, string text, string field, Action apply)
        {
            // Looks up a public static field by its name. A name that is not such a field makes f
            // null, and the page build stops at this row.
            FieldInfo f = typeof(M).GetField(field);
            // The initial state is read once, at build. Each change writes the field and then runs
            // Changed.
            return ToggleRow(c, text, (bool)f.GetValue(null)!, v => { f.SetValue(null, v); Changed(apply); });
        }

        /// <summary>A "- value +" row for a number setting, kept within [min, max].</summary>
        private void AddNumber(Column c, string text, string field, float min, float max, float step, Action apply)
        {
            // Handles both float and int fields: reads them through Convert.ToSingle and rounds
            // before storing into an int.
            FieldInfo f = typeof(M).GetField(field);
            Stepper(c, text, () => Convert.ToSingle(f.GetValue(null)), v =>
            {
                // For example, an int field at 10 stepped by 1 stores 11 as an int, not as a
                // float.
                f.SetValue(null, f.FieldType == typeof(int) ? (object)(int)Math.Round(v) : v);
                Changed(apply);
            }, min, max, step, v => v.ToString("0.##"));
        }

        /// <summary>A "- name +" row that steps through named options numbered from <paramref name="first"/>.</summary>
        private void AddChoice(Column c, string text, string[] names, int first, Func<int> get, Action<int> set, Action apply)
        {
            // Range is first to first + names.Length - 1. The shown index is clamped into the
            // names array; for example, with SHADOW_QUALITY and first = 1, value 2 shows names[1].
            Stepper(c, text, () => get(), v => { set((int)v); Changed(apply); }, first, first + names.Length - 1, 1f,
                v => ModTranslation.Get(names[Math.Max(0, Math.Min(names.Length - 1, (int)v - first))]));
        }

        private void Changed(Action apply)
        {
            // An apply failure is swallowed, and the settings are still saved.
            try { apply?.Invoke(); }
            catch (Exception) { }
            _manager.SaveToggles();
        }

        private Toggle ToggleRow(UiComponent parent, string text, bool value, Action<bool> onChange)
        {
            var row = new Row(new Px(6f));
            row.AlignItemsCenter();
            // The value is set before the change handler is attached.
            Toggle toggle = new Toggle(true);
            toggle.Value(value);
            toggle.OnValueChanged(onChange);
            row.Add(toggle);
            row.Add(new Label(Loc(text)));
            parent.Add(row);
            return toggle;
        }

        /// <summary>
        /// Each press re-reads the current value instead of a cached one, clamps it to [min, max]
        /// and rounds to 3 decimals to keep float steps clean. For example, 0.2 + 0.1 is stored as
        /// 0.3, and pressing "-" at 500 with min 500 stays at 500. The label is then re-read, so it
        /// shows what was actually stored.
        /// </summary>
        private Row Stepper(Column parent, string text, Func<float> get, Action<float> set, float min, float max, float step, Func<float, string> show)
        {
            var value = new Label(LocDyn(show(get())));
            Action<int> nudge = dir =>
            {
                try
                {
                    set((float)Math.Round(Math.Max(min, Math.Min(max, get() + dir * step)), 3));
                    value.Value(LocDyn(show(get())));
                }
                catch (Exception) { }
            };
            Row row = ItemRow(parent, text);
            // The minus and plus buttons sit on either side of a fixed-width value label.
            row.Add(Btn("-", () => nudge(-1)).Width(new Px(36f)));
            row.Add(value.Width(new Px(120f)));
            row.Add(Btn("+", () => nudge(1)).Width(new Px(36f)));
            return row;
        }

        private Row ItemRow(Column parent, string text)
        {
            var row = new Row(new Px(6f));
            row.AlignItemsCenter();
            row.Add(new Label(Loc(text)).Width(new Px(LABEL_WIDTH)));
            parent.Add(row);
            return row;
        }

        private static void Header(Column c, string text)
        {
            // Section headers are bold and green.
            c.Add(new Label(Loc(text)).FontBold().Color(COLOR_GREEN));
        }

        private static ButtonText Btn(string text, Action onClick)
        {
            return new ButtonText(Button.General, Loc(text), onClick);
        }

        private static LocStrFormatted Loc(string text)
        {
            // The text is translated first, then wrapped as an already-localized string.
            return LocDyn(ModTranslation.Get(text));
        }

        private static LocStrFormatted LocDyn(string text)
        {
            // The key is "TPW_" plus the hex hash of the text, so identical texts share a key.
            return LocalizationManager.CreateAlreadyLocalizedStr("TPW_" + text.GetHashCode().ToString("X"), text).AsFormatted;
        }
    }
}
