// Stand-in for the host game (not the game's code): buildings (Mafi.Core.Buildings.*): storages,
// vehicle depots, mine towers, ore sorting plants, the shipyard, farms and forestry towers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;

namespace Mafi.Core.Buildings.Storages
{
    public partial class StorageBaseProto : LayoutEntityProto
    {
        /// <summary>Most a storage moves in or out per transfer.</summary>
        public Quantity TransferLimit;
        public readonly Quantity Capacity;
        public StorageBaseProto(string id, Quantity capacity, Quantity transferLimit) : base(id) // host-only
        {
            Capacity = capacity;
            TransferLimit = transferLimit;
        }
    }

    public partial class StorageProto : StorageBaseProto
    {
        public StorageProto(string id, Quantity capacity, Quantity transferLimit) : base(id, capacity, transferLimit) { } // host-only
    }

    public partial class UnitStorageProto : StorageProto
    {
        public UnitStorageProto(string id, Quantity capacity, Quantity transferLimit) : base(id, capacity, transferLimit) { } // host-only
    }

    public partial class LooseStorageProto : StorageProto
    {
        public LooseStorageProto(string id, Quantity capacity, Quantity transferLimit) : base(id, capacity, transferLimit) { } // host-only
    }

    public partial class FluidStorageProto : StorageProto
    {
        public FluidStorageProto(string id, Quantity capacity, Quantity transferLimit) : base(id, capacity, transferLimit) { } // host-only
    }

    /// <summary>A storage building whose logistics in/out can be switched off.</summary>
    public partial class StorageBase : LayoutEntity, IEntityWithSimpleLogisticsControl
    {
        public StorageBase(StorageBaseProto prototype, Tile2i centerTile) : base(prototype, centerTile) { } // host-only

        public new StorageBaseProto Prototype => (StorageBaseProto)base.Prototype;
        public bool IsLogisticsInputDisabled { get; private set; }
        public bool IsLogisticsOutputDisabled { get; private set; }
        public void SetLogisticsInputDisabled(bool disabled) => IsLogisticsInputDisabled = disabled;
        public void SetLogisticsOutputDisabled(bool disabled) => IsLogisticsOutputDisabled = disabled;
    }
}

namespace Mafi.Core.Buildings.VehicleDepots
{
    public partial class VehicleDepotProto : LayoutEntityProto
    {
        public readonly IReadOnlyList<EntityProto> BuildableEntities;
        public VehicleDepotProto(string id, IEnumerable<EntityProto> buildableEntities) : base(id) // host-only
        {
            BuildableEntities = buildableEntities.ToArray();
        }
    }

    /// <summary>A building vehicles are built at and spawn from.</summary>
    public abstract partial class VehicleDepotBase : LayoutEntity
    {
        protected VehicleDepotBase(VehicleDepotProto prototype, Tile2i centerTile) : base(prototype, centerTile) // host-only
        {
            SpawnDrivePosition = new Tile2i(centerTile.X, centerTile.Y + 4);
        }

        public new VehicleDepotProto Prototype => (VehicleDepotProto)base.Prototype;
        public Tile2i SpawnDrivePosition { get; }
    }

    public partial class VehicleDepot : VehicleDepotBase
    {
        private readonly Lyst<DrivingEntityProto> m_buildQueue = new Lyst<DrivingEntityProto>();
        private readonly Lyst<DrivingEntityProto> m_replaceQueue = new Lyst<DrivingEntityProto>();

        public VehicleDepot(VehicleDepotProto prototype, Tile2i centerTile) : base(prototype, centerTile) { } // host-only

        public IReadOnlyList<DrivingEntityProto> BuildQueue => m_buildQueue;
        public IReadOnlyList<DrivingEntityProto> ReplaceQueue => m_replaceQueue;

        public bool AddVehicleToBuildQueue(DrivingEntityProto proto)
        {
            if (!Prototype.BuildableEntities.Contains(proto)) return false;
            m_buildQueue.Add(proto);
            return true;
        }

        public void AddVehicleToReplaceQueue(DrivingEntityProto proto) => m_replaceQueue.Add(proto); // host-only

        /// <summary>Removes by an index into the replace queue followed by the build queue.</summary>
        public void RemoveVehicleFromBuildOrReplaceQueue(int index)
        {
            if (index < 0) return;
            if (index < m_replaceQueue.Count) m_replaceQueue.RemoveAt(index);
            else if (index - m_replaceQueue.Count < m_buildQueue.Count) m_buildQueue.RemoveAt(index - m_replaceQueue.Count);
        }
    }
}

