// Stand-in for the host game (not the game's code): terrain, its materials and designations (Mafi.Core.Terrain*).
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;

namespace Mafi.Core.Terrain
{
    /// <summary>Index of a tile in the terrain's flat arrays.</summary>
    public readonly partial struct TileIndex : IEquatable<TileIndex>
    {
        public readonly int Value;
        public TileIndex(int value) { Value = value; }
        public bool Equals(TileIndex o) => Value == o.Value;
        public override bool Equals(object? o) => o is TileIndex t && Equals(t);
        public override int GetHashCode() => Value;
    }

    /// <summary>Compact id of a terrain material (index into the material list).</summary>
    public readonly partial struct TerrainMaterialSlimId : IEquatable<TerrainMaterialSlimId>
    {
        public readonly byte Value;
        public TerrainMaterialSlimId(byte value) { Value = value; }
        public bool Equals(TerrainMaterialSlimId o) => Value == o.Value;
        public override bool Equals(object? o) => o is TerrainMaterialSlimId t && Equals(t);
        public override int GetHashCode() => Value;
    }

    /// <summary>A material the terrain is made of.</summary>
    public partial class TerrainMaterialProto : Proto
    {
        public partial class Gfx
        {
            public ColorRgba Color { get; }
            public Gfx(ColorRgba color) { Color = color; }
        }

        public LooseProductProto? MinedProduct { get; }
        public Gfx Graphics { get; }

        public TerrainMaterialProto(ProtoId id, Str strings, LooseProductProto? minedProduct, Gfx graphics) : base(id, strings)
        {
            MinedProduct = minedProduct;
            Graphics = graphics;
        }
        public TerrainMaterialProto(string id, LooseProductProto? minedProduct, ColorRgba color = default) // host-only
            : this(new ProtoId(id), Str.FromName(id, id), minedProduct, new Gfx(color)) { }
    }

    /// <summary>One layer of material in a terrain column.</summary>
    public readonly partial struct TerrainLayer
    {
        public readonly TerrainMaterialSlimId SlimId;
        public readonly ThicknessTilesF Thickness;
        public readonly bool IsNone;
        public TerrainLayer(TerrainMaterialSlimId slimId, ThicknessTilesF thickness) { SlimId = slimId; Thickness = thickness; IsNone = false; }
        public static readonly TerrainLayer None = default;
    }

    /// <summary>A rectangle of tiles.</summary>
    public readonly partial struct RectangleTerrainArea2i
    {
        public readonly Tile2i Origin;
        public readonly RelTile2i Size;
        public RectangleTerrainArea2i(Tile2i origin, RelTile2i size) { Origin = origin; Size = size; }
        public bool Contains(Tile2i t) => t.X >= Origin.X && t.Y >= Origin.Y && t.X < Origin.X + Size.X && t.Y < Origin.Y + Size.Y;
        public override string ToString() => $"{Origin} + {Size}";
    }

    /// <summary>The terrain: heights, material layers and ocean per tile.</summary>
    public partial class TerrainManager
    {
        public const int DEFAULT_SIZE = 256;
        private readonly Event<Tile2iAndIndex> m_heightChanged = new Event<Tile2iAndIndex>();
        private readonly List<TerrainMaterialProto> m_materials = new List<TerrainMaterialProto>();
        private HeightTilesF[] m_heights = Array.Empty<HeightTilesF>();
        private List<TerrainLayer>[] m_layers = Array.Empty<List<TerrainLayer>>();
        private bool[] m_ocean = Array.Empty<bool>();

        public RectangleTerrainArea2i TerrainArea { get; private set; }
        public TerrainMaterialProto Bedrock { get; }
        public ImmutableArray<LooseProductProto> MinedProducts { get; private set; }
        public Event<Tile2iAndIndex> HeightChanged => m_heightChanged;
        public HeightTilesF OceanSurfaceHeight { get; set; } = HeightTilesF.Zero;

        public TerrainManager(ProtosDb protosDb)
        {
            m_materials.AddRange(protosDb.All<TerrainMaterialProto>());
            Bedrock = m_materials.FirstOrDefault(m => m.Id.Value == "Bedrock") ?? new TerrainMaterialProto("Bedrock", null);
            if (!m_materials.Contains(Bedrock)) m_materials.Add(Bedrock);
            MinedProducts = m_materials.Where(m => m.MinedProduct != null).Select(m => m.MinedProduct!).Distinct().ToImmutableArray();
            Resize(DEFAULT_SIZE, DEFAULT_SIZE);
        }

        /// <summary>Resets the terrain to the given size, all at height 0 with no layers.</summary>
        public void Resize(int width, int height) // host-only
        {
            TerrainArea = new RectangleTerrainArea2i(new Tile2i(0, 0), new RelTile2i(width, height));
            m_heights = new HeightTilesF[width * height];
            m_layers = new List<TerrainLayer>[width * height];
            m_ocean = new bool[width * height];
        }

