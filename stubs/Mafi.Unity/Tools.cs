// Stand-in for the host game (not the game's code): tool controllers (terrain designation, area removal,
// upgrade tool, entity delete) and the polygon area editor.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Entities.Static;
using Mafi.Core.Input;
using Mafi.Core.Terrain.Designation;

namespace Mafi.Unity.Ui.Controllers.Designations
{
    /// <summary>Drag a rectangle to designate (or undesignate) terrain; the rectangle's side is limited.</summary>
    public partial class TerrainDesignationController : IUnityInputController
    {
        private static readonly RelTile1i MAX_AREA_SIZE_ADD = new RelTile1i(191);
        private static readonly RelTile1i MAX_AREA_SIZE_REMOVE = new RelTile1i(191);

        private readonly Set<Tile2i> m_designated = new Set<Tile2i>();
        private Lyst<Tile2i> m_preview = new Lyst<Tile2i>();
        private Tile2i m_areaStart;
        private Tile2i m_areaEnd;
        private bool m_isDragging;
        private bool m_isRemoving;

        public bool IsActive { get; private set; }
        public Tile2i AreaStart => m_areaStart;
        public Tile2i AreaEnd => m_areaEnd;
        public IReadOnlyCollection<Tile2i> DesignatedOrigins => m_designated;
        public IReadOnlyList<Tile2i> PreviewOrigins => m_preview;

        public void Activate() => IsActive = true;
        public void Deactivate() { IsActive = false; m_isDragging = false; m_preview = new Lyst<Tile2i>(); }

        /// <summary>The player pressed the mouse on a tile (host-only input).</summary>
        public void StartDrag(Tile2i tile, bool remove) // host-only
        {
            m_isDragging = true;
            m_isRemoving = remove;
            m_areaStart = tile;
            m_areaEnd = new Tile2i(int.MinValue, int.MinValue);
            m_preview = new Lyst<Tile2i>();
            DragTo(tile);
        }

        /// <summary>The mouse moved to a tile while pressed (host-only input).</summary>
        public void DragTo(Tile2i tile) // host-only
        {
            if (!m_isDragging) return;
            if (m_isRemoving) handleUndesignation(tile);
            else handleDesignation(tile);
        }

        /// <summary>The mouse was released: the previewed designations are applied.</summary>
        public void EndDrag() // host-only
        {
            if (!m_isDragging) return;
            m_isDragging = false;
            foreach (Tile2i t in m_preview)
            {
                if (m_isRemoving) m_designated.Remove(t);
                else m_designated.Add(t);
            }
            m_preview = new Lyst<Tile2i>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void handleDesignation(Tile2i tile)
        {
            if (computeDesignationEnd(tile, MAX_AREA_SIZE_ADD))
                m_preview = TerrainDesignationsManager.GetCanonicalDesignationRange(m_areaStart, m_areaEnd);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void handleUndesignation(Tile2i tile)
        {
            if (computeDesignationEnd(tile, MAX_AREA_SIZE_REMOVE))
                m_preview = TerrainDesignationsManager.GetCanonicalDesignationRange(m_areaStart, m_areaEnd);
        }

        /// <summary>Moves the area's end to the tile, clamped to the max side; false when it did not change.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool computeDesignationEnd(Tile2i endTile, RelTile1i maxSize)
        {
            int max = maxSize.Value;
            Tile2i clamped = new Tile2i(
                Math.Clamp(endTile.X, m_areaStart.X - max, m_areaStart.X + max),
                Math.Clamp(endTile.Y, m_areaStart.Y - max, m_areaStart.Y + max));
            if (clamped == m_areaEnd) return false;
            m_areaEnd = clamped;
            return true;
        }
    }
}

namespace Mafi.Unity.Ui.Controllers.Tools
{
    /// <summary>Demolish by area: drag a rectangle whose side is limited.</summary>
    public partial class AreaRemovalHandler
    {
        private static readonly RelTile1i MAX_AREA_EDGE_SIZE = new RelTile1i(512);

        private Tile2i? m_dragStart;

        public Tile2i AreaMin { get; private set; }
        public Tile2i AreaMax { get; private set; }

        public void StartDrag(Tile2i tile) { m_dragStart = tile; AreaMin = tile; AreaMax = tile; } // host-only
        public void EndDrag() => m_dragStart = null; // host-only

        /// <summary>Updates the selected area from the hovered tile; true while an area is being dragged.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryHandleHover(Tile2i hoverTile)
        {
            if (m_dragStart == null) return false;
            Tile2i start = m_dragStart.Value;
            RelTile1i maxSize = MAX_AREA_EDGE_SIZE;
            int max = maxSize.Value;
            int x = Math.Clamp(hoverTile.X, start.X - max + 1, start.X + max - 1);
            int y = Math.Clamp(hoverTile.Y, start.Y - max + 1, start.Y + max - 1);
            AreaMin = new Tile2i(Math.Min(start.X, x), Math.Min(start.Y, y));
            AreaMax = new Tile2i(Math.Max(start.X, x), Math.Max(start.Y, y));
            return true;
        }
    }