namespace Mafi.Core.Buildings.Mine
{
    using Mafi.Core.Buildings.OreSorting;
    using Mafi.Core.Vehicles.Trucks.JobProviders;

    public partial class MineTowerProto : LayoutEntityProto
    {
        /// <summary>The mining area a new tower gets and how large it may grow.</summary>
        public readonly partial struct MineArea
        {
            public readonly RelTile2i Origin;
            public readonly RelTile2i InitialSize;
            public readonly RelTile1i MaxAreaEdgeSize;

            public MineArea(RelTile2i origin, RelTile2i initialSize, RelTile1i maxAreaEdgeSize)
            {
                Origin = origin;
                InitialSize = initialSize;
                MaxAreaEdgeSize = maxAreaEdgeSize;
            }
        }

        public MineArea Area;

        public MineTowerProto(string id, MineArea area) : base(id) { Area = area; } // host-only
    }

    /// <summary>The area a tower mines (an axis-aligned rectangle).</summary>
    public partial class MineTowerArea
    {
        public Tile2i Origin { get; private set; }
        public RelTile2i Size { get; private set; }
        public MineTowerArea(Tile2i origin, RelTile2i size) { Origin = origin; Size = size; }
        public Tile2i BoundingBoxCenter => new Tile2i(Origin.X + Size.X / 2, Origin.Y + Size.Y / 2);
        public bool Contains(Tile2i t) => t.X >= Origin.X && t.Y >= Origin.Y && t.X < Origin.X + Size.X && t.Y < Origin.Y + Size.Y;
        public void SetArea(Tile2i origin, RelTile2i size) { Origin = origin; Size = size; }
    }

    /// <summary>Gives mining trucks of one tower their jobs.</summary>
    public partial class MineTowerTrucksJobProvider : TruckJobProviderBase
    {
        public MineTower Tower { get; }
        public MineTowerTrucksJobProvider(MineTower tower, TruckJobProviderContext context) : base(context) { Tower = tower; }
    }

    /// <summary>A mine tower: designates mining within its area and dispatches trucks.</summary>
    public partial class MineTower : LayoutEntity
    {
        private readonly HashSet<ProductProto> m_dumpableProducts;
        private readonly HashSet<ProductProto> m_productsToNotifyIfCannotGetRidOf;
        private readonly Lyst<OreSortingPlant> m_assignedInputOreSorters = new Lyst<OreSortingPlant>();

        public MineTower(MineTowerProto prototype, Tile2i centerTile, TruckJobProviderContext trucksContext,
            IEnumerable<ProductProto> dumpableProducts, IEnumerable<ProductProto> productsToNotifyIfCannotGetRidOf) // host-only
            : base(prototype, centerTile)
        {
            var a = prototype.Area;
            Area = new MineTowerArea(new Tile2i(centerTile.X + a.Origin.X, centerTile.Y + a.Origin.Y), a.InitialSize);
            TrucksJobProvider = new MineTowerTrucksJobProvider(this, trucksContext);
            m_dumpableProducts = new HashSet<ProductProto>(dumpableProducts);
            m_productsToNotifyIfCannotGetRidOf = new HashSet<ProductProto>(productsToNotifyIfCannotGetRidOf);
        }

        public new MineTowerProto Prototype => (MineTowerProto)base.Prototype;
        public MineTowerArea Area { get; }
        private MineTowerTrucksJobProvider TrucksJobProvider { get; }
        public IEnumerable<OreSortingPlant> AssignedInputOreSorters => m_assignedInputOreSorters;
        public IReadOnlyCollection<ProductProto> DumpableProducts => m_dumpableProducts;
        public IReadOnlyCollection<ProductProto> ProductsToNotifyIfCannotGetRidOf => m_productsToNotifyIfCannotGetRidOf;

        public void AssignInputOreSorter(OreSortingPlant plant) => m_assignedInputOreSorters.Add(plant); // host-only
    }

    /// <summary>Keeps the list of mine towers.</summary>
    public partial class MineTowersManager
    {
        private readonly Lyst<MineTower> m_towers = new Lyst<MineTower>();

        public MineTowersManager(IEntitiesManager entitiesManager)
        {
            if (entitiesManager is EntitiesManager em)
                em.Track(e => { if (e is MineTower t) m_towers.Add(t); }, e => { if (e is MineTower t) m_towers.Remove(t); });
        }