        public bool IsValidCoord(Tile2i t) => TerrainArea.Contains(t);
        public TileIndex GetTileIndex(Tile2i t) => new TileIndex((t.Y - TerrainArea.Origin.Y) * TerrainArea.Size.X + (t.X - TerrainArea.Origin.X));
        public Tile2iAndIndex ExtendTileIndex(Tile2i t) => new Tile2iAndIndex(t, GetTileIndex(t).Value);
        public HeightTilesF GetHeight(TileIndex index) => m_heights[index.Value];
        public HeightTilesF GetHeight(Tile2i t) => GetHeight(GetTileIndex(t));
        public bool IsOcean(Tile2i t) => IsValidCoord(t) && m_ocean[GetTileIndex(t).Value];

        public HeightTilesF GetHeightOrJustAboveOceanSurface(Tile2i t)
        {
            if (!IsValidCoord(t)) return OceanSurfaceHeight;
            var h = GetHeight(t);
            return IsOcean(t) && h < OceanSurfaceHeight ? OceanSurfaceHeight : h;
        }

        /// <summary>Layers of a tile from the top down.</summary>
        public IEnumerable<TerrainLayer> EnumerateLayers(TileIndex index)
            => (IEnumerable<TerrainLayer>?)m_layers[index.Value] ?? Array.Empty<TerrainLayer>();

        public TerrainMaterialProto ResolveSlimMaterial(TerrainMaterialSlimId slimId) => m_materials[slimId.Value];

        public TerrainMaterialSlimId GetSlimId(TerrainMaterialProto material) // host-only
        {
            int i = m_materials.IndexOf(material);
            if (i < 0)
            {
                m_materials.Add(material);
                i = m_materials.Count - 1;
                if (material.MinedProduct != null && !MinedProducts.Contains(material.MinedProduct))
                    MinedProducts = MinedProducts.Append(material.MinedProduct).ToImmutableArray();
            }
            return new TerrainMaterialSlimId((byte)i);
        }

        /// <summary>Sets a tile's height and layers (top first) and fires HeightChanged.</summary>
        public void SetColumn(Tile2i t, HeightTilesF height, params (TerrainMaterialProto Material, ThicknessTilesF Thickness)[] layersTopDown) // host-only
        {
            var idx = GetTileIndex(t);
            m_heights[idx.Value] = height;
            m_layers[idx.Value] = layersTopDown.Select(l => new TerrainLayer(GetSlimId(l.Material), l.Thickness)).ToList();
            m_heightChanged.Invoke(new Tile2iAndIndex(t, idx.Value));
        }

        public void SetOcean(Tile2i t, bool isOcean) => m_ocean[GetTileIndex(t).Value] = isOcean; // host-only
    }
}

namespace Mafi.Core.Terrain.Resources
{
    /// <summary>Answers which resources lie under the terrain.</summary>
    public partial class TerrainResourcesProvider
    {
        public TerrainManager TerrainManager { get; }
        public TerrainResourcesProvider(TerrainManager terrainManager) { TerrainManager = terrainManager; }
    }
}

namespace Mafi.Core.Terrain.Designation
{
    /// <summary>Terrain designations (mining, dumping, levelling areas).</summary>
    public partial class TerrainDesignationsManager
    {
        public const int DESIGNATION_SIZE = 4;

        /// <summary>
        /// Returns the designation origins covering the rectangle between two tiles, the rectangle
        /// being clamped to at most 192 tiles per side from `from`.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Lyst<Tile2i> GetCanonicalDesignationRange(Tile2i from, Tile2i to)
        {
            int maxRange = 192;
            int dx = Math.Clamp(to.X - from.X, -maxRange, maxRange);
            int dy = Math.Clamp(to.Y - from.Y, -maxRange, maxRange);
            int minX = Math.Min(from.X, from.X + dx), maxX = Math.Max(from.X, from.X + dx);
            int minY = Math.Min(from.Y, from.Y + dy), maxY = Math.Max(from.Y, from.Y + dy);
            var result = new Lyst<Tile2i>();
            for (int y = Floor(minY); y <= maxY; y += DESIGNATION_SIZE)
                for (int x = Floor(minX); x <= maxX; x += DESIGNATION_SIZE)
                    result.Add(new Tile2i(x, y));
            return result;
        }

        private static int Floor(int v) => (int)Math.Floor(v / (double)DESIGNATION_SIZE) * DESIGNATION_SIZE;
    }

    /// <summary>Remembers which entities a vehicle failed to reach.</summary>
    public partial class UnreachableTerrainDesignationsManager
    {
        private readonly HashSet<(Vehicle, IStaticEntity)> m_unreachable = new HashSet<(Vehicle, IStaticEntity)>();
        public bool HasUnreachableEntity(Vehicle vehicle, IStaticEntity entity) => m_unreachable.Contains((vehicle, entity));
        public void MarkUnreachable(Vehicle vehicle, IStaticEntity entity) => m_unreachable.Add((vehicle, entity)); // host-only
        public void Clear() => m_unreachable.Clear();
    }
}
