// Stand-in for the host game (not the game's code): the HUD (calendar, status bar, notifications, pinned
// products and maintenance rows, price displays, research panel, toolbar) and the reorderable column.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi;
using Mafi.Collections;
using Mafi.Core.Products;
using Mafi.Localization;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using Button = Mafi.Unity.UiToolkit.Library.Button;

namespace Mafi.Unity.Ui.Library
{
    /// <summary>Items laid out over a number of columns, in order; the player can drag items to reorder them.</summary>
    public partial class ReorderableColumn : UiComponent
    {
        private readonly Lyst<UiComponent> m_children = new Lyst<UiComponent>();
        private readonly Lyst<Column> m_columns = new Lyst<Column>();
        private bool m_isReordering;

        public ReorderableColumn()
        {
            RootElement.style.flexDirection = FlexDirection.Row;
            SetColumns(1);
        }

        public IReadOnlyList<UiComponent> Items => m_children;
        public int ColumnsCount => m_columns.Count;
        public bool IsReordering => m_isReordering;

        /// <summary>Spreads the items over the given number of columns, filling each column in turn.</summary>
        public void SetColumns(int count)
        {
            if (count < 1) count = 1;
            while (m_columns.Count < count)
            {
                var column = new Column();
                m_columns.Add(column);
                base.Add(column);
            }
            while (m_columns.Count > count)
            {
                Column last = m_columns[m_columns.Count - 1];
                m_columns.RemoveAt(m_columns.Count - 1);
                Remove(last);
            }
            relayout();
        }

        public void Add(IEnumerable<UiComponent> items)
        {
            foreach (UiComponent item in items) m_children.Add(item);
            relayout();
        }

        public new void Clear()
        {
            foreach (UiComponent c in m_children) c.RemoveFromHierarchy();
            m_children.Clear();
        }

        /// <summary>The player dragged item `from` to position `to` (host-only input).</summary>
        public void Reorder(int from, int to, bool dropNow = true) // host-only
        {
            m_isReordering = true;
            UiComponent item = m_children[from];
            m_children.RemoveAt(from);
            m_children.Insert(Math.Clamp(to, 0, m_children.Count), item);
            if (!dropNow) return;
            m_isReordering = false;
            relayout();
        }

        private void relayout()
        {
            int perColumn = Math.Max(1, (m_children.Count + m_columns.Count - 1) / m_columns.Count);
            for (int i = 0; i < m_children.Count; i++)
            {
                UiComponent c = m_children[i];
                c.RemoveFromHierarchy();
                m_columns[Math.Min(i / perColumn, m_columns.Count - 1)].Add(c);
            }
        }
    }
}

namespace Mafi.Unity.Ui.Hud
{
    /// <summary>A pinned row: icon, value, a fill bar (4 px high) and a small chart.</summary>
    public abstract partial class PinnedRowBase : UiComponent
    {
        public static readonly Color BAR_COLOR = new Color(0.35f, 0.65f, 0.95f, 1f);

        private readonly Label m_valueLabel;
        private readonly VisualElement m_barFill;
        private readonly UiComponent m_chart;

        protected PinnedRowBase(LocStrFormatted title)
        {
            RootElement.style.width = 122f;
            RootElement.style.flexDirection = FlexDirection.Row;
            Add(new Label(title));
            m_valueLabel = new Label(LocStrFormatted.Empty);
            Add(m_valueLabel);
            var barHolder = new UiComponent();
            barHolder.RootElement.style.height = 4f;
            barHolder.RootElement.style.width = 60f;
            m_barFill = new VisualElement();
            m_barFill.style.height = new StyleLength(new Length(100f, LengthUnit.Percent));
            m_barFill.style.width = new StyleLength(new Length(0f, LengthUnit.Percent));
            m_barFill.style.backgroundColor = BAR_COLOR;
            barHolder.RootElement.Add(m_barFill);
            Add(barHolder);
            m_chart = new Column();
            m_chart.RootElement.style.width = 30f;
            m_chart.RootElement.style.height = 16f;
            Add(m_chart);
        }

        public string ValueText => m_valueLabel.Text;
        public float BarFillPercent => m_barFill.style.width.value.value;