        public IReadOnlyList<MineTower> Towers => m_towers;
    }
}

namespace Mafi.Core.Buildings.OreSorting
{
    using Mafi.Core.Vehicles.Trucks;

    /// <summary>Sorts mixed ore delivered by trucks.</summary>
    public partial class OreSortingPlant : LayoutEntity
    {
        private readonly HashSet<ProductProto> m_acceptedProducts;
        private readonly HashSet<IStaticEntity> m_assignedOutputs = new HashSet<IStaticEntity>();

        public OreSortingPlant(LayoutEntityProto prototype, Tile2i centerTile, IEnumerable<ProductProto> acceptedProducts) // host-only
            : base(prototype, centerTile)
        {
            m_acceptedProducts = new HashSet<ProductProto>(acceptedProducts);
        }

        public uint ZoneMask { get; set; } = uint.MaxValue;
        public bool AllowNonAssignedOutput { get; set; } = true;
        public IReadOnlyCollection<IStaticEntity> AssignedOutputs => m_assignedOutputs;
        public IReadOnlyCollection<ProductProto> AcceptedProducts => m_acceptedProducts;

        public void AssignOutput(IStaticEntity entity) => m_assignedOutputs.Add(entity); // host-only

        /// <summary>The plant accepts a truck when it sorts every product the truck carries.</summary>
        public void CanAcceptTruck(Truck truck, ref bool canAccept, ref int priority)
        {
            var products = new Lyst<ProductQuantity>();
            truck.Cargo.GetCargoProducts(products);
            canAccept = products.Count > 0 && products.All(p => m_acceptedProducts.Contains(p.Product));
            priority = canAccept ? 0 : int.MaxValue;
        }
    }

    public static partial class OreSortingCollectionExtensions
    {
        public static bool IsNotEmpty<T>(this IReadOnlyCollection<T> collection) => collection.Count > 0;
    }

    /// <summary>Keeps the list of ore sorting plants.</summary>
    public partial class OreSortingPlantsManager
    {
        private readonly Lyst<OreSortingPlant> m_sortingPlants = new Lyst<OreSortingPlant>();

        public OreSortingPlantsManager(IEntitiesManager entitiesManager)
        {
            if (entitiesManager is EntitiesManager em)
                em.Track(e => { if (e is OreSortingPlant p) m_sortingPlants.Add(p); }, e => { if (e is OreSortingPlant p) m_sortingPlants.Remove(p); });
        }

        public int PlantsCount => m_sortingPlants.Count;
    }
}

namespace Mafi.Core.Buildings.Shipyard
{
    using Mafi.Core.World.Entities;

    /// <summary>The shipyard: stores cargo for the ship and builds world entities from delivered products.</summary>
    public partial class Shipyard : LayoutEntity, IEntityWithSimUpdate
    {
        /// <summary>Lets vehicles pick up any stored cargo.</summary>
        private sealed class StoredCargoPriorityProvider : IOutputBufferPriorityProvider
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public BufferStrategy GetOutputPriority(OutputPriorityRequest request)
            {
                Quantity q = request.Buffer.Quantity;
                return q.Value > 0 ? new BufferStrategy(10, q) : BufferStrategy.Ignore;
            }
        }

        private readonly IVehicleBuffersRegistry m_vehicleBuffersRegistry;
        private readonly Dictionary<ProductProto, ProductBuffer> m_cargo = new Dictionary<ProductProto, ProductBuffer>();
        private readonly Lyst<ProductBuffer> m_worldEntityConstructBuffers = new Lyst<ProductBuffer>();
        private readonly StoredCargoPriorityProvider m_storedCargoPriorityProvider = new StoredCargoPriorityProvider();
        private readonly bool m_isPrimary;

        public Shipyard(LayoutEntityProto prototype, Tile2i centerTile, IVehicleBuffersRegistry vehicleBuffersRegistry,
            Quantity cargoCapacityPerProduct, bool isPrimary = true) : base(prototype, centerTile) // host-only
        {
            m_vehicleBuffersRegistry = vehicleBuffersRegistry;
            CargoCapacityPerProduct = cargoCapacityPerProduct;
            m_isPrimary = isPrimary;
        }

        public Quantity CargoCapacityPerProduct { get; }
        public Option<WorldMapEntity> WorldEntityToConstruct { get; private set; }
        public bool IsPrimary() => m_isPrimary;

