// Stand-in for the host game (not the game's code): renderers and overlays (designations, tower area status,
// layout entities, resource bars). Nothing is drawn: each keeps what it would draw.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi;
using Mafi.Collections;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Localization;
using Mafi.Unity.Rendering.Instancing;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Library;
using Mafi.Unity.Utils;
using UnityEngine;

namespace Mafi.Unity.Rendering.Instancing
{
    /// <summary>One instance drawn by an instanced renderer.</summary>
    public partial struct InstanceData
    {
        public IStaticEntity Entity;
        public ColorRgba Color;
        public InstanceData(IStaticEntity entity, ColorRgba color) { Entity = entity; Color = color; }
    }
}

namespace Mafi.Unity.Terrain.Designation
{
    /// <summary>Draws terrain designations while at least one user has activated it.</summary>
    public partial class TerrainDesignationsRenderer
    {
        private int m_activeCount;

        public bool IsShown => m_activeCount > 0;
        public bool IsRendering { get; private set; }
        public int RenderedFrames { get; private set; }

        public IActivator CreateActivator() => new CallbackActivator(on => m_activeCount += on ? 1 : -1);

        /// <summary>One render frame (host-only frame step).</summary>
        public void RenderUpdate() => renderUpdate(); // host-only

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void renderUpdate()
        {
            IsRendering = IsShown;
            if (IsRendering) RenderedFrames++;
        }
    }
}

namespace Mafi.Unity.Entities.Static
{
    /// <summary>Draws layout entities in instanced chunks; blueprints get their own colour.</summary>
    public partial class InstancedChunkBasedLayoutEntitiesRenderer
    {
        public static readonly ColorRgba BLUEPRINT_COLOR = new ColorRgba(80, 160, 255, 128);
        public static readonly ColorRgba PAUSED_BLUEPRINT_COLOR = new ColorRgba(128, 128, 128, 128);

        private readonly Lyst<InstanceData> m_instances = new Lyst<InstanceData>();

        public IReadOnlyList<InstanceData> Instances => m_instances;

        public void AddEntity(IStaticEntity entity) => m_instances.Add(new InstanceData(entity, ColorRgba.White)); // host-only

        /// <summary>Recomputes each instance's colour (host-only frame step).</summary>
        public void RenderUpdate() // host-only
        {
            for (int i = 0; i < m_instances.Count; i++)
            {
                IStaticEntity e = m_instances[i].Entity;
                m_instances[i] = new InstanceData(e, GetBlueprintColor(e, out ColorRgba c) ? c : ColorRgba.White);
            }
        }

        /// <summary>True when the entity is still a blueprint (under construction); gives its colour.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetBlueprintColor(IStaticEntity entity, out ColorRgba color)
        {
            var progress = entity.ConstructionProgress;
            if (progress.IsNone)
            {
                color = default;
                return false;
            }
            color = progress.Value.IsPaused ? PAUSED_BLUEPRINT_COLOR : BLUEPRINT_COLOR;
            return true;
        }
    }
}

namespace Mafi.Unity.Mine
{
    /// <summary>A line drawn in the world (the outline of a tower's area).</summary>
    public partial class TowerAreaLine
    {
        public float Width { get; private set; } = 0.5f;
        public Color Color { get; private set; } = Color.white;
        public Vector3[] Points { get; set; } = new Vector3[0];

        public void SetWidth(float width) => Width = width;
        public void SetColor(Color color) => Color = color;
    }

    /// <summary>A status panel over each tower's area, with a line from the tower to the area.</summary>
    public partial class TowerAreaStatusOverlay
    {
        private class TowerOverlayData
        {
            public LayoutEntity Tower = null!;
            public LayoutEntity LayoutEntity = null!;
            public PanelWithHeader Panel = null!;
            public TowerAreaLine? Line;
            public Vector3 Centroid;
            public Vector3 AreaCenterWorld;
        }

        private readonly UiRoot m_uiRoot;
        private readonly Lyst<TowerOverlayData> m_overlayData = new Lyst<TowerOverlayData>();

