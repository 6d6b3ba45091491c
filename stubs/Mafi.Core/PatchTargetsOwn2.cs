// Stand-in for the host game (not the game's code): the members that the mod's steam storage and
// auto ship delivery patches reach (storage protos' allowed products, world map mine cargo, fleet
// destination).
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Core.Products;
using Mafi.Core.World.Entities;

namespace Mafi.Core.Buildings.Storages
{
    public partial class StorageProto
    {
        /// <summary>The products a storage of this proto may hold.</summary>
        private readonly Set<ProductProto> m_allowedProducts = new Set<ProductProto>();

        public bool CanStore(ProductProto product) => m_allowedProducts.Contains(product);
        public void AllowProduct(ProductProto product) => m_allowedProducts.Add(product); // host-only
    }
}

namespace Mafi.Core.World
{
    public partial class TravelingFleetManager
    {
        /// <summary>Where the fleet was sent; null while it waits.</summary>
        public WorldMapLocation? Destination { get; private set; }

        public bool TrySendFleetTo(WorldMapLocation location)
        {
            if (!HasFleet || location == null || Destination != null) return false;
            Destination = location;
            return true;
        }
    }
}

namespace Mafi.Core.World.Entities
{
    public partial class WorldMapMine
    {
        /// <summary>Mined cargo waiting for a ship.</summary>
        public Quantity CargoWaiting { get; private set; }

        /// <summary>One round of the mine's production (the game runs it from its sim step).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProduceCargo(Quantity quantity)
        {
            if (!IsRepaired) return;
            CargoWaiting = new Quantity(CargoWaiting.Value + quantity.Value);
        }
    }
}
