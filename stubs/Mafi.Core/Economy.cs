// Stand-in for the host game (not the game's code): assets and global product buffers (Mafi.Core.Economy).
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;

namespace Mafi.Core.Economy
{
    /// <summary>A price or cost: a list of products with quantities.</summary>
    public readonly partial struct AssetValue
    {
        private readonly ImmutableArray<ProductQuantity> m_products;
        public AssetValue(params ProductQuantity[] products) { m_products = ImmutableArray.Create(products); }
        public static readonly AssetValue Empty = new AssetValue();
        public ImmutableArray<ProductQuantity> Products => m_products;
        public bool IsEmpty => m_products.All(p => p.IsEmpty);
        public bool IsNotEmpty => !IsEmpty;
        public override string ToString() => string.Join(", ", m_products.Select(p => p.ToString()));
    }

    /// <summary>Gives and takes products from the buffers that feed the global pool.</summary>
    public partial interface IAssetTransactionManager
    {
        void AddGlobalBuffer(IProductBufferReadOnly buffer);
        void RemoveGlobalBuffer(IProductBufferReadOnly buffer);
        Quantity GetAvailableQuantity(ProductProto product);
    }

    public partial class AssetTransactionManager : IAssetTransactionManager
    {
        private sealed class GlobalBuffer
        {
            public readonly IProductBufferReadOnly Buffer;
            public GlobalBuffer(IProductBufferReadOnly buffer) { Buffer = buffer; }
        }

        private readonly Lyst<GlobalBuffer> m_providerBuffers = new Lyst<GlobalBuffer>();

        public void AddGlobalBuffer(IProductBufferReadOnly buffer) => m_providerBuffers.Add(new GlobalBuffer(buffer));
        public void RemoveGlobalBuffer(IProductBufferReadOnly buffer) => m_providerBuffers.RemoveAll(g => g.Buffer == buffer);
        public Quantity GetAvailableQuantity(ProductProto product)
            => new Quantity(m_providerBuffers.Where(g => g.Buffer.Product == product).Sum(g => g.Buffer.Quantity.Value));
    }
}