        public TowerAreaStatusOverlay(UiRoot uiRoot) { m_uiRoot = uiRoot; }

        public int TowersCount => m_overlayData.Count;

        /// <summary>A tower was built (host-only world event); its area centroid in world space.</summary>
        public void AddTower(LayoutEntity tower, Vector3 centroid) => addTower(tower, centroid); // host-only

        /// <summary>One render frame (host-only frame step).</summary>
        public void RenderUpdate() => renderUpdate(); // host-only

        public TowerAreaLine? LineOf(int index) => m_overlayData[index].Line;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void addTower(LayoutEntity tower, Vector3 centroid)
        {
            var panel = new PanelWithHeader();
            panel.BodyAdd(new Icon("Assets/Unity/UserInterface/Toolbar/Mining.svg"));
            panel.BodyAdd(new Label(new LocStrFormatted(tower.Prototype.Id.ToString())));
            panel.RootElement.style.position = UnityEngine.UIElements.Position.Absolute;
            m_uiRoot.AddToLayer(UiLayer.HUD, panel);
            var data = new TowerOverlayData
            {
                Tower = tower,
                LayoutEntity = tower,
                Panel = panel,
                Line = new TowerAreaLine(),
                Centroid = centroid,
            };
            data.AreaCenterWorld = computeLabelPosition(tower, tower, centroid);
            m_overlayData.Add(data);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void renderUpdate()
        {
            foreach (TowerOverlayData d in m_overlayData)
            {
                d.Panel.RootElement.style.left = d.AreaCenterWorld.x;
                d.Panel.RootElement.style.top = d.AreaCenterWorld.z;
                if (d.Line != null)
                    d.Line.Points = new[] { towerWorldPosition(d.Tower), d.AreaCenterWorld };
            }
        }

        private Vector3 computeLabelPosition(LayoutEntity tower, LayoutEntity layoutEntity, Vector3 centroid)
        {
            if (isLabelAboveTower(tower, layoutEntity, centroid))
                return towerWorldPosition(layoutEntity) + new Vector3(0f, 20f, 0f);
            return centroid + new Vector3(0f, 5f, 0f);
        }

        /// <summary>The label goes over the tower when the area's centroid is close to it.</summary>
        private static bool isLabelAboveTower(LayoutEntity tower, LayoutEntity layoutEntity, Vector3 centroid)
        {
            Vector3 p = towerWorldPosition(layoutEntity);
            float dx = p.x - centroid.x, dz = p.z - centroid.z;
            return dx * dx + dz * dz < 20f * 20f;
        }

        private static Vector3 towerWorldPosition(LayoutEntity e) => new Vector3(e.CenterTile.X, 0f, e.CenterTile.Y);
    }
}

namespace Mafi.Unity.InputControl.ResVis
{
    /// <summary>The resource overlay: bars over terrain chunks for each product the player chose to see.</summary>
    public partial class ResVisBarsRenderer
    {
        private readonly Dict<ProductProto, int> m_productsVisibility = new Dict<ProductProto, int>();
        private readonly Dict<ProductProto, Set<Chunk2i>> m_chunksWithProducts = new Dict<ProductProto, Set<Chunk2i>>();

        public bool IsActive { get; private set; }

        public void SetActive(bool isActive) => IsActive = isActive;

        /// <summary>Shows or hides one product's bars; several users can ask for the same product.</summary>
        public void SetProductVisible(ProductProto product, bool visible)
        {
            m_productsVisibility.TryGetValue(product, out int count);
            count += visible ? 1 : -1;
            m_productsVisibility[product] = count < 0 ? 0 : count;
        }

        public bool IsProductVisible(ProductProto product) => m_productsVisibility.TryGetValue(product, out int c) && c > 0;

        /// <summary>A chunk holds a resource (the game computes this from the terrain).</summary>
        public void AddChunkWithProduct(ProductProto product, Chunk2i chunk) // host-only
        {
            if (!m_chunksWithProducts.TryGetValue(product, out Set<Chunk2i>? set))
                m_chunksWithProducts[product] = set = new Set<Chunk2i>();
            set.Add(chunk);
        }
    }
}
