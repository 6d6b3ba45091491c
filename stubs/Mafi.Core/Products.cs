// Stand-in for the host game (not the game's code): products and their statistics (Mafi.Core.Products, Mafi.Core.Stats).
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Prototypes;
using Mafi.Core.Stats;

namespace Mafi.Core.Products
{
    /// <summary>A product: something that can be stored and moved.</summary>
    public partial class ProductProto : Proto
    {
        /// <summary>How a product is shown.</summary>
        public partial class Gfx
        {
            public string IconPath { get; }
            public ColorRgba ResourcesVizColor { get; }
            public Gfx(string iconPath, ColorRgba resourcesVizColor = default) { IconPath = iconPath; ResourcesVizColor = resourcesVizColor; }
        }

        public Gfx Graphics { get; }
        public bool IsStorable { get; }

        public ProductProto(ProtoId id, Str strings, Gfx graphics, bool isStorable = true) : base(id, strings)
        {
            Graphics = graphics;
            IsStorable = isStorable;
        }
        public ProductProto(string id, bool isStorable = true) : this(new ProtoId(id), Str.FromName(id, id), new Gfx("Assets/Products/" + id + ".png"), isStorable) { } // host-only
    }

    /// <summary>A loose product (ore, dirt...): can lie on and be mined from the terrain.</summary>
    public partial class LooseProductProto : ProductProto
    {
        public bool CanBeOnTerrain { get; }
        public LooseProductProto(ProtoId id, Str strings, Gfx graphics, bool canBeOnTerrain) : base(id, strings, graphics) { CanBeOnTerrain = canBeOnTerrain; }
        public LooseProductProto(string id, bool canBeOnTerrain = true, ColorRgba vizColor = default) // host-only
            : this(new ProtoId(id), Str.FromName(id, id), new Gfx("Assets/Products/" + id + ".png", vizColor), canBeOnTerrain) { }
    }

    /// <summary>A product that is not physical (e.g. electricity); not storable.</summary>
    public partial class VirtualProductProto : ProductProto
    {
        public VirtualProductProto(ProtoId id, Str strings, Gfx graphics) : base(id, strings, graphics, isStorable: false) { }
        public VirtualProductProto(string id) : base(id, isStorable: false) { } // host-only
    }

    /// <summary>Statistics of one product.</summary>
    public partial class ProductStats
    {
        public ProductProto Product { get; }
        public QuantityLarge StoredAvailableQuantity { get; private set; }
        public QuantityLarge StoredUnavailableQuantity { get; private set; }
        public QuantityLarge StoredQuantityTotal => StoredAvailableQuantity + StoredUnavailableQuantity;
        public ItemMaxStats<QuantityLarge> StoredQuantityTotalStats { get; } = new ItemMaxStats<QuantityLarge>();

        public ProductStats(ProductProto product) { Product = product; }

        public void StoredAvailableQuantityChange(Quantity diff, bool notifyChange)
        {
            StoredAvailableQuantity = new QuantityLarge(StoredAvailableQuantity.Value + diff.Value);
            if (notifyChange) StoredQuantityTotalStats.Add(StoredQuantityTotal);
        }

        public void StoredUnavailableQuantityChange(Quantity diff) // host-only
            => StoredUnavailableQuantity = new QuantityLarge(StoredUnavailableQuantity.Value + diff.Value);
    }

    public partial interface IProductsManager
    {
        IEnumerable<ProductStats> ProductStats { get; }
        ProductStats GetStatsFor(ProductProto product);
    }

    /// <summary>Keeps one ProductStats per product.</summary>
    public partial class ProductsManager : IProductsManager
    {
        private readonly Dictionary<ProductProto, ProductStats> m_stats = new Dictionary<ProductProto, ProductStats>();

        public ProductsManager(ProtosDb protosDb)
        {
            foreach (var p in protosDb.All<ProductProto>()) m_stats[p] = new ProductStats(p);
        }

        public IEnumerable<ProductStats> ProductStats => m_stats.Values;

        public ProductStats GetStatsFor(ProductProto product)
        {
            if (!m_stats.TryGetValue(product, out var s)) m_stats[product] = s = new ProductStats(product);
            return s;
        }
    }
}

namespace Mafi.Core.Stats
{
    /// <summary>Records values per period and keeps the maximum.</summary>
    public partial class ItemMaxStats<T> where T : struct, IComparable<T>
    {
        private readonly List<T> m_values = new List<T>();
        public IReadOnlyList<T> Values => m_values;
        public T Current => m_values.Count == 0 ? default : m_values[m_values.Count - 1];
        public T Max => m_values.Count == 0 ? default : m_values.Max();
        public void Add(T value) => m_values.Add(value);
    }
}

namespace Mafi.Core
{
    using Mafi.Core.Products;

    /// <summary>A product with a quantity.</summary>
    public readonly partial struct ProductQuantity : IEquatable<ProductQuantity>
    {
        public readonly ProductProto Product;
        public readonly Quantity Quantity;
        public ProductQuantity(ProductProto product, Quantity quantity) { Product = product; Quantity = quantity; }
        public bool IsEmpty => Product == null || Quantity.IsZero;
        public bool Equals(ProductQuantity o) => ReferenceEquals(Product, o.Product) && Quantity == o.Quantity;
        public override bool Equals(object? o) => o is ProductQuantity pq && Equals(pq);
        public override int GetHashCode() => HashCode.Combine(Product, Quantity);
        public override string ToString() => $"{Quantity} {Product?.Strings.Name}";
    }
}
