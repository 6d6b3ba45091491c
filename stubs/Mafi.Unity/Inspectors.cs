// Stand-in for the host game (not the game's code): entity inspectors (shipyard, farm, stacker, forestry tower),
// the panel row and divider they use, and the world map window's ship status panel.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi;
using Mafi.Core.Buildings.Farms;
using Mafi.Core.Buildings.Forestry;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Factory.Transports;
using Mafi.Core.World;
using Mafi.Localization;
using Mafi.Unity.Ui.Controllers;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine.UIElements;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using Button = Mafi.Unity.UiToolkit.Library.Button;

namespace Mafi.Unity.Ui.Library
{
    /// <summary>A thin vertical line between items of a row.</summary>
    public partial class VerticalDivider : UiComponent
    {
        public VerticalDivider()
        {
            RootElement.style.width = 1f;
            RootElement.style.height = 20f;
        }
    }

    /// <summary>A row of a panel: an optional leading icon button, a divider and its body.</summary>
    public partial class PanelRow : UiComponent
    {
        private readonly Row m_body = new Row();

        public PanelRow(params UiComponent[] items)
        {
            Add(m_body);
            foreach (UiComponent item in items) m_body.Add(item);
        }

        public UiComponent Body => m_body;
        public bool IsVisible { get; private set; } = true;

        public void SetVisible(bool visible)
        {
            IsVisible = visible;
            this.Visible(visible);
        }
    }
}

namespace Mafi.Unity.Ui.Inspectors
{
    /// <summary>Base of the entity inspectors: header buttons, panels, activation for the selected entity.</summary>
    public abstract partial class EntityInspectorBase : UiComponent
    {
        private readonly Row m_topRightButtons = new Row();

        protected EntityInspectorBase()
        {
            Add(m_topRightButtons);
        }

        public UiComponent TopRightButtons => m_topRightButtons;
        public bool IsActive { get; private set; }

        public PanelWithHeader AddPanelWithHeader(params UiComponent[] children)
        {
            var panel = new PanelWithHeader();
            panel.BodyAdd(children);
            Add(panel);
            return panel;
        }

        /// <summary>The inspector opens for the entity set before (host-only selection).</summary>
        public void Activate() // host-only
        {
            IsActive = true;
            OnActivated();
        }

        public void Deactivate() // host-only
        {
            IsActive = false;
            OnDeactivated();
        }

        protected virtual void OnActivated() { }
        protected virtual void OnDeactivated() { }
    }

    public partial class ShipyardInspector : EntityInspectorBase
    {
        public ShipyardInspector() { }

        public Shipyard? Entity { get; private set; }

        public void SetEntity(Shipyard shipyard) { Entity = shipyard; Activate(); } // host-only
    }

    /// <summary>Farm inspector; its bell row ("notify when the buffer is full") shows when the farm has outputs.</summary>
    public partial class FarmInspector : EntityInspectorBase
    {
        private readonly PanelRow m_notifyRow;

        public FarmInspector()
        {
            var bell = new ButtonIconGlow("Assets/Unity/UserInterface/General/Bell.svg", () => NotifyWhenBufferFull = !NotifyWhenBufferFull);
            m_notifyRow = new PanelRow(bell, new VerticalDivider(), new Label(new LocStrFormatted("Notify when the output buffer is full")));
            AddPanelWithHeader(m_notifyRow).Title(new LocStrFormatted("Farm"));
        }

        public Farm? Entity { get; private set; }
        public bool NotifyWhenBufferFull { get; private set; }

        public void SetEntity(Farm farm) { Entity = farm; Activate(); } // host-only

        protected override void OnActivated()
        {
            m_notifyRow.SetVisible(Entity != null && Entity.OutputBuffers.Count > 0);
        }
    }

    public partial class StackerTowerInspector : EntityInspectorBase
    {
        public StackerTowerInspector() { }

        public StackerTower? Entity { get; private set; }
        public int RenderedFrames { get; private set; }

        public void SetEntity(StackerTower stacker) { Entity = stacker; Activate(); } // host-only

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnActivated() => RenderedFrames = 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnDeactivated() => Entity = null;

        /// <summary>One frame while the inspector is open (host-only frame step).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderUpdate()
        {
            if (IsActive) RenderedFrames++;
        }
    }

    /// <summary>Forestry tower inspector; "Edit area" starts the polygon editor limited by the proto's max edge.</summary>
    public partial class ForestryTowerInspector : EntityInspectorBase
    {
        public ForestryTowerInspector()
        {
            AddPanelWithHeader(new ButtonText(Button.General, new LocStrFormatted("Edit area"), activateAreaEditing))
                .Title(new LocStrFormatted("Forestry area"));
        }

        public ForestryTower? Entity { get; private set; }
        public PolygonEditState? AreaEditor { get; private set; }

        public void SetEntity(ForestryTower tower) { Entity = tower; Activate(); } // host-only

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void activateAreaEditing()
        {
            if (Entity == null) return;
            ForestryTowerProto.ForestryArea area = Entity.Prototype.Area;
            Tile2i c = Entity.CenterTile;
            int hx = area.InitialSize.X / 2, hy = area.InitialSize.Y / 2;
            var vertices = new List<Vector2f>
            {
                new Vector2f(c.X - hx, c.Y - hy), new Vector2f(c.X + hx, c.Y - hy),
                new Vector2f(c.X + hx, c.Y + hy), new Vector2f(c.X - hx, c.Y + hy),
            };
            AreaEditor = new PolygonEditState();
            AreaEditor.Initialize(vertices, area.MaxAreaEdgeSize.Value);
        }
    }
}

namespace Mafi.Unity.Ui.World
{
    /// <summary>The world map; shows the status of the player's fleet.</summary>
    public partial class WorldMapWindow : Window
    {
        public WorldMapWindow(TravelingFleetManager fleetManager) : base(new LocStrFormatted("World map"), true)
        {
            StatusPanel = new ShipStatusPanel(fleetManager);
            Body.Add(StatusPanel);
        }

        public ShipStatusPanel StatusPanel { get; }

        public partial class ShipStatusPanel : PanelWithHeader
        {
            private readonly TravelingFleetManager m_fleetManager;
            private readonly Label m_status = new Label(LocStrFormatted.Empty);

            public ShipStatusPanel(TravelingFleetManager fleetManager)
            {
                m_fleetManager = fleetManager;
                Title(new LocStrFormatted("Ship"));
                BodyAdd(m_status);
                refresh();
                Schedule.Execute(refresh).Every(1000);
            }

            public string StatusText => m_status.Text;

            private void refresh()
            {
                m_status.Value(new LocStrFormatted(m_fleetManager.TravelingFleet == null ? "No ship"
                    : m_fleetManager.Destination != null ? "Traveling" : "Idle"));
            }
        }
    }
}
