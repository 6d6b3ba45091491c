/*
 * Builds a four-tab window over the explored world map and the primary shipyard. The tabs hold
 * repair rows for villages, mines and wrecks, upgrade rows for repaired mines, reputation rows for
 * every village, and a panel that asks ShipyardPreloadManager to bring products to the shipyard.
 * The constructor creates all four scroll areas once, and SwitchTab only toggles which one is
 * displayed. RefreshAll rebuilds the three map lists from scratch and then calls RefreshPreload.
 * It runs every two seconds and after every button click. Buttons never change entities directly:
 * they schedule input commands through IInputScheduler and then redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi;
using Mafi.Base;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Buildings;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Economy;
using Mafi.Core.Entities;
using Mafi.Core.Input;
using Mafi.Core.Population;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using Mafi.Core.World;
using Mafi.Core.World.Entities;
using Mafi.Localization;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Button = Mafi.Unity.UiToolkit.Library.Button;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using TextField = Mafi.Unity.UiToolkit.Library.TextField;

namespace TweaksPP
{
    /// <summary>
    /// Upgrade Manager window: lists unrepaired world map entities, mine and rig upgrades,
    /// settlement reputation upgrades and lets you pre load products into the shipyard.
    /// </summary>
    public class UpgradeManagerWindow : Window
    {
        /// <summary>
        /// These hold the world map locations, the queue for repair, upgrade and cancel commands,
        /// and the product stock used to fill the preload picker.
        /// </summary>
        private readonly WorldMapManager _worldMapManager;
        private readonly IInputScheduler _inputScheduler;
        private readonly IProductsManager _productsManager;

        /// <summary>
        /// There is one container per tab. RefreshAll clears and refills the first three.
        /// _preloadContent is filled once by BuildPreloadPanel, and after that only its two list
        /// columns are refilled.
        /// </summary>
        private readonly Column _repairsContent;
        private readonly Column _upgradesContent;
        private readonly Column _settlementsContent;
        private readonly Column _preloadContent;
        /// <summary>
        /// SwitchTab gives exactly one of these wrappers display Flex and sets the other three to
        /// None.
        /// </summary>
        private readonly ScrollColumn _scrollRepairs;
        private readonly ScrollColumn _scrollUpgrades;
        private readonly ScrollColumn _scrollSettlements;
        private readonly ScrollColumn _scrollPreload;

        /// <summary>
        /// SwitchTab colors the button of the visible tab TAB_ACTIVE and the rest TAB_INACTIVE.
        /// </summary>
        private readonly ButtonText _tabRepairs;
        private readonly ButtonText _tabUpgrades;
        private readonly ButtonText _tabSettlements;
        private readonly ButtonText _tabPreload;

        /// <summary>
        /// The three map tabs share this column header. It is hidden on the preload tab, whose rows
        /// use a different layout.
        /// </summary>
        private readonly Row _headerRow;

        /// <summary>
        /// This is the visible tab index from 0 to 3, in the order Repairs, Mines &amp; Rigs,
        /// Settlements, Pre Load. RefreshAll and RefreshPreload read it to choose which count goes
        /// into _statsLabel.
        /// </summary>
        private int _activeTab;

        /// <summary>
        /// These preload controls are created by BuildPreloadPanel, not in a field initializer, so
        /// they stay null until that method runs.
        /// </summary>
        private SingleProductPickerUi _preloadPicker;
        private TextField _preloadQty;
        private Label _preloadStatus;
        private Column _preloadPendingList;
        private Column _preloadCargoList;
        /// <summary>
        /// This is the product chosen in the picker. The picker's set, get and clear callbacks all
        /// go through this field, and OnPreloadLoadClick refuses to load while it is null.
        /// </summary>
        private ProductProto _selectedProduct;

        /// <summary>
        /// This footer shows a count or message for the active tab and is overwritten on every
        /// refresh.
        /// </summary>
        private readonly Label _statsLabel;

        /// <summary>
        /// MakeEntityRow alternates the two row colors by index parity. ROW_EVEN has the lower
        /// channel values, so even rows are the darker ones.
        /// </summary>
        private static readonly Color ROW_EVEN = new Color(0.19607843f, 0.21568628f, 0.23529412f, 0.7058824f);
        private static readonly Color ROW_ODD = new Color(0.25490198f, 0.28235295f, 0.30588236f, 0.7058824f);
        private static readonly Color HEADER_BG = new Color(0.10980392f, 0.12941177f, 0.14901961f, 0.8627451f);
        private static readonly Color TAB_ACTIVE = new Color(0.15686275f, 0.39215687f, 0.23529412f, 1f);
        private static readonly Color TAB_INACTIVE = new Color(0.19607843f, 0.21568628f, 0.25490198f, 0.7058824f);

        /// <summary>
        /// Text colors are used this way: red for not repaired or errors, yellow for work in
        /// progress and pending deliveries, green for finished or held cargo, gray for costs and
        /// hints.
        /// </summary>
        private static readonly ColorRgba COLOR_WHITE = new ColorRgba(255, 255, 255, 255);
        private static readonly ColorRgba COLOR_RED = new ColorRgba(255, 80, 80, 255);
        private static readonly ColorRgba COLOR_YELLOW = new ColorRgba(255, 220, 50, 255);
        private static readonly ColorRgba COLOR_GREEN = new ColorRgba(80, 220, 80, 255);
        private static readonly ColorRgba COLOR_GRAY = new ColorRgba(150, 150, 150, 255);

        /// <summary>
        /// Each tab button has this fixed width and does not shrink. The four tabs take 4 × 190 =
        /// 760 px plus three 4 px gaps, which fits inside the 860 px window.
        /// </summary>
        private const int TAB_WIDTH = 190;

        /// <summary>
        /// The constructor builds the whole layout from top to bottom: tab bar, header, four scroll
        /// areas and the stats footer. It then shows the first tab and starts the periodic refresh.
        /// </summary>
        public UpgradeManagerWindow(
            WorldMapManager worldMapManager,
            IInputScheduler inputScheduler,
            IProductsManager productsManager)
            : base(Loc("Upgrade Manager"), false)
        {
            _worldMapManager = worldMapManager;
            _inputScheduler = inputScheduler;
            _productsManager = productsManager;
            // The window is 860 by 550 px. The header columns add up to 220 + 130 + 220 + 100 =
            // 670 px.
            WindowSize(new Px(860f), new Px(550f));

            var panel = new Panel(false);
            panel.BodyGap(new Px(4f));

            // Tab bar
            var tabRow = new Row(new Px(4f));

            // Each tab passes its own fixed index to SwitchTab. These indexes must match the
            // numeric checks in SwitchTab, RefreshAll and RefreshPreload.
            _tabRepairs = new ButtonText(Button.General, Loc("Repairs"), () => SwitchTab(0));
            _tabUpgrades = new ButtonText(Button.General, Loc("Mines & Rigs"), () => SwitchTab(1));
            _tabSettlements = new ButtonText(Button.General, Loc("Settlements"), () => SwitchTab(2));
            _tabPreload = new ButtonText(Button.General, Loc("Pre Load Shipyard"), () => SwitchTab(3));

            _tabRepairs.Width(new Px(TAB_WIDTH));
            // flexShrink 0 keeps each button at TAB_WIDTH instead of letting the row squeeze it.
            _tabRepairs.RootElement.style.flexShrink = 0f;
            _tabRepairs.Tooltip(Loc("All unrepaired world map entities."));
            _tabUpgrades.Width(new Px(TAB_WIDTH));
            _tabUpgrades.RootElement.style.flexShrink = 0f;
            _tabUpgrades.Tooltip(Loc("Upgrade mines and oil rigs to increase production."));
            _tabSettlements.Width(new Px(TAB_WIDTH));
            _tabSettlements.RootElement.style.flexShrink = 0f;
            _tabSettlements.Tooltip(Loc("Increase settlement reputation for better trades."));
            _tabPreload.Width(new Px(TAB_WIDTH));
            _tabPreload.RootElement.style.flexShrink = 0f;
            _tabPreload.Tooltip(Loc("Load products into the ship's cargo hold before it sails out."));

            tabRow.Add(_tabRepairs);
            tabRow.Add(_tabUpgrades);
            tabRow.Add(_tabSettlements);
            tabRow.Add(_tabPreload);
            // Setting flexShrink 0 on the tab row keeps the row at full size when the panel runs
            // short of height.
            tabRow.RootElement.style.flexShrink = 0f;

            panel.Add(tabRow);

            // Header row
            _headerRow = new Row(4.pt());
            _headerRow.RootElement.style.backgroundColor = new StyleColor(HEADER_BG);
            _headerRow.Height(new Px(26f));
            _headerRow.AlignItemsCenter();
            _headerRow.RootElement.style.width = new StyleLength(new Length(100f, LengthUnit.Percent));
            // The header widths of 220, 130, 220 and 100 px match the cell widths used by
            // BuildRepairRow, BuildUpgradeRow and BuildSettlementRow, so the headers line up with
            // the cells.
            _headerRow.Add(new Label(Loc("  Name")).Width(new Px(220f)).Color(COLOR_WHITE));
            _headerRow.Add(new Label(Loc("Status")).Width(new Px(130f)).Color(COLOR_WHITE));
            _headerRow.Add(new Label(Loc("Cost")).Width(new Px(220f)).Color(COLOR_WHITE));
            _headerRow.Add(new Label(Loc("Action")).Width(new Px(100f)).Color(COLOR_WHITE));
            panel.Add(_headerRow);

            // Repairs list
            _repairsContent = new Column(2.pt());
            // The three map lists share one structure: a stretched column with a 10 px top margin
            // inside its own ScrollColumn.
            _repairsContent.AlignItemsStretch();
            _repairsContent.RootElement.style.marginTop = new StyleLength(10f);
            _scrollRepairs = new ScrollColumn();
            _scrollRepairs.Add(_repairsContent);
            panel.Add(_scrollRepairs);

            // Upgrades list
            _upgradesContent = new Column(2.pt());
            _upgradesContent.AlignItemsStretch();
            _upgradesContent.RootElement.style.marginTop = new StyleLength(10f);
            _scrollUpgrades = new ScrollColumn();
            _scrollUpgrades.Add(_upgradesContent);
            panel.Add(_scrollUpgrades);

            // Settlements list
            _settlementsContent = new Column(2.pt());
            _settlementsContent.AlignItemsStretch();
            _settlementsContent.RootElement.style.marginTop = new StyleLength(10f);
            _scrollSettlements = new ScrollColumn();
            _scrollSettlements.Add(_settlementsContent);
            panel.Add(_scrollSettlements);

            // Pre Load Shipyard panel
            _preloadContent = new Column(new Px(8f));
            _preloadContent.AlignItemsStretch();
            _preloadContent.RootElement.style.marginTop = new StyleLength(10f);
            _scrollPreload = new ScrollColumn();
            _scrollPreload.Add(_preloadContent);
            panel.Add(_scrollPreload);
            // This call must come after _preloadContent is created, because BuildPreloadPanel adds
            // every control to it.
            BuildPreloadPanel();

            // Stats label
            _statsLabel = new Label(Loc(""));
            // The text starts blank. RefreshAll and RefreshPreload write it for the active tab.
            _statsLabel.Color(COLOR_GRAY);
            panel.Add(_statsLabel);

            Body.Add(panel);

            // The window opens on the Repairs tab. SwitchTab ends with RefreshAll, so the lists
            // are already filled here.
            SwitchTab(0);

            // The UI scheduler on the root element repeats RefreshAll every 2000 ms, so the lists
            // follow game changes without any input.
            RootElement.schedule.Execute(RefreshAll).Every(2000L);
            RefreshAll();
        }

        /// <summary>
        /// Callers outside the window can use this to show the preload panel directly.
        /// </summary>
        public void SwitchToPreloadTab()
        {
            SwitchTab(3);
        }

        /// <summary>
        /// Shows only the scroll area for the chosen tab and hides the header on tab 3. It then
        /// recolors the tab buttons and refreshes, so the footer count matches the new tab at once.
        /// </summary>
        private void SwitchTab(int tab)
        {
            _activeTab = tab;
            _scrollRepairs.RootElement.style.display = tab == 0 ? UnityEngine.UIElements.DisplayStyle.Flex : UnityEngine.UIElements.DisplayStyle.None;
            _scrollUpgrades.RootElement.style.display = tab == 1 ? UnityEngine.UIElements.DisplayStyle.Flex : UnityEngine.UIElements.DisplayStyle.None;
            _scrollSettlements.RootElement.style.display = tab == 2 ? UnityEngine.UIElements.DisplayStyle.Flex : UnityEngine.UIElements.DisplayStyle.None;
            _scrollPreload.RootElement.style.display = tab == 3 ? UnityEngine.UIElements.DisplayStyle.Flex : UnityEngine.UIElements.DisplayStyle.None;
            _headerRow.RootElement.style.display = tab == 3 ? UnityEngine.UIElements.DisplayStyle.None : UnityEngine.UIElements.DisplayStyle.Flex;

            _tabRepairs.RootElement.style.backgroundColor = new StyleColor(tab == 0 ? TAB_ACTIVE : TAB_INACTIVE);
            _tabUpgrades.RootElement.style.backgroundColor = new StyleColor(tab == 1 ? TAB_ACTIVE : TAB_INACTIVE);
            _tabSettlements.RootElement.style.backgroundColor = new StyleColor(tab == 2 ? TAB_ACTIVE : TAB_INACTIVE);
            _tabPreload.RootElement.style.backgroundColor = new StyleColor(tab == 3 ? TAB_ACTIVE : TAB_INACTIVE);

            RefreshAll();
        }

        /// <summary>
        /// Rebuilds the three map lists in one pass over all locations and counts rows per list.
        /// Each counter serves as both the stripe index and the footer count. For example, the
        /// third repair row gets index 2 and ROW_EVEN. Any exception ends the refresh silently,
        /// skipping RefreshPreload as well, and a list can stay partly filled until the next tick.
        /// </summary>
        private void RefreshAll()
        {
            try
            {
                // Clearing first means every refresh rebuilds its rows, and the button callbacks
                // on them, from the current entity state.
                _repairsContent.Clear();
                _upgradesContent.Clear();
                _settlementsContent.Clear();

                int repairCount = 0;
                int upgradeCount = 0;
                int settlementCount = 0;

                foreach (var location in _worldMapManager.Map.Locations)
                {
                    // Only explored locations that hold an entity are listed.
                    if (location.State != WorldMapLocationState.Explored)
                        continue;

                    if (!location.Entity.IsNone)
                    {
                        var entity = location.Entity.Value;

                        // A village adds a repair row only while unrepaired, but it always adds a
                        // settlement row.
                        if (entity is WorldMapVillage village)
                        {
                            if (!village.IsRepaired)
                            {
                                _repairsContent.Add(BuildRepairRow(village, repairCount));
                                repairCount++;
                            }
                            _settlementsContent.Add(BuildSettlementRow(village, settlementCount));
                            settlementCount++;
                        }
                        else if (entity is WorldMapMine mine)
                        {
                            // These two checks are opposites, so a mine appears either under
                            // repairs or under upgrades, never both.
                            if (!mine.IsRepaired)
                            {
                                _repairsContent.Add(BuildRepairRow(mine, repairCount));
                                repairCount++;
                            }
                            if (mine.IsRepaired)
                            {
                                _upgradesContent.Add(BuildUpgradeRow(mine, upgradeCount));
                                upgradeCount++;
                            }
                        }
                        else if (entity is WorldMapCargoShipWreck wreck)
                        {
                            // A wreck that is under construction is listed even if it is flagged
                            // repaired. This keeps the Cancel button that BuildRepairRow shows for
                            // it within reach.
                            if (!wreck.IsRepaired || wreck.IsUnderConstruction)
                            {
                                _repairsContent.Add(BuildRepairRow(wreck, repairCount));
                                repairCount++;
                            }
                        }
                    }
                }

                // An empty list gets a placeholder label, so the tab shows a message instead of
                // blank space.
                if (repairCount == 0)
                {
                    _repairsContent.Add(new Label(Loc("All entities are repaired!")).Color(COLOR_GREEN));
                }

                if (upgradeCount == 0)
                {
                    _upgradesContent.Add(new Label(Loc("No repaired mines or rigs to upgrade.")).Color(COLOR_GRAY));
                }

                if (settlementCount == 0)
                {
                    _settlementsContent.Add(new Label(Loc("No settlements discovered.")).Color(COLOR_GRAY));
                }

                // Only tabs 0 to 2 are handled here. On tab 3 the footer is written by
                // RefreshPreload below.
                if (_activeTab == 0)
                    _statsLabel.Value(Loc(ModTranslation.GetFmt("{0} entities need repair", repairCount)));
                else if (_activeTab == 1)
                    _statsLabel.Value(Loc(ModTranslation.GetFmt("{0} mines & rigs available", upgradeCount)));
                else if (_activeTab == 2)
                    _statsLabel.Value(Loc(ModTranslation.GetFmt("{0} settlements discovered", settlementCount)));

                // The preload lists are refreshed on the same timer and after the same clicks as
                // the map lists.
                RefreshPreload();
            }
            catch (Exception)
            {
                // Ignore refresh errors
            }
        }

        /// <summary>
        /// Builds the preload controls once. These are an intro, a row with the picker, the amount
        /// field and the Load button, a status line, and two headed lists that RefreshPreload
        /// refills.
        /// </summary>
        private void BuildPreloadPanel()
        {
            var intro = new Label(Loc("Pick a product and an amount, then click Load. Trucks bring it to the shipyard and it stays in the ship's cargo hold."));
            intro.Color(COLOR_GRAY);
            // Normal white-space lets the long intro wrap within the panel width instead of
            // running off to the side.
            intro.RootElement.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);

            // The picker lists whatever GetAvailableProducts returns at the time it asks. Its
            // three callbacks set, read and clear _selectedProduct, and the reader turns a null
            // product into Option None. The last two booleans are passed as they stand.
            _preloadPicker = new SingleProductPickerUi(
                GetAvailableProducts,
                p => _selectedProduct = p,
                () => _selectedProduct != null ? Option.Some(_selectedProduct) : Option<ProductProto>.None,
                () => _selectedProduct = null,
                Loc("Pick a product to load onto the ship"),
                false,
                true
            );

            _preloadQty = new TextField();
            _preloadQty.Placeholder(Loc("Amount"));
            // The amount starts at 100, so a load can be requested without typing.
            _preloadQty.Text("100");
            _preloadQty.MaxWidth(new Px(100f));

            var loadButton = new ButtonText(Button.General, Loc("Load"), OnPreloadLoadClick);
            loadButton.Width(new Px(100f));

            var controlsRow = new Row(new Px(8f));
            controlsRow.AlignItemsCenter();
            controlsRow.Add(_preloadPicker);
            controlsRow.Add(_preloadQty);
            controlsRow.Add(loadButton);

            _preloadStatus = new Label(Loc(""));
            _preloadStatus.Color(COLOR_GRAY);

            var pendingHeader = new Label(Loc("Trucks bringing in:"));
            pendingHeader.Color(COLOR_YELLOW);
            _preloadPendingList = new Column(2.pt());
            _preloadPendingList.AlignItemsStretch();

            var cargoHeader = new Label(Loc("In ship cargo:"));
            cargoHeader.Color(COLOR_GREEN);
            _preloadCargoList = new Column(2.pt());
            _preloadCargoList.AlignItemsStretch();

            _preloadContent.Add(intro);
            _preloadContent.Add(controlsRow);
            _preloadContent.Add(_preloadStatus);
            _preloadContent.Add(pendingHeader);
            _preloadContent.Add(_preloadPendingList);
            _preloadContent.Add(cargoHeader);
            _preloadContent.Add(_preloadCargoList);
        }

        /// <summary>
        /// Refills the pending and cargo lists for ShipyardPreloadManager.PrimaryShipyard, and
        /// writes the footer only while tab 3 is visible.
        /// </summary>
        private void RefreshPreload()
        {
            // This guard returns early until BuildPreloadPanel has created both list columns.
            if (_preloadPendingList == null || _preloadCargoList == null) return;

            _preloadPendingList.Clear();
            _preloadCargoList.Clear();

            Shipyard shipyard = ShipyardPreloadManager.PrimaryShipyard;
            // With no shipyard, both lists show a placeholder and no pending or cargo data is
            // read.
            if (shipyard == null)
            {
                _preloadPendingList.Add(new Label(Loc("(none)")).Color(COLOR_GRAY));
                _preloadCargoList.Add(new Label(Loc("No shipyard found yet.")).Color(COLOR_GRAY));
                if (_activeTab == 3)
                    _statsLabel.Value(Loc("No shipyard found yet."));
                return;
            }

            var pending = ShipyardPreloadManager.ReadPending(shipyard);
            int pendingCount = 0;
            foreach (var entry in pending)
            {
                // Finished orders are hidden. For example, an order at 100 / 100 is skipped, while
                // 40 / 100 is shown with its cancel button.
                if (entry.Delivered >= entry.Target) continue;
                _preloadPendingList.Add(BuildProductRow(entry.Product, entry.Delivered + " / " + entry.Target, isHeld: false, cancellable: true));
                pendingCount++;
            }
            if (pendingCount == 0)
                _preloadPendingList.Add(new Label(Loc("(none)")).Color(COLOR_GRAY));

            var cargo = ShipyardPreloadManager.ReadCargo(shipyard);
            if (cargo.Count == 0)
            {
                _preloadCargoList.Add(new Label(Loc("(none)")).Color(COLOR_GRAY));
            }
            else
            {
                foreach (var kvp in cargo)
                {
                    // A cargo product with a reservation is drawn green and gets a Release button.
                    // Other cargo rows are white and have no button.
                    bool held = ShipyardPreloadManager.HasReservation(shipyard, kvp.Key);
                    _preloadCargoList.Add(BuildProductRow(kvp.Key, kvp.Value.ToString(), isHeld: held, cancellable: false));
                }
            }

            if (_activeTab == 3)
                _statsLabel.Value(Loc(ModTranslation.GetFmt("{0} products in ship cargo", cargo.Count)));
        }

        /// <summary>
        /// Builds one preload row: an optional 24 px icon, then the amount and product name, then a
        /// Release button for held cargo or an X button for a pending order. Both buttons act on
        /// the PrimaryShipyard read at click time, not on the shipyard the row came from.
        /// Afterwards they redraw only the preload lists.
        /// </summary>
        private Row BuildProductRow(ProductProto product, string amountText, bool isHeld, bool cancellable)
        {
            var row = new Row(4.pt());
            row.AlignItemsCenter();
            row.Height(new Px(28f));
            row.RootElement.style.paddingLeft = new StyleLength(6f);

            // The null-conditionals allow a row for a null product. Such a row has no icon, an
            // empty name and no buttons.
            string icon = product?.Graphics?.IconPath;
            if (!string.IsNullOrEmpty(icon))
            {
                // A failure while creating the icon is swallowed, so the row still shows its text.
                try
                {
                    var iconElement = new Mafi.Unity.UiToolkit.Library.Icon(icon);
                    iconElement.Width(new Px(24f));
                    iconElement.Height(new Px(24f));
                    row.Add(iconElement);
                }
                catch (Exception) { }
            }

            string fullName = product?.Strings.Name.TranslatedString ?? "";
            // LocDyn builds a fresh string on each call instead of adding an entry to s_locCache.
            // That suits text that changes with every amount.
            var label = new Label(LocDyn(amountText + "  " + fullName));
            label.Color(isHeld ? COLOR_GREEN : COLOR_WHITE);
            // flexShrink 1 with minWidth 0 lets a long label shrink, so the buttons on the right
            // keep their place.
            label.RootElement.style.flexShrink = 1f;
            label.RootElement.style.minWidth = 0f;
            row.Add(label);

            if (isHeld && product != null)
            {
                var releaseButton = new ButtonText(Button.General, Loc("Release"), () =>
                {
                    ShipyardPreloadManager.Release(ShipyardPreloadManager.PrimaryShipyard, product);
                    RefreshPreload();
                });
                releaseButton.Width(new Px(90f));
                // The auto left margin pushes the button to the right edge of the row.
                releaseButton.MarginLeft(Px.Auto);
                releaseButton.Tooltip(Loc("Stop holding this product so trucks can unload it from the ship again."));
                row.Add(releaseButton);
            }

            if (cancellable && product != null)
            {
                var cancelButton = new ButtonText(Button.General, Loc("X"), () =>
                {
                    ShipyardPreloadManager.CancelOrder(ShipyardPreloadManager.PrimaryShipyard, product);
                    RefreshPreload();
                });
                cancelButton.Width(new Px(36f));
                cancelButton.MarginLeft(Px.Auto);
                cancelButton.Tooltip(Loc("Cancel this order. Anything already delivered stays in the ship's cargo hold."));
                row.Add(cancelButton);
            }

            return row;
        }

        /// <summary>
        /// Checks in order that a shipyard exists, a product is picked and the amount is a positive
        /// integer. It stops at the first failure with a red message. It then reports green or red
        /// according to RequestDelivery's result. For example, "abc", "0" and "-5" all give the
        /// amount message, while "250" requests 250 units. Any exception shows the generic failure
        /// message.
        /// </summary>
        private void OnPreloadLoadClick()
        {
            try
            {
                Shipyard shipyard = ShipyardPreloadManager.PrimaryShipyard;
                if (shipyard == null)
                {
                    _preloadStatus.Value(Loc("No shipyard found yet."));
                    _preloadStatus.Color(COLOR_RED);
                    return;
                }

                if (_selectedProduct == null)
                {
                    _preloadStatus.Value(Loc("Pick a product first"));
                    _preloadStatus.Color(COLOR_RED);
                    return;
                }

                // A null field is read as "0", which fails the amount check.
                if (!int.TryParse(_preloadQty?.GetText() ?? "0", out int amount) || amount <= 0)
                {
                    _preloadStatus.Value(Loc("Enter an amount above zero"));
                    _preloadStatus.Color(COLOR_RED);
                    return;
                }

                bool started = ShipyardPreloadManager.RequestDelivery(shipyard, _selectedProduct, amount);
                if (started)
                {
                    // LocDyn is used because this message embeds the amount and the product name.
                    _preloadStatus.Value(LocDyn(ModTranslation.GetFmt("Trucks are on the way with {0} {1}", amount, _selectedProduct.Strings.Name.TranslatedString)));
                    _preloadStatus.Color(COLOR_GREEN);
                }
                else
                {
                    _preloadStatus.Value(Loc("Could not start the delivery"));
                    _preloadStatus.Color(COLOR_RED);
                }
                // Redrawing at once lets the new order appear in the pending list before the next
                // timer tick.
                RefreshPreload();
            }
            catch (Exception)
            {
                _preloadStatus.Value(Loc("Could not start the delivery"));
                _preloadStatus.Color(COLOR_RED);
            }
        }

        /// <summary>
        /// Supplies the picker. It keeps products from ProductStats that are not virtual, are
        /// storable and have a positive stored available quantity. A failure while reading one
        /// quantity counts as zero and skips only that product. A failure in the enumeration itself
        /// returns what had been collected so far.
        /// </summary>
        private IEnumerable<ProductProto> GetAvailableProducts()
        {
            var list = new List<ProductProto>();
            try
            {
                if (_productsManager == null) return list;
                foreach (ProductStats stats in _productsManager.ProductStats)
                {
                    if (stats?.Product == null) continue;
                    ProductProto product = stats.Product;
                    if (product is VirtualProductProto) continue;
                    if (!product.IsStorable) continue;
                    long stored;
                    try
                    {
                        stored = stats.StoredAvailableQuantity.Value;
                    }
                    catch (Exception)
                    {
                        stored = 0L;
                    }
                    if (stored <= 0L) continue;
                    list.Add(product);
                }
            }
            catch (Exception)
            {
                // Ignore enumeration failures
            }
            return list;
        }

        /// <summary>
        /// Builds a Repairs tab row in one of two states. An entity under construction shows yellow
        /// "Repairing..." with a Cancel button that schedules WorldMapEntityCancelRepairCmd.
        /// Otherwise it shows red "Not Repaired" with a Repair button that schedules
        /// WorldMapEntityStartRepairCmd. Both states show CostToRepair. The lambdas capture the
        /// entity, so the command carries that entity's Id.
        /// </summary>
        private Row BuildRepairRow(WorldMapRepairableEntity entity, int index)
        {
            var row = MakeEntityRow(index);
            row.Add(new Label(entity.DefaultTitle).Width(new Px(220f)).Color(COLOR_WHITE));

            if (entity.IsUnderConstruction)
            {
                row.Add(new Label(Loc("Repairing...")).Width(new Px(130f)).Color(COLOR_YELLOW));
                row.Add(new Label(Loc(FormatCost(entity.CostToRepair))).Width(new Px(220f)).Color(COLOR_GRAY));
                
                var cancelButton = new ButtonText(Button.General, Loc("Cancel"), () =>
                {
                    _inputScheduler.ScheduleInputCmd(new WorldMapEntityCancelRepairCmd(entity.Id));
                    RefreshAll();
                });
                cancelButton.Width(new Px(100f));
                row.Add(cancelButton);
            }
            else
            {
                row.Add(new Label(Loc("Not Repaired")).Width(new Px(130f)).Color(COLOR_RED));
                row.Add(new Label(Loc(FormatCost(entity.CostToRepair))).Width(new Px(220f)).Color(COLOR_GRAY));

                var button = new ButtonText(Button.General, Loc("Repair"), () =>
                {
                    _inputScheduler.ScheduleInputCmd(new WorldMapEntityStartRepairCmd(entity.Id));
                    RefreshAll();
                });
                button.Width(new Px(100f));
                row.Add(button);
            }

            return row;
        }

        /// <summary>
        /// Builds a Mines &amp; Rigs row in one of three states, checked in order. A mine under
        /// construction shows "Upgrading..." with a Cancel button that sends the same cancel
        /// command used for repairs. A mine with no further upgrade shows its level as the maximum.
        /// Otherwise the row shows "Lvl level/MaxLevel", PriceToUpgrade and an Upgrade button.
        /// </summary>
        private Row BuildUpgradeRow(WorldMapMine mine, int index)
        {
            var row = MakeEntityRow(index);
            row.Add(new Label(mine.DefaultTitle).Width(new Px(220f)).Color(COLOR_WHITE));

            if (mine.IsUnderConstruction)
            {
                row.Add(new Label(Loc("Upgrading...")).Width(new Px(130f)).Color(COLOR_YELLOW));
                row.Add(new Label(Loc("--")).Width(new Px(220f)).Color(COLOR_GRAY));

                var cancelButton = new ButtonText(Button.General, Loc("Cancel"), () =>
                {
                    _inputScheduler.ScheduleInputCmd(new WorldMapEntityCancelRepairCmd(mine.Id));
                    RefreshAll();
                });
                cancelButton.Width(new Px(100f));
                row.Add(cancelButton);
            }
            else if (!mine.UpgradeExists)
            {
                row.Add(new Label(Loc(ModTranslation.GetFmt("Max ({0})", mine.Level))).Width(new Px(130f)).Color(COLOR_GREEN));
                row.Add(new Label(Loc("--")).Width(new Px(220f)).Color(COLOR_GRAY));
                row.Add(new Label(Loc("Max Level")).Width(new Px(100f)).Color(COLOR_GREEN));
            }
            else
            {
                row.Add(new Label(Loc(ModTranslation.GetFmt("Lvl {0}/{1}", mine.Level, mine.Prototype.MaxLevel)))
                    .Width(new Px(130f)).Color(COLOR_WHITE));
                row.Add(new Label(Loc(FormatCost(mine.PriceToUpgrade))).Width(new Px(220f)).Color(COLOR_GRAY));

                var button = new ButtonText(Button.General, Loc("Upgrade"), () =>
                {
                    _inputScheduler.ScheduleInputCmd(new WorldMapEntityUpgradeCmd(mine.Id));
                    RefreshAll();
                });
                button.Width(new Px(100f));
                row.Add(button);
            }

            return row;
        }

        /// <summary>
        /// Builds a settlement row in one of four states, checked in order. These are: unrepaired
        /// and idle, under construction, no upgrade left, and upgradeable. An upgradeable village
        /// shows "Rep reputation/MaxReputation", PriceToUpgrade and an Upgrade button that
        /// schedules WorldMapEntityUpgradeCmd.
        /// </summary>
        private Row BuildSettlementRow(WorldMapVillage village, int index)
        {
            var row = MakeEntityRow(index);
            row.Add(new Label(village.DefaultTitle).Width(new Px(220f)).Color(COLOR_WHITE));

            if (!village.IsRepaired && !village.IsUnderConstruction)
            {
                row.Add(new Label(Loc("Not Repaired")).Width(new Px(130f)).Color(COLOR_RED));
                // The cost cell is a fixed "Free" label. CostToRepair is not read for villages.
                row.Add(new Label(Loc("Free")).Width(new Px(220f)).Color(COLOR_GRAY)); 
                
                var repairButton = new ButtonText(Button.General, Loc("Repair"), () =>
                {
                    _inputScheduler.ScheduleInputCmd(new WorldMapEntityStartRepairCmd(village.Id));
                    RefreshAll();
                });
                repairButton.Width(new Px(100f));
                row.Add(repairButton);
            }
            else if (village.IsUnderConstruction)
            {
                // The same Cancel command serves both cases. Only the label depends on IsRepaired.
                row.Add(new Label(Loc(village.IsRepaired ? "Upgrading..." : "Repairing...")).Width(new Px(130f)).Color(COLOR_YELLOW));
                row.Add(new Label(Loc("--")).Width(new Px(220f)).Color(COLOR_GRAY));

                var cancelButton = new ButtonText(Button.General, Loc("Cancel"), () =>
                {
                    _inputScheduler.ScheduleInputCmd(new WorldMapEntityCancelRepairCmd(village.Id));
                    RefreshAll();
                });
                cancelButton.Width(new Px(100f));
                row.Add(cancelButton);
            }
            else if (!village.UpgradeExists)
            {
                row.Add(new Label(Loc(ModTranslation.GetFmt("Max Rep ({0})", village.Reputation))).Width(new Px(130f)).Color(COLOR_GREEN));
                row.Add(new Label(Loc("--")).Width(new Px(220f)).Color(COLOR_GRAY));
                row.Add(new Label(Loc("Max Level")).Width(new Px(100f)).Color(COLOR_GREEN));
            }
            else
            {
                row.Add(new Label(Loc(ModTranslation.GetFmt("Rep {0}/{1}", village.Reputation, village.Prototype.MaxReputation)))
                    .Width(new Px(130f)).Color(COLOR_WHITE));
                row.Add(new Label(Loc(FormatCost(village.PriceToUpgrade))).Width(new Px(220f)).Color(COLOR_GRAY));

                var button = new ButtonText(Button.General, Loc("Upgrade"), () =>
                {
                    _inputScheduler.ScheduleInputCmd(new WorldMapEntityUpgradeCmd(village.Id));
                    RefreshAll();
                });
                button.Width(new Px(100f));
                row.Add(button);
            }
            return row;
        }

        /// <summary>
        /// Creates the shared row frame: 32 px high, full width, 6 px left padding, with background
        /// alternating by index. Indexes 0 and 2 get ROW_EVEN, and 1 and 3 get ROW_ODD.
        /// </summary>
        private Row MakeEntityRow(int index)
        {
            var row = new Row(4.pt());
            row.AlignItemsCenter();
            row.Height(new Px(32f));
            row.RootElement.style.backgroundColor = new StyleColor(index % 2 == 0 ? ROW_EVEN : ROW_ODD);
            row.RootElement.style.width = new StyleLength(new Length(100f, LengthUnit.Percent));
            row.RootElement.style.paddingLeft = new StyleLength(6f);
            return row;
        }

        /// <summary>
        /// Returns "Free" for an empty cost. Otherwise it joins "quantity name" pairs with ", ".
        /// Callers pass the result through Loc, so each distinct cost text adds a cache entry.
        /// </summary>
        private static string FormatCost(AssetValue cost)
        {
            if (cost.IsEmpty)
                return "Free";
            var parts = new List<string>();
            foreach (var pq in cost.Products)
                parts.Add(string.Format("{0} {1}", pq.Quantity, pq.Product.Strings.Name));
            return string.Join(", ", parts);
        }

        /// <summary>
        /// The cache maps translated text to its LocStrFormatted, so each distinct text gets a
        /// single id. s_locCounter numbers those ids. Both are static, shared by every instance,
        /// and never cleared.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, LocStrFormatted> s_locCache
            = new System.Collections.Generic.Dictionary<string, LocStrFormatted>();
        private static int s_locCounter;

        /// <summary>
        /// Translates through ModTranslation and returns the cached entry if that translated text
        /// was seen before. Otherwise it creates an already-localized string with a new id, so the
        /// first new text gets UMW_0 and the next UMW_1. Because the key is the translated text,
        /// two source texts that translate alike share one entry.
        /// </summary>
        private static LocStrFormatted Loc(string text)
        {
            string translated = ModTranslation.Get(text);
            if (s_locCache.TryGetValue(translated, out LocStrFormatted cached))
                return cached;
            string id = "UMW_" + (s_locCounter++);
            var loc = LocalizationManager.CreateAlreadyLocalizedStr(id, translated).AsFormatted;
            s_locCache[translated] = loc;
            return loc;
        }

        private static LocStrFormatted LocDyn(string text)
        {
            // Makes the id from "UMWD_" plus the text's hash code in hex, with no caching. Equal
            // texts therefore produce equal ids within one run.
            return LocalizationManager.CreateAlreadyLocalizedStr("UMWD_" + text.GetHashCode().ToString("X"), text).AsFormatted;
        }

    }
}