        /// <summary>Stores what fits into the cargo; returns the quantity stored.</summary>
        public Quantity StoreProduct(ProductQuantity pq)
        {
            ProductBuffer buffer = getOrCreateCargoBufferFor(pq.Product);
            return pq.Quantity - buffer.StoreAsMuchAs(pq.Quantity);
        }

        public Quantity GetCargoQuantity(ProductProto product) => m_cargo.TryGetValue(product, out var b) ? b.Quantity : Quantity.Zero;

        private ProductBuffer getOrCreateCargoBufferFor(ProductProto product)
        {
            if (!m_cargo.TryGetValue(product, out ProductBuffer? buffer))
            {
                buffer = new ProductBuffer(CargoCapacityPerProduct, product);
                m_cargo.Add(product, buffer);
                m_vehicleBuffersRegistry.TryRegisterInputBuffer(this, buffer, StaticPriorityProvider.Ignore, true, true, false, false);
                m_vehicleBuffersRegistry.TryRegisterOutputBuffer(this, buffer, m_storedCargoPriorityProvider);
            }
            return buffer;
        }

        /// <summary>Starts building a world entity; its cost arrives into the construction buffers.</summary>
        public void StartConstruction(WorldMapEntity entity, IEnumerable<ProductQuantity> cost) // host-only
        {
            m_worldEntityConstructBuffers.Clear();
            foreach (var pq in cost) m_worldEntityConstructBuffers.Add(new ProductBuffer(pq.Quantity, pq.Product));
            WorldEntityToConstruct = entity;
        }

        public IReadOnlyList<ProductBuffer> WorldEntityConstructBuffers => m_worldEntityConstructBuffers;

        /// <summary>Finishes the construction once every construction buffer is full.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void IEntityWithSimUpdate.SimUpdate()
        {
            if (WorldEntityToConstruct.IsNone) return;
            if (m_worldEntityConstructBuffers.All(b => b.IsFull()))
            {
                m_worldEntityConstructBuffers.Clear();
                WorldEntityToConstruct = Option<WorldMapEntity>.None;
            }
        }
    }
}

namespace Mafi.Core.Buildings.Farms
{
    using Mafi.Core.Notifications;

    /// <summary>A farm: grows crops and stores the harvest in its output buffers.</summary>
    public partial class Farm : LayoutEntity, IEntityWithSimUpdate
    {
        private readonly EntityNotificator m_cropWillDryNotif;
        private readonly Lyst<ProductBuffer> m_outputBuffers = new Lyst<ProductBuffer>();

        public Farm(LayoutEntityProto prototype, Tile2i centerTile, IEnumerable<ProductBuffer> outputBuffers,
            INotificationsManager notificationsManager) : base(prototype, centerTile) // host-only
        {
            m_outputBuffers.AddRange(outputBuffers);
            m_cropWillDryNotif = new EntityNotificator(notificationsManager, new NotificationProto("CropWillDry"));
        }

        public IReadOnlyList<ProductBuffer> OutputBuffers => m_outputBuffers;
        public Quantity WaterAvailable { get; set; }
        public bool HasCrop { get; set; }
        public bool IsCropWillDryNotificationActive => m_cropWillDryNotif.IsActive;

        /// <summary>A crop without water raises the will-dry notification.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void IEntityWithSimUpdate.SimUpdate()
        {
            if (HasCrop && WaterAvailable.Value <= 0) m_cropWillDryNotif.Activate(this);
            else m_cropWillDryNotif.Deactivate(this);
        }
    }
}

namespace Mafi.Core.Buildings.Forestry
{
    public partial class ForestryTowerProto : LayoutEntityProto
    {
        /// <summary>The forestry area a tower starts with and how large it may get.</summary>
        public partial struct ForestryArea
        {
            public RelTile2i InitialSize;
            public RelTile1i MaxAreaEdgeSize;
            public ForestryArea(RelTile2i initialSize, RelTile1i maxAreaEdgeSize) { InitialSize = initialSize; MaxAreaEdgeSize = maxAreaEdgeSize; }
        }

        public ForestryArea Area;
        public ForestryTowerProto(string id, ForestryArea area) : base(id) { Area = area; } // host-only
    }

    public partial class ForestryTower : LayoutEntity
    {
        public ForestryTower(ForestryTowerProto prototype, Tile2i centerTile) : base(prototype, centerTile) { } // host-only
        public new ForestryTowerProto Prototype => (ForestryTowerProto)base.Prototype;
    }
}