        protected void ShowValues(QuantityLarge stored, QuantityLarge capacity)
        {
            m_valueLabel.Value(new LocStrFormatted(stored.Value.ToString()));
            float pct = capacity.Value <= 0 ? 0f : Math.Min(100f, stored.Value * 100f / capacity.Value);
            m_barFill.style.width = new StyleLength(new Length(pct, LengthUnit.Percent));
        }
    }

    /// <summary>The pinned products: one row per product, in a reorderable column.</summary>
    public partial class PinnedProductsHud : UiComponent
    {
        public const int MAX_ROWS_PER_COLUMN = 15;
        public static readonly Color ODD_ROW_BACKGROUND = new Color(1f, 1f, 1f, 0.05f);

        private readonly IProductsManager m_productsManager;
        private readonly Lyst<PinnedProductRow> m_productRows = new Lyst<PinnedProductRow>();
        private readonly ReorderableColumn m_productsColumn = new ReorderableColumn();

        public PinnedProductsHud(IProductsManager productsManager)
        {
            m_productsManager = productsManager;
            Add(m_productsColumn);
            RootElement.RegisterCallback<GeometryChangedEvent>(onGeometryChanged);
        }

        public IReadOnlyList<PinnedProductRow> Rows => m_productRows;
        public ReorderableColumn ProductsColumn => m_productsColumn;

        /// <summary>The player pinned a product; its storage capacity is what the bar fills against.</summary>
        public PinnedProductRow Pin(ProductProto product, QuantityLarge storageCapacity)
        {
            var row = new PinnedProductRow(this, product, storageCapacity);
            m_productRows.Add(row);
            m_productsColumn.Add(new UiComponent[] { row });
            row.Refresh();
            validateLayout();
            return row;
        }

        public void Unpin(PinnedProductRow row)
        {
            if (!m_productRows.Remove(row)) return;
            var rest = new List<UiComponent>(m_productsColumn.Items);
            rest.Remove(row);
            m_productsColumn.Clear();
            m_productsColumn.Add(rest);
            validateLayout();
        }