    /// <summary>Selects a rectangle of tiles whose sides are at most the edge size limit.</summary>
    public partial class AreaSelectionTool
    {
        public static readonly RelTile1i DEFAULT_EDGE_SIZE_LIMIT = new RelTile1i(100);

        public RelTile1i EdgeSizeLimit { get; private set; } = DEFAULT_EDGE_SIZE_LIMIT;
        public Tile2i AreaMin { get; private set; }
        public Tile2i AreaMax { get; private set; }

        public void SetEdgeSizeLimit(RelTile1i limit) => EdgeSizeLimit = limit;

        public void Select(Tile2i start, Tile2i end)
        {
            int max = EdgeSizeLimit.Value;
            int x = Math.Clamp(end.X, start.X - max + 1, start.X + max - 1);
            int y = Math.Clamp(end.Y, start.Y - max + 1, start.Y + max - 1);
            AreaMin = new Tile2i(Math.Min(start.X, x), Math.Min(start.Y, y));
            AreaMax = new Tile2i(Math.Max(start.X, x), Math.Max(start.Y, y));
        }
    }

    /// <summary>A tool that works on a selected area.</summary>
    public abstract partial class BaseAreaSelectionToolController : IUnityInputController
    {
        private readonly AreaSelectionTool m_areaSelectionTool = new AreaSelectionTool();

        public AreaSelectionTool AreaSelection => m_areaSelectionTool;
        public bool IsActive { get; private set; }

        public virtual void Activate()
        {
            IsActive = true;
            m_areaSelectionTool.SetEdgeSizeLimit(AreaSelectionTool.DEFAULT_EDGE_SIZE_LIMIT);
        }

        public virtual void Deactivate() => IsActive = false;
    }

    public partial class UpgradeToolInputController : BaseAreaSelectionToolController
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Activate() => base.Activate();
    }

    /// <summary>The demolish tool: each picked entity gets a deconstruction command.</summary>
    public partial class DeleteEntityInputController : IUnityInputController
    {
        private readonly IInputScheduler m_inputScheduler;

        public DeleteEntityInputController(IInputScheduler inputScheduler) { m_inputScheduler = inputScheduler; }

        public bool IsActive { get; private set; }
        public void Activate() => IsActive = true;
        public void Deactivate() => IsActive = false;

        /// <summary>The player picked an entity to demolish (host-only input).</summary>
        public void DemolishEntity(EntityId entityId) // host-only
        {
            scheduleCommand(new StartDeconstructionOfStaticEntityCmd(entityId));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void scheduleCommand(IInputCommand cmd)
        {
            m_inputScheduler.ScheduleInputCmd(cmd);
        }
    }
}

namespace Mafi.Unity.Ui.Controllers
{
    /// <summary>Edits a polygon area; each vertex stays within the max edge size of the others' bounding box.</summary>
    public partial class PolygonEditState
    {
        private readonly Lyst<Vector2f> m_vertices = new Lyst<Vector2f>();

        public Fix32 MaxEdgeSize { get; private set; }
        public IReadOnlyList<Vector2f> Vertices => m_vertices;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(IEnumerable<Vector2f> vertices, Fix32 maxEdgeSize)
        {
            m_vertices.Clear();
            m_vertices.AddRange(vertices);
            MaxEdgeSize = maxEdgeSize;
        }

        /// <summary>Drags one vertex; it is clamped to the allowed bounds.</summary>
        public Vector2f MoveVertex(int index, Vector2f position)
        {
            computeMaxBoundsFromBb(index, out Vector2f allowedMin, out Vector2f allowedMax);
            Fix32 x = position.X < allowedMin.X ? allowedMin.X : position.X > allowedMax.X ? allowedMax.X : position.X;
            Fix32 y = position.Y < allowedMin.Y ? allowedMin.Y : position.Y > allowedMax.Y ? allowedMax.Y : position.Y;
            Vector2f result = new Vector2f(x, y);
            m_vertices[index] = result;
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void computeMaxBoundsFromBb(int movedIndex, out Vector2f allowedMin, out Vector2f allowedMax)
        {
            Fix32 minX = Fix32.MaxValue, minY = Fix32.MaxValue, maxX = Fix32.MinValue, maxY = Fix32.MinValue;
            for (int i = 0; i < m_vertices.Count; i++)
            {
                if (i == movedIndex) continue;
                Vector2f v = m_vertices[i];
                if (v.X < minX) minX = v.X;
                if (v.Y < minY) minY = v.Y;
                if (v.X > maxX) maxX = v.X;
                if (v.Y > maxY) maxY = v.Y;
            }
            if (minX > maxX)
            {
                allowedMin = new Vector2f(Fix32.MinValue, Fix32.MinValue);
                allowedMax = new Vector2f(Fix32.MaxValue, Fix32.MaxValue);
                return;
            }
            allowedMin = new Vector2f(maxX - MaxEdgeSize, maxY - MaxEdgeSize);
            allowedMax = new Vector2f(minX + MaxEdgeSize, minY + MaxEdgeSize);
        }
    }
}