        /// <summary>Refreshes every row's values (host-only frame step).</summary>
        public void RenderUpdate() // host-only
        {
            foreach (PinnedProductRow row in m_productRows) row.Refresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void validateLayout()
        {
            int columns = Math.Max(1, (m_productRows.Count + MAX_ROWS_PER_COLUMN - 1) / MAX_ROWS_PER_COLUMN);
            m_productsColumn.SetColumns(columns);
            alternateChildrenBackground();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void onGeometryChanged(GeometryChangedEvent evt)
        {
            validateLayout();
        }

        private void alternateChildrenBackground()
        {
            int i = 0;
            foreach (UiComponent c in m_productsColumn.Items)
            {
                if (c.RootElement.style.display.keyword == StyleKeyword.Undefined && c.RootElement.style.display.value == DisplayStyle.None) continue;
                c.RootElement.style.backgroundColor = i % 2 == 1 ? ODD_ROW_BACKGROUND : new Color(0f, 0f, 0f, 0f);
                i++;
            }
        }

        public partial class PinnedProductRow : PinnedRowBase
        {
            private readonly PinnedProductsHud m_hud;
            private readonly QuantityLarge m_storageCapacity;

            internal PinnedProductRow(PinnedProductsHud hud, ProductProto product, QuantityLarge storageCapacity)
                : base(new LocStrFormatted(product.Strings.Name.TranslatedString))
            {
                m_hud = hud;
                Product = product;
                m_storageCapacity = storageCapacity;
            }

            public ProductProto Product { get; }

            public void Refresh() => ShowValues(GetStoredQuantity(), GetStorageCapacity());

            /// <summary>Quantity available in storages, from the product's statistics.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            private QuantityLarge GetStoredQuantity() => m_hud.m_productsManager.GetStatsFor(Product).StoredAvailableQuantity;

            private QuantityLarge GetStorageCapacity() => m_storageCapacity;
        }
    }

    /// <summary>The pinned maintenance rows.</summary>
    public partial class MaintenanceHud : UiComponent
    {
        private readonly Lyst<PinnedMaintenanceRow> m_rows = new Lyst<PinnedMaintenanceRow>();

        public IReadOnlyList<PinnedMaintenanceRow> Rows => m_rows;

        /// <summary>Adds a row whose values come from the given source (host-only setup).</summary>
        public PinnedMaintenanceRow AddRow(LocStrFormatted title, Func<QuantityLarge> stored, QuantityLarge capacity) // host-only
        {
            var row = new PinnedMaintenanceRow(title, stored, capacity);
            m_rows.Add(row);
            Add(row);
            row.Refresh();
            return row;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshStatistics()
        {
            foreach (PinnedMaintenanceRow row in m_rows) row.Refresh();
        }

        public partial class PinnedMaintenanceRow : PinnedRowBase
        {
            private readonly Func<QuantityLarge> m_stored;
            private readonly QuantityLarge m_capacity;

            internal PinnedMaintenanceRow(LocStrFormatted title, Func<QuantityLarge> stored, QuantityLarge capacity) : base(title)
            {
                m_stored = stored;
                m_capacity = capacity;
            }

            public void Refresh() => ShowValues(m_stored(), m_capacity);
        }
    }

    /// <summary>One tab of the notifications HUD (alerts, goals, messages).</summary>
    public partial class NotificationsTab : UiComponent
    {
        private readonly string m_tabKey;
        private readonly Column m_items = new Column();

        public NotificationsTab(string tabKey, LocStrFormatted title)
        {
            m_tabKey = tabKey;
            RootElement.style.width = 440f;
            Add(new Label(title));
            Add(m_items);
        }

        public string TabKey => m_tabKey;
        public int ItemsCount => m_items.ChildrenCount;

        public void AddItem(LocStrFormatted text) => m_items.Add(new Label(text));
    }

    public partial class NotificationsHud : UiComponent
    {
        private readonly Column m_tabsColumn = new Column();
        private readonly Lyst<NotificationsTab> m_allTabs = new Lyst<NotificationsTab>();

        public NotificationsHud()
        {
            Add(m_tabsColumn);
            addTab(new NotificationsTab("AlertsHudTab", new LocStrFormatted("Alerts")));
            addTab(new NotificationsTab("GoalsHudTab", new LocStrFormatted("Goals")));
            addTab(new NotificationsTab("MessagesHudTab", new LocStrFormatted("Messages")));
        }

        public IReadOnlyList<NotificationsTab> Tabs => m_allTabs;

        private void addTab(NotificationsTab tab)
        {
            m_allTabs.Add(tab);
            m_tabsColumn.Add(tab);
        }
    }

    /// <summary>The tool shortcuts bar at the bottom left of the screen.</summary>
    public partial class ToolbarHud : UiComponent
    {
        private readonly Row m_primaryToolButtonsRow = new Row();

        public ToolbarHud()
        {
            RootElement.AddToClassList("toolbar");
            RootElement.style.position = Position.Absolute;
            RootElement.style.left = 0f;
            RootElement.style.bottom = 0f;
            RootElement.style.width = 600f;
            RootElement.style.height = 60f;
            Add(m_primaryToolButtonsRow);
            foreach (string tool in new[] { "Build", "Demolish", "Upgrade", "Designate", "Copy" })
            {
                string t = tool;
                m_primaryToolButtonsRow.Add(new ButtonText(Button.General, new LocStrFormatted(tool), () => SelectedTool = t));
            }
        }

        public string? SelectedTool { get; private set; }
        public UiComponent PrimaryToolButtons => m_primaryToolButtonsRow;
    }

    /// <summary>Builds the HUD and keeps its parts.</summary>
    public partial class HudController
    {
        private readonly UiRoot m_context;
        private readonly UiComponent m_hudRoot = new UiComponent();
        private readonly Column m_topLeftContainer = new Column();
        private readonly Row m_notificationsButtons = new Row();
        private readonly Column m_researchPanel = new Column();
        private readonly Label m_researchLabel = new Label(new LocStrFormatted("No research"));
        private readonly Row m_calendarControls = new Row();
        private readonly Label m_dateLabel = new Label(new LocStrFormatted("Year 1, Month 1"));
        private readonly Row m_statusBar = new Row();
        private readonly Row m_priceDisplaysContainer = new Row();
        private readonly Column m_pinnedProductsContainer = new Column();
        private readonly NotificationsHud m_notificationsHud;
        private readonly ToolbarHud m_toolbar;

        public HudController(UiRoot uiRoot, ToolbarHud toolbar, PinnedProductsHud pinnedProductsHud,
            MaintenanceHud maintenanceHud, NotificationsHud notificationsHud)
        {
            m_context = uiRoot;
            m_toolbar = toolbar;
            m_notificationsHud = notificationsHud;
            PinnedProducts = pinnedProductsHud;
            Maintenance = maintenanceHud;

            m_hudRoot.RootElement.name = "hud";
            m_hudRoot.RootElement.pickingMode = PickingMode.Ignore;
            m_hudRoot.RootElement.style.position = Position.Absolute;
            m_hudRoot.RootElement.style.left = 0f;
            m_hudRoot.RootElement.style.top = 0f;
            m_hudRoot.RootElement.style.width = new StyleLength(new Length(100f, LengthUnit.Percent));
            m_hudRoot.RootElement.style.height = new StyleLength(new Length(100f, LengthUnit.Percent));

            // Top left: the plate behind the notification buttons, the buttons, research, notification tabs.
            place(m_topLeftContainer, width: 440f, left: 0f, top: 0f);
            var plate = new UiComponent();
            var plateWindow = new VisualElement();
            plateWindow.AddToClassList("windowShadow");
            plateWindow.AddToClassList("window");
            plate.RootElement.Add(plateWindow);
            m_topLeftContainer.Add(plate);
            foreach (string n in new[] { "Alerts", "Goals", "Messages" })
                m_notificationsButtons.Add(new ButtonText(Button.General, new LocStrFormatted(n)));
            m_topLeftContainer.Add(m_notificationsButtons);
            m_researchPanel.RootElement.style.width = 230f;
            m_researchPanel.Add(m_researchLabel);
            m_topLeftContainer.Add(m_researchPanel);
            m_topLeftContainer.Add(notificationsHud);

            // Top right: the date and the game speed buttons.
            place(m_calendarControls, right: 0f, top: 0f, width: 320f);
            m_calendarControls.Add(m_dateLabel);
            var speedButtons = new Row();
            for (int speed = 0; speed <= 3; speed++)
            {
                int s = speed;
                speedButtons.Add(new ButtonText(Button.General, new LocStrFormatted(s == 0 ? "||" : s + "x"), () => GameSpeed = s));
            }
            m_calendarControls.Add(speedButtons);

            // Top centre: one card per statistic.
            place(m_statusBar, left: 460f, top: 0f, width: 720f);
            foreach (string stat in new[] { "Population", "Electricity", "Unity", "Computing", "Ships", "Maintenance" })
            {
                var column = new Column();
                var card = new Column();
                card.Add(new Label(new LocStrFormatted(stat)));
                card.Add(new Label(new LocStrFormatted("0")));
                column.Add(card);
                m_statusBar.Add(column);
            }

            place(m_priceDisplaysContainer, left: 460f, top: 60f, width: 200f);
            m_priceDisplaysContainer.Add(new Label(new LocStrFormatted("Buy")));
            m_priceDisplaysContainer.Add(new Label(new LocStrFormatted("Sell")));

            // Right side: pinned products and maintenance.
            place(m_pinnedProductsContainer, right: 0f, top: 80f, width: 260f);
            m_pinnedProductsContainer.Add(pinnedProductsHud);
            m_pinnedProductsContainer.Add(maintenanceHud);

            m_hudRoot.Add(toolbar);
            uiRoot.AddToLayer(UiLayer.HUD, m_hudRoot);
        }

        public int GameSpeed { get; private set; } = 1;
        public PinnedProductsHud PinnedProducts { get; }
        public MaintenanceHud Maintenance { get; }

        public void SetResearch(LocStrFormatted text) => m_researchLabel.Value(text);
        public void SetDate(LocStrFormatted text) => m_dateLabel.Value(text);

        private void place(UiComponent c, float width, float? left = null, float? top = null, float? right = null)
        {
            c.RootElement.style.position = Position.Absolute;
            c.RootElement.style.width = width;
            if (left.HasValue) c.RootElement.style.left = left.Value;
            if (top.HasValue) c.RootElement.style.top = top.Value;
            if (right.HasValue) c.RootElement.style.right = right.Value;
            m_hudRoot.Add(c);
        }
    }
}
